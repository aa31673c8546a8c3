/*
 * Checks model selection, the connection-type choice, and the pages that PeekNextPage and
 * PeekPreviousPage report as the wizard moves, for both vendors. OnChoose writes a manifest before
 * starting the wizard, waits for it to load, and jumps to Choose. Routes then asserts both peeked
 * pages and that each navigation command's CanExecute matches whether such a page exists.
 * ComponentShouldInstall flags are flipped between checks, showing that the routes are recomputed
 * from the current choices.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Torlafen.WEB;
    using Xunit;

    /// <summary>Picking the model, picking the connection type, and the page order.</summary>
    public class SelectAndRoutesTests : WizardTest
    {
        /// <summary>Starts the wizard on one model (driver and titles in the manifest) and opens Choose directly.</summary>
        private async Task<ApplicationFlowViewModel> OnChoose(Vendor oem, PrinterModel model, params object[] software)
        {
            // The manifest has to exist before StartWizard, because the wizard loads it once at
            // start; without it the load ends in FileNotFound.
            WriteManifest(new[] { Driver(model, "1.0.0.0") }, software);
            var flow = StartWizard(oem, model);
            // The manifest arrives asynchronously, so the wait comes before navigating.
            await WaitFor(() => flow.Manifest != null);
            flow.NavigateToPage(InstallerPage.Choose);
            return flow;
        }

        /// <summary>
        /// A null page means there is nothing in that direction, and the matching command must then
        /// be disabled.
        /// </summary>
        private static void Routes(ApplicationFlowViewModel flow, InstallerPage? next, InstallerPage? previous)
        {
            Assert.Equal(next, flow.PeekNextPage);
            Assert.Equal(previous, flow.PeekPreviousPage);
            Assert.Equal(next.HasValue, flow.NextPageCommand.CanExecute(null));
            Assert.Equal(previous.HasValue, flow.PreviousPageCommand.CanExecute(null));
        }

        [Fact]
        public async Task OneModelIsPreselectedSeveralNeedAChoiceAndNextGoesToSetupOrForSyranexToChoose()
        {
            // No manifest has been written yet, so loading fails with FileNotFound and the next
            // page offered is MissingConnection.
            var offline = StartWizard(Vendor.Syranex, PrinterModel.LX610);
            await WaitFor(() => offline.ManifestError == FileOperationError.FileNotFound);
            Assert.Equal(InstallerPage.MissingConnection, offline.PeekNextPage);
            WriteManifest(new[] { Driver(PrinterModel.LX610, "1.0.0.0"), Driver(PrinterModel.LX910, "1.0.0.0") });

            // With two models, none is preselected, Confirm is disabled, and neither direction has
            // a page until a choice is made.
            var flow = StartWizard(Vendor.Torlafen, PrinterModel.LX610, PrinterModel.LX910);
            var select = (SelectPrinterViewModel)flow.CurrentPage;
            Assert.Null(select.SelectedPrinter);
            Assert.False(select.ConfirmSelectionCommand.CanExecute(null));
            Routes(flow, null, null);
            select.SelectFromModel(PrinterModel.LX910);
            select.ConfirmSelectionCommand.Execute(null);
            // For Torlafen, confirming leads to the Setup page for the chosen model, LX910 here.
            Assert.Equal(PrinterModel.LX910, Assert.IsType<SetupPrinterViewModel>(flow.CurrentPage).Model);
            await WaitFor(() => flow.Manifest != null);
            // Once the manifest is loaded, Setup routes forward to Choose and back to Select.
            Routes(flow, InstallerPage.Choose, InstallerPage.Select);

            // For Syranex with a single model, the model is preselected and Confirm goes straight
            // to Choose, skipping Setup, with Select behind it.
            var syranex = StartWizard(Vendor.Syranex, PrinterModel.LX610);
            await WaitFor(() => syranex.Manifest != null);
            var one = (SelectPrinterViewModel)syranex.CurrentPage;
            Assert.Equal(PrinterModel.LX610, one.SelectedPrinter);
            one.ConfirmSelectionCommand.Execute(null);
            Assert.IsType<ChooseComponentsViewModel>(syranex.CurrentPage);
            Assert.Equal(InstallerPage.Select, syranex.PeekPreviousPage);

            // Choose's Back lands on Select: another model there gets a Choose page of its own.
            var two = StartWizard(Vendor.Syranex, PrinterModel.LX910, PrinterModel.LX610);
            await WaitFor(() => two.Manifest != null);
            ((SelectPrinterViewModel)two.CurrentPage).SelectFromModel(PrinterModel.LX910);
            ((SelectPrinterViewModel)two.CurrentPage).ConfirmSelectionCommand.Execute(null);
            ((ChooseComponentsViewModel)two.CurrentPage).ReturnCommand.Execute(null);
            // Coming back from Choose keeps the earlier selection, LX910.
            var again = (SelectPrinterViewModel)two.CurrentPage;
            Assert.Equal(PrinterModel.LX910, again.SelectedPrinter);
            again.SelectFromModel(PrinterModel.LX610);
            again.ConfirmSelectionCommand.Execute(null);
            var choose = (ChooseComponentsViewModel)two.CurrentPage;
            Assert.Equal(PrinterModel.LX610, choose.InstallationInfo.Model);
            // Both required and optional components are searched, because the test does not fix
            // which group holds the model's own component.
            Assert.Contains(choose.RequiredComponents.Concat(choose.OptionalComponents), c => Equals(c.ComponentNameEnum, PrinterModel.LX610));
        }

        [Fact]
        public async Task ConnectionTypeChoiceLeadsToTheUsbOrTheNetworkPage()
        {
            File.WriteAllText(Path.Combine(Home, "lan.json"), "{ \"address\": \"127.0.0.17\", \"mask\": \"255.255.255.248\", \"printers\": [] }");
            var flow = await OnChoose(Vendor.Torlafen, PrinterModel.LX_Printer);
            flow.NavigateToPage(InstallerPage.SelectConnectionType);
            var choice = flow.SelectConnectionType;

            // Choosing USB shows the flow's single UsbPrinterInstallation page, and its Select
            // Different Type returns to the same choice instance.
            choice.SelectInstallTypeCommand.Execute(PrinterInstallType.USB);
            Assert.Same(flow.UsbPrinterInstallation, flow.CurrentPage);
            flow.UsbPrinterInstallation.SelectDifferentTypeCommand.Execute(null);
            Assert.Same(choice, flow.CurrentPage);

            choice.SelectInstallTypeCommand.Execute(PrinterInstallType.Network);
            var network = Assert.IsType<InstallNetworkDevicesViewModel>(flow.CurrentPage);
            // The test waits for the scan to settle at RefreshPrinters before going back.
            await WaitFor(() => !network.IsScanning && network.ScanningStage == NetworkScanStages.RefreshPrinters);
            network.SelectDifferentTypeCommand.Execute(null);
            Assert.Same(choice, flow.CurrentPage);
        }

        /// <summary>BarTender model with Ethernet, no registration: Choose, driver, connection type, USB, software, BarTender, Finish.</summary>
        [Fact]
        public async Task TorlafenRoutesWithoutRegistrationPassTheBarTenderPage()
        {
            var flow = await OnChoose(Vendor.Torlafen, PrinterModel.LS600, Software(SoftwareTitle.PrintHub, "2.0.0.0", true));
            var info = flow.SelectedPrinterInstallation;
            // With the driver ticked, Next goes to InstallDriver. Unticking it moves Next straight
            // to SelectConnectionType.
            Routes(flow, InstallerPage.InstallDriver, InstallerPage.Setup);
            info.DriverComponent.ShouldInstall = false;
            Routes(flow, InstallerPage.SelectConnectionType, InstallerPage.Setup);

            flow.NavigateToPage(InstallerPage.SelectConnectionType);
            // Jumping directly to the connection-type page leaves no previous page, and USB is the
            // default next page.
            Routes(flow, InstallerPage.UsbPrinterInstallation, null);
            flow.NextPage(false);
            Routes(flow, InstallerPage.InstallSoftware, InstallerPage.SelectConnectionType);
            // Unticking the only software title moves Next from InstallSoftware to
            // BartenderInstall.
            info.SoftwareComponents.Single().ShouldInstall = false;
            Routes(flow, InstallerPage.BartenderInstall, InstallerPage.SelectConnectionType);
            flow.UsbPrinterInstallation.SelectDifferentTypeCommand.Execute(null);

            // The store has no PrintHub package: the install fails and the page stays.
            info.SoftwareComponents.Single().ShouldInstall = true;
            flow.NavigateToPage(InstallerPage.InstallSoftware);
            await WaitFor(() => flow.InstallComponents.RetryCommand.CanExecute(null));
            // After the failed install, Back is unavailable and Next still leads to
            // BartenderInstall.
            Routes(flow, InstallerPage.BartenderInstall, null);
            flow.NextPage(false);
            Routes(flow, InstallerPage.Finish, null);
            flow.NextPage(false);
            Routes(flow, null, InstallerPage.BartenderInstall);
            // Finish has no next page, so NextPage throws, while PreviousPage returns to the
            // BarTender page.
            Assert.Throws<InvalidOperationException>(() => flow.NextPage(false));
            flow.PreviousPage(false);
            Assert.IsType<BarTenderInstallViewModel>(flow.CurrentPage);
        }

        /// <summary>Syranex with registration, model without Ethernet: Choose, PTCreate, driver, software, Register, workstation, Finish.</summary>
        [Fact]
        public async Task SyranexRoutesWithRegistrationPassPTCreateAndTheWorkstationPage()
        {
            // Turning this on puts Register into the route after software.
            ShowRegistrationPage = true;
            var flow = await OnChoose(Vendor.Syranex, PrinterModel.PT2, Software(SoftwareTitle.PTCreate, "3.0.0.0", false));
            // Syranex skipped Setup, so Back from Choose is Select, and PTCreate's licence page
            // comes before the driver.
            Routes(flow, InstallerPage.PTCreateLicense, InstallerPage.Select);
            flow.NextPage(false);
            Routes(flow, InstallerPage.InstallDriver, InstallerPage.Choose);

            // The store has no packages: each install fails and its page stays.
            flow.NextPage(false);
            await WaitFor(() => flow.InstallComponents.RetryCommand.CanExecute(null));
            // Once the driver install has failed, Back is unavailable and Next is the USB page.
            Routes(flow, InstallerPage.UsbPrinterInstallation, null);
            flow.NextPage(false);
            Routes(flow, InstallerPage.InstallSoftware, null);
            flow.NavigateToPage(InstallerPage.InstallSoftware);
            await WaitFor(() => flow.InstallComponents.RetryCommand.CanExecute(null));
            // After the software install fails, Next leads to Register because registration is
            // shown.
            Routes(flow, InstallerPage.Register, null);

            flow.NextPage(false);
            // The register page is captured here so that its poll can still be checked after
            // leaving it.
            var register = flow.SyranexRegister;
            Routes(flow, InstallerPage.SyranexWorkstationInstall, null);
            flow.NextPage(false);
            // Leaving Register for the workstation page stops its serial poll.
            await WaitFor(() => !register.IsPollingForSerialNumber);
            Routes(flow, InstallerPage.Finish, InstallerPage.Register);
            flow.NextPage(false);
            Routes(flow, null, InstallerPage.SyranexWorkstationInstall);
        }
    }
}
