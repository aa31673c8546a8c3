/*
 * Covers starting the wizard and the Setup page. Starting shows Select at once while the manifest
 * loads in the background. Starting with no models is refused. Setup's Return command goes back to
 * the same Select page, and Setup Finished goes on to Choose. The downloads link on the Setup page
 * depends on the model and the current culture, so that test sets the culture and restores it
 * afterwards.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Globalization;
    using System.Threading.Tasks;
    using Torlafen.Installer.Manifest;
    using Xunit;

    /// <summary>Starting the wizard and the printer setup page.</summary>
    public class StartAndSetupTests : WizardTest
    {
        [Fact]
        public async Task StartShowsSelectAndLoadsTheManifestAndRefusesNoModels()
        {
            WriteManifest(new[] { Driver(PrinterModel.LX610, "1.1.0.0"), Driver(PrinterModel.LX610, "1.2.0.0") });

            var flow = StartWizard(Vendor.Torlafen, PrinterModel.LX610, PrinterModel.LX910);

            Assert.Equal(InstallerPage.Select, flow.CurrentPageEnum);
            Assert.IsType<SelectPrinterViewModel>(flow.CurrentPage);
            await WaitFor(() => flow.Manifest != null);
            Assert.Equal(new Version(1, 2, 0, 0), new PrinterCatalog(flow.Manifest, VersionPriority.Release).FromModel(PrinterModel.LX610).Version);
            // Starting with no models, or with a null argument, throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => StartWizard(Vendor.Torlafen));
            Assert.Throws<InvalidOperationException>(() => StartWizard(Vendor.Torlafen, null));
        }

        [Fact]
        public async Task SetupReturnsToSelectAndGoesOnToChoose()
        {
            WriteManifest(new[] { Driver(PrinterModel.LX610, "1.2.0.0") });
            var flow = StartWizard(Vendor.Torlafen, PrinterModel.LX610);
            await WaitFor(() => flow.Manifest != null);
            var select = (SelectPrinterViewModel)flow.CurrentPage;

            select.ConfirmSelectionCommand.Execute(null);
            Assert.IsType<SetupPrinterViewModel>(flow.CurrentPage).ReturnCommand.Execute(null);
            // Return goes back to the very same Select instance, not a new one.
            Assert.Same(select, flow.CurrentPage);
            select.ConfirmSelectionCommand.Execute(null);
            Assert.IsType<SetupPrinterViewModel>(flow.CurrentPage).SetupFinishedCommand.Execute(null);

            // Setup Finished goes on to Choose for the confirmed model, LX610.
            Assert.Equal(InstallerPage.Choose, flow.CurrentPageEnum);
            Assert.Equal(PrinterModel.LX610, Assert.IsType<ChooseComponentsViewModel>(flow.CurrentPage).InstallationInfo.Model);
        }

        [Theory]
        [InlineData(PrinterModel.LX610, "ja-JP", "jp-vendor.example/support")]
        [InlineData(PrinterModel.LX610, "ja", "printer-vendor.example/lx610downloads")]
        [InlineData(PrinterModel.LX610, "en-US", "printer-vendor.example/lx610downloads")]
        [InlineData(PrinterModel.LX500c, "ja-JP", "printer-vendor.example/lx500downloads")]
        [InlineData(PrinterModel.LS600, "en-US", null)]
        public void DownloadsLocationFollowsTheModelAndTheCulture(PrinterModel model, string culture, string location)
        {
            // The culture is saved and restored in finally so that later tests on this thread keep
            // their own culture.
            var saved = CultureInfo.CurrentCulture;
            // For LX610, "ja-JP" gives a different link but the neutral "ja" does not, so the full
            // culture name is what counts. LX500c ignores ja-JP, and LS600 has no link at all.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                if (location == null)
                {
                    Assert.Throws<ArgumentOutOfRangeException>(() => new SetupPrinterViewModel(model, null, Trace));
                }
                else
                {
                    Assert.Equal(location, new SetupPrinterViewModel(model, null, Trace).DownloadsPageLocation);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }
    }
}
