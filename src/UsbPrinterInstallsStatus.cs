namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Represents the handling of the found USB printer installs.</summary>
    public enum UsbPrinterInstallsStatus
    {
        /// <summary>No printers found.</summary>
        NoneFound,

        /// <summary>All printers offline.</summary>
        AllOffline,

        /// <summary>At least one printer is online.</summary>
        AnyOnline,
    }
}
