    namespace Torlafen.Installer.Application.ViewModel
    {
        /// <summary>Represents a page that is in the classic installer page manager.</summary>
        public enum StaticIpViaUSBPages
        {
            /// <summary>Printer is on DHCP and online, and user has selected to install statically.</summary>
            CurrentDynamic,

            /// <summary>Printer is waiting to be moved to static ip by an active ethernet interface.</summary>
            SettingStaticIp,

            /// <summary>Printer couldn't be moved to static IP.</summary>
            StaticSetFailed,

            /// <summary>The printer has been moved to static ip.</summary>
            ReadyToInstall,

            /// <summary>Install in progress, install progress should be displayed.</summary>
            Installing,

            /// <summary>Installed and verified.</summary>
            InstalledSuccessfully,

            /// <summary>Something bad happened.</summary>
            InstallFailed,
        }
    }
