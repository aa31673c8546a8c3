    namespace Torlafen.Installer.Application.ViewModel
    {
        /// <summary>Represents a page that is in the network installer page manager.</summary>
        public enum NetworkInstallerPages
        {
            /// <summary>Select connection mode.</summary>
            SelectMode,

            /// <summary>Setting dynamic or static IP address.</summary>
            SettingUpPrinter,

            /// <summary>Installing drivers via command line.</summary>
            Installing,

            /// <summary>Install failed.</summary>
            InstallFailed,

            /// <summary>Install success, verification next.</summary>
            InstalledSuccessfully,
        }
    }
