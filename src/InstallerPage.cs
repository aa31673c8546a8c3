namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Page type currently in the installer.</summary>
    public enum InstallerPage
    {
        /// <summary>Select connection type.</summary>
        Select,

        /// <summary>Setup printer before install.</summary>
        Setup,

        /// <summary>Select printer model display.</summary>
        Choose,

        /// <summary>Prompt user to create new license.</summary>
        PTCreateLicense,

        /// <summary>Prompt to install drivers.</summary>
        InstallDriver,

        /// <summary>Prompt to install the rest of the software if there is a selecton.</summary>
        InstallSoftware,

        /// <summary>Prompt to register printer.</summary>
        Register,

        /// <summary>Show finish page.</summary>
        Finish,

        /// <summary>Prompt for no connection to machine.</summary>
        MissingConnection,

        /// <summary>Prompt for printer installation via USB.</summary>
        UsbPrinterInstallation,

        /// <summary>
        /// Prompt for selecting printer installation connection type (USB, Network, Other).
        /// </summary>
        SelectConnectionType,

        /// <summary>Prompt for Printer installation via network.</summary>
        NetworkPrinterInstallation,

        /// <summary>Prompt for Printer installation via BarTender.</summary>
        BartenderInstall,

        /// <summary>Prompt for Printer installation via Syranex Workstation.</summary>
        SyranexWorkstationInstall,
    }
}
