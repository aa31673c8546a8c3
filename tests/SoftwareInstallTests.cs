/*
 * Drives the software install page over three titles: one has a package in the store, one is
 * already installed at the manifest's version, and one has no package until retry. A single run
 * installs, skips, or fails each title on its own. Writing the missing package and running Retry
 * then redoes only the failed title and moves the wizard on. Every installer file in the packages
 * is the same trivial script.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Torlafen.Common.UI.WPF.Command.Generic;
    using Torlafen.WEB;
    using Xunit;

    /// <summary>The software page installs each chosen title from its package in the store.</summary>
    public class SoftwareInstallTests : WizardTest
    {
        /// <summary>
        /// A shell script that exits with status 0, used as the content of every installed program
        /// in the packages.
        /// </summary>
        private const string Program = "#!/bin/sh\nexit 0\n";

        [Fact]
        public async Task TitlesAreInstalledOrSkippedAndRetryInstallsOnlyTheFailedOnes()
        {
            WriteManifest(new[] { Driver(PrinterModel.PT2, "1.0.0.0") },
                Software(SoftwareTitle.PrintHub, "2.0.0.0", true),
                Software(SoftwareTitle.FirmwareUpdaterUniversal, "1.1.0.0", false),
                Software(SoftwareTitle.PTCreate, "3.0.0.0", false));
            WriteInstalled("FirmwareUpdaterUniversal", "1.1.0.0");
            WritePackage("PrintHub-2.0.0.0.zip", "PrintHub.msi", "setup", "PrintHub", Program);
            WritePackage("FirmwareUpdaterUniversal-1.1.0.0.zip", "Updater.msi", "setup", "FirmwareUpdaterUniversal", Program);

            var flow = await OpenChoose(Vendor.Syranex, PrinterModel.PT2);
            // Chosen again though up to date: its installer skips it.
            ((ChooseComponentsViewModel)flow.CurrentPage).UpToDateComponents.Single().ShouldInstall = true;
            flow.NavigateToPage(InstallerPage.InstallSoftware);
            var install = flow.InstallComponents;
            var installers = install.SoftwareInstallers.Cast<SoftwareInstallerViewModel>().ToDictionary(i => i.Info.Title);
            // The test takes RetryCommand becoming executable as the end of the first install
            // pass.
            await WaitFor(() => install.RetryCommand.CanExecute(null));

            // PTCreate failed, so the wizard stays on the software page.
            Assert.Equal(InstallerPage.InstallSoftware, flow.CurrentPageEnum);
            Assert.True(installers[SoftwareTitle.PrintHub].IsVerified);
            Assert.Equal(new Version(2, 0, 0, 0), installers[SoftwareTitle.PrintHub].Info.GetInstalledVersion());
            Assert.Equal(InstallSoftwareEvent.Skipped, installers[SoftwareTitle.FirmwareUpdaterUniversal].Operations.OfType<InstallSoftwareOperation>().Single().InstallEvent);
            var ptCreate = installers[SoftwareTitle.PTCreate];
            Assert.Equal(ActionState.Failed, ptCreate.InstallerState);
            // PTCreate has no package in the store yet, so its download fails with FileNotFound.
            Assert.Equal(FileOperationError.FileNotFound, ptCreate.Operations.OfType<DownloadOperation>().Single().Error);

            WritePackage("PTCreate-3.0.0.0.zip", "PTCreateStandard-setup.exe", "setup", "PTCreateProRpl-setup.exe", "setup",
                "PTCreateStandard", Program, "PTCreateProRpl", Program);
            var printHubOperations = installers[SoftwareTitle.PrintHub].Operations;
            Assert.True(await ((AsyncCommand<object, bool>)install.RetryCommand).ExecuteAsync(null));

            // The same Operations instance shows that Retry did not run PrintHub's install again,
            // which had already succeeded.
            Assert.Same(printHubOperations, installers[SoftwareTitle.PrintHub].Operations);
            var info = (PTCreateInformation)ptCreate.Info;
            Assert.Equal(new Version(3, 0, 0, 0), info.StandardInfo.GetInstalledVersion());
            // Only the Standard edition ends up installed, even though the package also carries
            // the Pro setup.
            Assert.Null(info.ProInfo.GetInstalledVersion());
            Assert.True(File.Exists(info.CurrentInstallation.InstallationPath));
            // With every title now done, the wizard moves on by itself to the workstation page.
            Assert.Equal(InstallerPage.SyranexWorkstationInstall, flow.CurrentPageEnum);
        }
    }
}
