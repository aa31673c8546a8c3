namespace Torlafen.Installer.Application.ViewModel
{
    using System.Windows.Input;

    /// <summary>Provides an interface for a ViewModel to set a printer's static Ip.</summary>
    public interface IStaticIpInstaller
    {
        /// <summary>Gets or sets the description of the printer with its current IP address..</summary>
        string Description { get; set; }

        /// <summary>Gets the command to set static ip and install printer.</summary>
        ICommand InstallPrinterCommand { get; }

        /// <summary>Gets or sets the name of the printer being operated on.</summary>
        string PrinterName { get; set; }

        /// <summary>Gets the command to set IP.</summary>
        ICommand SetPrinterStaticIpCommand { get; }
    }
}
