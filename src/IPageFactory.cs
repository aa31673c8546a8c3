namespace Torlafen.Installer.Application.ViewModel
{
    using System.Collections.Generic;

    using Torlafen.Installer.Manifest;

    /// <summary>
    /// Interface for an abstract factory to provide view models being used in the installer.
    /// </summary>
    public interface IPageFactory
    {
        /// <summary>Builds a view model for editing page manager state.</summary>
        /// <param name="modelSelection">The printer models available to select.</param>
        /// <param name="pages">The page navigator to use when selection is confirmed by user.</param>
        /// <returns>A new instance of select printer interface in the installer.</returns>
        ISelectPrinters NewSelectPrinters(IEnumerable<PrinterModel> modelSelection, INavigatePages pages);

        /// <summary>Facilitate select what compoents to install.</summary>
        /// <param name="info">The printer information for components.</param>
        /// <param name="pages">For navigating to next page on selection confirmation.</param>
        ISelectComponentsForPrinter NewSelectComponentsForPrinter(IPrinterInstallationInfo info, INavigatePages pages);

        /// <summary>Gets new info object.</summary>
        /// <param name="model">Printer Model.</param>
        /// <param name="priority">Version priority.</param>
        /// <param name="manifest">Manifest for version.</param>
        /// <returns>New info obj.</returns>
        IPrinterInstallationInfo NewInstallationInfo(PrinterModel model, VersionPriority priority, InstallerManifest manifest);
    }
}
