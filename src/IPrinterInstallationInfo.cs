namespace Torlafen.Installer.Application.ViewModel
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Torlafen.Print;

    /// <summary>Provides the information needed to install a printer model.</summary>
    public interface IPrinterInstallationInfo
    {
        /// <summary>Gets the driver component of the printer.</summary>
        PrinterInformation DriverComponent { get; }

        /// <summary>Gets whether BarTender is available for the printer.</summary>
        bool HasBartender { get; }

        /// <summary>Gets whether the printer has ethernet.</summary>
        bool HasEthernet { get; }

        /// <summary>Gets the printer model.</summary>
        PrinterModel Model { get; }

        /// <summary>Gets the printer registration.</summary>
        IRegistration<ITorlafenPrinter> Registration { get; }

        /// <summary>Gets the software components of the printer.</summary>
        IEnumerable<SoftwareInformation> SoftwareComponents { get; }

        /// <summary>Gets the printer collection.</summary>
        IPrinterCollection Printers { get; }

        /// <summary>Gets the installed printers.</summary>
        /// <returns>An installed printer.</returns>
        Task<ITorlafenPrinter> GetInstalledPrintersAsync();

        /// <summary>Gets whether the software title should be installed.</summary>
        /// <param name="title">The software title.</param>
        /// <returns>True if the title should be installed, false otherwise.</returns>
        bool ShouldInstallTitle(SoftwareTitle title);
    }
}
