/*
 * Drives the installer wizard through OpenChoose after writing a manifest, an installed-software
 * list, packages and a LAN file. The first test steps from the Choose page to the PTCreate edition
 * page, then through the driver install and USB detection to the workstation software page. The
 * second test checks which titles Finish offers and that Launch and Close starts them and shuts
 * down. It also checks where Back leads for each vendor. The launched programs are shell scripts
 * that leave a .ran marker file, and the tests wait for that file.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>The PTCreate edition page and the Finish page, reached through the wizard.</summary>
    public class PTCreateAndFinishTests : WizardTest
    {
        /// <summary>A program that leaves "&lt;itself&gt;.ran" beside itself when it runs.</summary>
        private const string Program = "#!/bin/sh\ntouch \"$0.ran\"\n";

        [Fact]
        public async Task EditionIsPreselectedFromTheInstalledOnesAndContinueInstallsIt()
        {
            WriteManifest(new[] { Driver(PrinterModel.PT2, "1.0.0.0") },
                Software(SoftwareTitle.PrintHub, "2.0.0.0", true), Software(SoftwareTitle.PTCreate, "3.0.0.0", false));
            WriteInstalled("PrintHub", "2.0.0.0", "PTCreateStandard", "3.0.0.0", "PTCreateProRpl", "2.0.0.0");
            WritePackage("PT2-1.0.0.0.zip", InfName(PrinterModel.PT2), "[Version]");
            // Each edition gets a setup file and a program of its own name, and both programs are
            // the marker script.
            WritePackage("PTCreate-3.0.0.0.zip", "PTCreateStandard-setup.exe", "setup", "PTCreateProRpl-setup.exe", "setup",
                "PTCreateStandard", Program, "PTCreateProRpl", Program);
            // A USB-only PT2 that is online and not busy, for the USB step to find.
            WriteLan(new { model = "PT2", serial = "PT2A000001", mac = "00:11:22:33:44:55", hostName = "pt2-a0001", description = "Desk", usb = true,
                network = false, online = true, busy = false, ipAddress = "127.0.0.20", subnetMask = "255.255.255.0", gateway = "127.0.0.1", dhcp = true });

            var flow = await OpenChoose(Vendor.Syranex, PrinterModel.PT2);
            var choose = (ChooseComponentsViewModel)flow.CurrentPage;
            // The first confirm leads to the edition page.
            choose.ConfirmInstallationCommand.Execute(null);
            var page = Assert.IsType<PTCreateVersionViewModel>(flow.CurrentPage);
            Assert.True(page.StandardUpToDate);
            Assert.Equal(PTCreateVersion.ProRpl, page.Version);

            page.ReturnToChooseComponentsCommand.Execute(null);
            Assert.Same(choose, flow.CurrentPage);
            choose.ConfirmInstallationCommand.Execute(null);
            // This runs after returning and confirming again. Skip goes back to Choose, clears the
            // edition's ShouldInstall, and leaves Choose pointing straight at the driver install.
            page.SkipPTCreateCommand.Execute(null);
            Assert.Same(choose, flow.CurrentPage);
            Assert.False(page.ShouldInstall);
            Assert.Equal(InstallerPage.InstallDriver, choose.NextPage);

            // Turning the single optional component back on makes the next confirm reopen the same
            // edition page instance.
            choose.OptionalComponents.Single().ShouldInstall = true;
            choose.ConfirmInstallationCommand.Execute(null);
            Assert.Same(page, flow.CurrentPage);
            page.ContinueToInstallCommand.Execute(null);

            // The driver installs, the USB page finds the printer, then the software page installs the chosen edition.
            await WaitFor(() => flow.UsbPrinterInstallation?.InstallStatus == UsbPrinterInstallsStatus.AnyOnline);
            // By the time the printer is seen online, the driver step reports its install as
            // verified.
            Assert.True(flow.InstallComponents.DriverInstaller.IsVerified);
            flow.UsbPrinterInstallation.FinishUsbInstallCommand.Execute(null);
            await WaitFor(() => flow.CurrentPageEnum == InstallerPage.SyranexWorkstationInstall);
            var info = (PTCreateInformation)flow.SelectedPrinterInstallation.SoftwareComponents.Single(s => s.Title == SoftwareTitle.PTCreate);
            Assert.Equal(new Version(3, 0, 0, 0), info.ProInfo.GetInstalledVersion());
        }

        [Fact]
        public async Task FinishListsInstalledTitlesAndLaunchAndCloseStartsThemThenShutsDown()
        {
            WriteManifest(new[] { Driver(PrinterModel.LX610, "1.0.0.0") },
                Software(SoftwareTitle.PrintHub, "2.0.0.0", true), Software(SoftwareTitle.FirmwareUpdaterUniversal, "1.1.0.0", false));
            // Each package holds an installer and a program of the title's name that writes a
            // marker when launched.
            WritePackage("PrintHub-2.0.0.0.zip", "PrintHub.msi", "setup", "PrintHub", Program);
            WritePackage("FirmwareUpdaterUniversal-1.1.0.0.zip", "Updater.msi", "setup", "FirmwareUpdaterUniversal", Program);

            // Torlafen, no BarTender, no registration: the software page goes on to Finish, which has no Back.
            var flow = await OpenChoose(Vendor.Torlafen, PrinterModel.LX610);
            flow.NavigateToPage(InstallerPage.InstallSoftware);
            await WaitFor(() => flow.CurrentPage is FinishViewModel);
            var finish = (FinishViewModel)flow.CurrentPage;
            // Finish offers PrintHub alone.
            var printHub = Assert.Single(finish.InstalledSoftware);
            Assert.Equal(SoftwareTitle.PrintHub, ((SoftwareLauncher)printHub.Value).Title);
            Assert.False(finish.PreviousPageCommand.CanExecute(null));
            bool? launchEnabled = null;
            // The enabled state is captured on each CanExecuteChanged. Unticking the only title
            // disables launch, and ticking it again re-enables it.
            finish.LaunchAndCloseCommand.CanExecuteChanged += (s, a) => launchEnabled = finish.LaunchAndCloseCommand.CanExecute(null);
            printHub.Should = false;
            Assert.False(launchEnabled);
            printHub.Should = true;
            Assert.True(launchEnabled);

            finish.LaunchAndCloseCommand.Execute(null);
            // Shutdown is counted once right away, while the program start is only detected later
            // through its marker file.
            Assert.Equal(1, Shutdowns);
            await WaitFor(() => File.Exists(Path.Combine(Home, "Programs", "PrintHub", "PrintHub.ran")));
            // The updater was not offered, so it was not started.
            Assert.False(File.Exists(Path.Combine(Home, "Programs", "FirmwareUpdaterUniversal", "FirmwareUpdaterUniversal.ran")));

            // Under Syranex the page before Finish is the workstation install, so Back is enabled
            // and leads there.
            var syranex = await OpenChoose(Vendor.Syranex, PrinterModel.LX610);
            syranex.NavigateToPage(InstallerPage.Finish);
            Assert.True(syranex.Finish.PreviousPageCommand.CanExecute(null));
            syranex.Finish.PreviousPageCommand.Execute(null);
            Assert.IsType<SyranexWorkstationInstallViewModel>(syranex.CurrentPage);
        }
    }
}
