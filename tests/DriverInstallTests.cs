/*
 * Runs the driver install page against packages written into the store. A good package installs,
 * puts its files in the driver store and moves the flow on. A package without its INF fails,
 * leaves Retry enabled and, on retry, repeats only the install step. With the driver unticked, the
 * page has no driver installer and nothing to retry; ConfirmDriver does the shared setup, from
 * manifest to confirm.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Torlafen.Common.UI.WPF.Command.Generic;
    using Xunit;

    /// <summary>The driver page downloads, extracts and installs the model's driver package.</summary>
    public class DriverInstallTests : WizardTest
    {
        /// <summary>
        /// Every test here uses this model with Vendor.Syranex.
        /// </summary>
        private const PrinterModel Model = PrinterModel.LX_Printer;

        private async Task<ApplicationFlowViewModel> ConfirmDriver()
        {
            WriteManifest(new[] { Driver(Model, "1.2.0.0") });
            var flow = await OpenChoose(Vendor.Syranex, Model);
            ((ChooseComponentsViewModel)flow.CurrentPage).ConfirmInstallationCommand.Execute(null);
            Assert.Equal(InstallerPage.InstallDriver, flow.CurrentPageEnum);
            return flow;
        }

        [Fact]
        public async Task DriverIsInstalledFromTheStoreAndTheFlowMovesOn()
        {
            // A zip named after model and version, holding the model's INF and a DLL under x64.
            WritePackage($"{Model}-1.2.0.0.zip", InfName(Model), "[Version]", "x64/unidrv.dll", "driver");

            var flow = await ConfirmDriver();
            var driver = flow.InstallComponents.DriverInstaller;
            // Success needs no command: the flow goes on to SelectConnectionType by itself.
            await WaitFor(() => flow.CurrentPageEnum == InstallerPage.SelectConnectionType);

            Assert.True(driver.IsVerified);
            Assert.Equal(3, driver.Operations.Count());
            Assert.All(driver.Operations, o => Assert.Equal(ActionState.Finished, o.State));
            Assert.Equal(new Version(1, 2, 0, 0), driver.Operations.OfType<InstallDriverOperation>().Single().InstalledVersion);
            Assert.Equal(new Version(1, 2, 0, 0), flow.SelectedPrinterInstallation.DriverComponent.GetInstalledVersion());
            Assert.True(File.Exists(Path.Combine(Home, "DriverStore", InfName(Model), "1.2.0.0", "x64", "unidrv.dll")));
        }

        [Fact]
        public async Task PackageWithoutItsInfLeavesRetry()
        {
            WritePackage($"{Model}-1.2.0.0.zip", "readme.txt", "no INF here");

            var flow = await ConfirmDriver();
            var install = flow.InstallComponents;
            await WaitFor(() => install.RetryCommand.CanExecute(null));

            Assert.Equal(ActionState.Failed, install.DriverInstaller.InstallerState);
            // The install step names the cause, no driver is recorded in the spooler, and the page
            // stays for a retry.
            Assert.Equal(InstallDriverEvent.SetupFileNotFound, install.DriverInstaller.Operations.OfType<InstallDriverOperation>().Single().InstallState);
            Assert.Null(flow.SelectedPrinterInstallation.DriverComponent.GetInstalledVersion());
            Assert.Same(install, flow.CurrentPage);

            // The retry finds the package downloaded and extracted in the cache: only the install runs again.
            // A bound button re-reads CanExecute when told: after the failure, Retry is on and Cancel off.
            var enabled = (Retry: false, Cancel: true);
            // Starts from the state before the retry; the handler overwrites it each time
            // CanExecuteChanged is raised, so afterwards it holds the last state announced.
            install.RetryCommand.CanExecuteChanged += (s, a) => enabled = (install.RetryCommand.CanExecute(null), install.CancelCommand.CanExecute(null));
            // The package still lacks its INF, so the retry fails again and its task gives false.
            Assert.False(await ((AsyncCommand<object, bool>)install.RetryCommand).ExecuteAsync(null));
            Assert.IsType<InstallDriverOperation>(Assert.Single(install.DriverInstaller.Operations));
            Assert.Equal((true, false), enabled);
        }

        [Fact]
        public async Task DriverPageWithoutTheDriverChosenOffersNoRetry()
        {
            WriteManifest(new[] { Driver(Model, "1.2.0.0") });
            var flow = await OpenChoose(Vendor.Syranex, Model);
            // Unticking the driver and jumping straight to the page leaves DriverInstaller null,
            // so Retry has nothing to act on.
            flow.SelectedPrinterInstallation.DriverComponent.ShouldInstall = false;

            flow.NavigateToPage(InstallerPage.InstallDriver);
            Assert.Null(flow.InstallComponents.DriverInstaller);
            Assert.False(flow.InstallComponents.RetryCommand.CanExecute(null));
        }
    }
}
