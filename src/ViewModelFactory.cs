/*
 * Creates the wizard's page view models and the per-printer installation info, passing its shared
 * trace to each one.
 */
using System.Collections.Generic;
using Torlafen.Common.Logging;
using Torlafen.Installer.Manifest;

namespace Torlafen.Installer.Application.ViewModel
{
    public class ViewModelFactory : IPageFactory
    {
        public ViewModelFactory(ITrace trace)
        {
            Trace = trace;
        }

        public ITrace Trace { get; }

        public ISelectPrinters NewSelectPrinters(IEnumerable<PrinterModel> modelSelection, INavigatePages pages)
        {
            return new SelectPrinterViewModel(modelSelection, pages, Trace);
        }

        public ISelectComponentsForPrinter NewSelectComponentsForPrinter(IPrinterInstallationInfo info, INavigatePages pages)
        {
            return new ChooseComponentsViewModel(info, Trace, pages);
        }

        public IPrinterInstallationInfo NewInstallationInfo(PrinterModel model, VersionPriority priority, InstallerManifest manifest)
        {
            // Each call builds fresh software and printer catalogs from the given manifest and
            // priority, so the info reflects the manifest as it stands when the call is made.
            return new PrinterInstallationInfo(model, new SoftwareCatalog(manifest, priority, Trace), new PrinterCatalog(manifest, priority), Trace);
        }
    }
}
