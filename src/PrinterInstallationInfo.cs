/*
 * Gathers what the installer needs for one printer model: the driver entry from the printer
 * catalog, a printer collection built once for later lookups, feature flags, and the software
 * titles the model qualifies for. The constructor does all of this in a fixed order. Each Include
 * method requests at most one title through TryAddTitle, and their order sets the order of
 * SoftwareComponents. GetInstalledPrintersAsync later refreshes the collection to find an
 * installed printer of this model.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torlafen.Common.Logging;

using Torlafen.Print;

namespace Torlafen.Installer.Application.ViewModel
{
    public class PrinterInstallationInfo : IPrinterInstallationInfo
    {
        private PrinterCatalog PrinterCatalog { get; }

        public IPrinterCollection Printers { get; private set; }

        private SoftwareCatalog SoftwareCatalog { get; }

        private List<SoftwareInformation> SoftwareList { get; }

        // For debugging purposes in the ctor
        private ITrace Trace { get; }

        public PrinterInstallationInfo(
            PrinterModel model,
            SoftwareCatalog softwareCatalog,
            PrinterCatalog printerCatalog,
            ITrace trace)
        {
            this.Model = model;
            this.SoftwareCatalog = softwareCatalog;
            this.PrinterCatalog = printerCatalog;
            this.SoftwareList = new List<SoftwareInformation>();
            this.Trace = trace;
            // This has to run before the collection is built, because the builder uses its
            // Registration.
            this.DriverComponent = this.PrinterCatalog.FromModel(this.Model);

            // Building collection once here so that during install tasks we don't need to rebuild this collection
            // much slower to create that every time to access its members
            this.Printers = PrinterCollection.Builder
                .FromRegistrations(this.DriverComponent.Registration)
                .EnableNetworkDiscovery(new NetworkExplorer(Trace))
                .WithTracing(Trace.TraceSource)
                .Build();

            // Both flags come from the model alone and are fixed once the constructor has run.
            this.HasBartender = GetHasBartender();
            this.HasEthernet = GetHasEthernet();
            // This call order is the order titles appear in SoftwareComponents, which decides the
            // title OptionalSoftware returns: the print hub first, then the updater, then the
            // model-specific titles.
            IncludeVendorPrintHub();
            IncludeUpdater();
            IncludeSnap();
            IncludePTCreate();
            IncludeSCP();
        }

        /// <summary>
        /// Required printer driver and detailed information
        /// </summary>
        public PrinterInformation DriverComponent { get; }

        public bool HasBartender { get; }

        public bool HasEthernet { get; }

        public PrinterModel Model { get; }

        /// <summary>
        /// Returns the first non-required title in list order, or null when every title is required
        /// or the list is empty.
        /// </summary>
        public SoftwareInformation OptionalSoftware => SoftwareComponents.FirstOrDefault(s => !s.IsRequired);

        /// <summary>
        /// Software components to be considered for installation
        /// </summary>
        public IEnumerable<SoftwareInformation> SoftwareComponents => this.SoftwareList;

        // Aliasing the Registration property to allow us to access from interface
        public IRegistration<ITorlafenPrinter> Registration => this.DriverComponent.Registration;

        public async Task<ITorlafenPrinter> GetInstalledPrintersAsync()
        {
            // All printers are refreshed before the lookup, so the query sees the current system
            // state.
            await Printers.RefreshAllPrintersAsync();

            // Compares each CodeName with the model's enum name and skips printers in the Invalid
            // state. Returns null when nothing matches.
            return this.Printers.GetCollection()
                .FirstOrDefault(p => p.CodeName == Model.ToString() && p.CurrentState != SystemStatus.Invalid);
        }

        public bool ShouldInstallTitle(SoftwareTitle title)
        {
            // Returns false both when the title is absent from the list and when it is present but
            // not selected.
            return SoftwareComponents.Any(s => s.Title == title && s.ShouldInstall);
        }

        /// <summary>
        /// Does the given printer support BarTender label software?
        /// </summary>
        private bool GetHasBartender()
        {
            // Only the listed models return true; every other model falls through to false.
            switch (this.Model)
            {
                case PrinterModel.LS600:
                case PrinterModel.LS900P_AB_508_mm:
                case PrinterModel.LS900P_El_484_mm:
                case PrinterModel.LS900P_AB_406_mm:
                case PrinterModel.LS900P_AB_305_mm:
                case PrinterModel.SX_Printer:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Does the given printer have an ethernet port that we can reliably and easily interact with?
        /// (LS600/SX/LX printers only)
        /// </summary>
        private bool GetHasEthernet()
        {
            // The listed models return true, and the default returns false for every other model.
            switch (this.Model)
            {
                case PrinterModel.LS600:
                case PrinterModel.SX_Printer:
                case PrinterModel.LX_Printer:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Printer Vendor
        /// </summary>
        private Vendor GetVendor()
        {
            // Models not listed map to Vendor.None, which both Include methods below send to their
            // default title.
            switch (this.Model)
            {
                case PrinterModel.HC5:
                case PrinterModel.HC6:
                    return Vendor.WestcottDiablo;

                case PrinterModel.LX_Printer:
                case PrinterModel.LX2_Printer:
                    return Vendor.KoreanHardItem;
            }

            return Vendor.None;
        }

        /// <summary>
        /// Each of the model-specific Include methods requests its title for exactly one model.
        /// </summary>
        private void IncludePTCreate()
        {
            if (Model == PrinterModel.PT2)
            {
                TryAddTitle(SoftwareTitle.PTCreate);
            }
        }

        private void IncludeSCP()
        {
            if (Model == PrinterModel.HC6)
            {
                TryAddTitle(SoftwareTitle.ScpExam);
            }
        }

        private void IncludeSnap()
        {
            if (Model == PrinterModel.LP2500S)
            {
                TryAddTitle(SoftwareTitle.Snap);
            }
        }

        private void IncludeUpdater()
        {
            Vendor vendor = GetVendor();
            SoftwareTitle? title = null;

            // Each vendor group maps to its own updater title, and Vendor.None or any other value
            // falls to the universal updater, so every model requests some updater title.
            switch (vendor)
            {
                case Vendor.WestcottDiablo:
                    title = SoftwareTitle.FirmwareUpdater;
                    break;

                case Vendor.KoreanHardItem:
                    title = SoftwareTitle.FirmwareUpdaterPlus;
                    break;

                default:
                    title = SoftwareTitle.FirmwareUpdaterUniversal;
                    break;
            }

            if (title == null)
            {
                return;
            }

            // TryAddTitle can still drop the title if the catalog has no entry for it.
            TryAddTitle(title.Value);
        }

        private void IncludeVendorPrintHub()
        {
            Vendor vendor = GetVendor();
            SoftwareTitle? title = null;

            // Follows the same mapping as the updater: a title for each vendor group, and the
            // generic PrintHub otherwise.
            switch (vendor)
            {
                case Vendor.WestcottDiablo:
                    title = SoftwareTitle.VendorPrintHub;
                    break;

                case Vendor.KoreanHardItem:
                    title = SoftwareTitle.VendorPrintHubPlus;
                    break;

                default:
                    title = SoftwareTitle.PrintHub;
                    break;
            }

            if (title == null)
            {
                return;
            }

            TryAddTitle(title.Value);
        }

        private void TryAddTitle(SoftwareTitle title)
        {
            // A title the catalog returns null for is skipped, so SoftwareComponents can end up
            // with fewer titles than were requested.
            var softwareInformation = this.SoftwareCatalog.FromTitle(title);

            if (softwareInformation is null)
            {
                return;
            }

            this.SoftwareList.Add(softwareInformation);
        }
    }
}
