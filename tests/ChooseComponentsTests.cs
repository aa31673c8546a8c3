/*
 * Drives the wizard to the choose page with one driver and four software entries in the manifest
 * and two titles marked installed, then checks how the page groups them. It also checks that
 * unticking a title reaches the selected installation and that going back to setup returns to the
 * same page. Confirming then opens the driver page, where the install fails.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>The driver and the model's titles, grouped by the installed versions.</summary>
    public class ChooseComponentsTests : WizardTest
    {
        [Fact]
        public async Task ComponentsAreGroupedByInstalledVersionsAndConfirmGoesOn()
        {
            // The 3.0 PrintHub entry is a beta; the asserts below still count PrintHub as up to
            // date at 2.0, and Snap, which is not installed, lands in no group.
            WriteManifest(new[] { Driver(PrinterModel.LX610, "1.2.0.0") },
                Software(SoftwareTitle.PrintHub, "2.0.0.0", true),
                Software(SoftwareTitle.PrintHub, "3.0.0.0", true, beta: true),
                Software(SoftwareTitle.FirmwareUpdaterUniversal, "1.1.0.0", false),
                Software(SoftwareTitle.Snap, "1.0.0.0", false));
            WriteInstalled("PrintHub", "2.0.0.0", "FirmwareUpdaterUniversal", "1.0.0.0");

            var flow = await OpenChoose(Vendor.Torlafen, PrinterModel.LX610);
            var choose = (ChooseComponentsViewModel)flow.CurrentPage;

            // FirmwareUpdaterUniversal is installed at 1.0 against 1.1 in the manifest, so it is
            // optional and ticked; PrintHub matches 2.0 exactly.
            Assert.Equal(new Enum[] { PrinterModel.LX610 }, choose.RequiredComponents.Select(c => c.ComponentNameEnum));
            Assert.Equal(new Enum[] { SoftwareTitle.FirmwareUpdaterUniversal }, choose.OptionalComponents.Select(c => c.ComponentNameEnum));
            Assert.Equal(new Enum[] { SoftwareTitle.PrintHub }, choose.UpToDateComponents.Select(c => c.ComponentNameEnum));
            var optional = choose.OptionalComponents.Single();
            Assert.True(optional.ShouldInstall);
            optional.ShouldInstall = false;
            Assert.False(flow.SelectedPrinterInstallation.ShouldInstallTitle(SoftwareTitle.FirmwareUpdaterUniversal));

            // Back and forward again must bring the same page instance, not a rebuilt one, with
            // its next page still the driver page.
            choose.ReturnCommand.Execute(null);
            ((SetupPrinterViewModel)flow.CurrentPage).SetupFinishedCommand.Execute(null);
            Assert.Same(choose, flow.CurrentPage);
            Assert.Equal(InstallerPage.InstallDriver, choose.NextPage);
            choose.ConfirmInstallationCommand.Execute(null);

            Assert.Equal(InstallerPage.InstallDriver, flow.CurrentPageEnum);
            // No software installer is made: the one optional title was unticked and PrintHub
            // needs nothing.
            Assert.Empty(flow.InstallComponents.SoftwareInstallers);
            // The store has no driver package: the install fails and the page waits for a retry.
            await WaitFor(() => flow.InstallComponents.DriverInstaller.InstallerState == ActionState.Failed);
        }
    }
}
