    namespace Torlafen.Installer.Application.ViewModel
    {
        /// <summary>Represents types of printer installs. Used to select a printer link.</summary>
        public enum PrinterInstallType
        {
            /// <summary>Tethered via USB cable to the printer.</summary>
            USB,

            /// <summary>Where printer ethernet is avaiable to connect to the installer via TCP.</summary>
            Network,
        }
    }
