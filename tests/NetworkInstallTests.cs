/*
 * Drives the network install wizard end to end against the LAN and spooler JSON files kept by
 * PrintTest. Each test first writes lan.json, then opens the network page and waits for its first
 * scan. It picks a device and an install mode through ConfirmMode and runs that mode's commands.
 * Finally it reads lan.json and spooler.json back to check what the install wrote. Installs and
 * state changes finish after the commands return, so the tests poll page states with WaitFor
 * instead of asserting at once.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System.Linq;
    using System.Threading.Tasks;
    using Torlafen.Common.UI.WPF.Command.Generic;
    using Xunit;

    public class NetworkInstallTests : PrintTest
    {
        /// <summary>
        /// Expected queue name is the manifest's driver name followed by the host name in
        /// parentheses. With the default serial 0123456789, Printer() gives the host name lx-6789,
        /// so the queue is "Torlafen LX (lx-6789)".
        /// </summary>
        private const string QueueName = DriverName + " (lx-6789)";

        /// <summary>The host name resolves to the device, the queue goes on its ".local" port; nothing staged fails.</summary>
        [Theory]
        [InlineData(true, NetworkInstallerPages.InstalledSuccessfully)]
        [InlineData(false, NetworkInstallerPages.InstallFailed)]
        public async Task HostNameInstallCreatesTheQueueOnTheLocalName(bool staged, NetworkInstallerPages expected)
        {
            // One printer with the default serial, DHCP on, at 127.0.0.20. OpenNetworkPage(1)
            // below requires this one device to be listed.
            WriteSmallLan(Printer());
            // Staging puts lx.inf into the simulated driver store. The false case leaves the store
            // empty, and that run is expected to end on InstallFailed.
            if (staged)
            {
                StageDriver();
            }

            var page = await OpenNetworkPage(1);
            var installer = ConfirmMode<HostNameInstallerViewModel>(page, NetworkInstallModes.HostName);
            // HostNamePage becomes Ready in the background, so CanExecute is asserted only once
            // that state is reached.
            await WaitFor(() => installer.HostNamePage == HostNamePages.Ready);
            Assert.True(installer.InstallHostNamePrinterCommand.CanExecute(null));

            installer.InstallHostNamePrinterCommand.Execute(null);
            // Execute returns before the install is done, so the test polls the installer's page
            // for the expected result page.
            await WaitFor(() => page.NetworkDeviceInstaller.Page == expected);
            page.NetworkDeviceInstaller.ReturnToDeviceSelectionCommand.Execute(null);
            // Continue follows the outcome: it is enabled after the successful staged install and
            // stays disabled after InstallFailed.
            Assert.Equal(staged, page.ContinueCommand.CanExecute(null));
            if (staged)
            {
                // The port takes the host name as its name, and its HostAddress carries the .local
                // suffix. The queue therefore reaches the printer by name instead of by
                // 127.0.0.20.
                Assert.Equal("lx-6789.local", (string)Spooler("Win32_TCPIPPrinterPort", "lx-6789")["HostAddress"]);
                Assert.Equal("lx-6789", (string)Spooler("Win32_Printer", QueueName)["PortName"]);
                // AdvancedFeaturesOff reads attribute bit 0x1000 of the new queue.
                Assert.True(AdvancedFeaturesOff(QueueName));
                // After returning to device selection, the discovered device carries the queue it
                // was installed to.
                Assert.Equal(QueueName, page.DiscoveredDevices[0].QueueName);
            }
        }

        /// <summary>A static printer is switched to DHCP, keeps its address and is installed there.</summary>
        [Fact]
        public async Task DynamicInstallSwitchesToDhcpThenInstallsByAddress()
        {
            // With dhcp: false the printer starts out static, which is why the DynamicIP installer
            // opens on CurrentStatic.
            WriteSmallLan(Printer(dhcp: false));
            StageDriver();
            var page = await OpenNetworkPage(1);
            var installer = ConfirmMode<DynamicIpInstallerViewModel>(page, NetworkInstallModes.DynamicIP);
            Assert.Equal(DynamicIpPages.CurrentStatic, installer.Page);
            Assert.True(installer.SwitchToStaticInstallCommand.CanExecute(null));

            // The cast exposes ExecuteAsync, so the test can await the bool that reports whether
            // the switch to DHCP succeeded.
            Assert.True(await ((AsyncCommand<object, bool>)installer.SetPrinterDynamicIpCommand).ExecuteAsync(null));
            Assert.Equal(DynamicIpPages.ReadyToInstall, installer.Page);
            Assert.True((bool)LanPrinter()["dhcp"]);
            Assert.Equal("127.0.0.20", (string)LanPrinter()["ipAddress"]);
            // Once the printer is on DHCP, the switch to a static install is no longer offered.
            Assert.False(installer.SwitchToStaticInstallCommand.CanExecute(null));

            installer.InstallDynamicIpPrinterCommand.Execute(null);
            await WaitFor(() => page.NetworkDeviceInstaller.Page == NetworkInstallerPages.InstalledSuccessfully);
            // In this mode the port is named after the IP address and points at it, unlike the
            // host-name install.
            Assert.Equal("127.0.0.20", (string)Spooler("Win32_TCPIPPrinterPort", "127.0.0.20")["HostAddress"]);
            Assert.Equal("127.0.0.20", (string)Spooler("Win32_Printer", QueueName)["PortName"]);
        }

        /// <summary>A taken address is refused; the printer's own address is set static, checked and installed.</summary>
        [Fact]
        public async Task StaticInstallRefusesATakenAddressAndInstallsAtTheSetOne()
        {
            WriteSmallLan(Printer());
            StageDriver();
            var page = await OpenNetworkPage(1);
            var installer = ConfirmMode<SetupStaticIpViewModel>(page, NetworkInstallModes.StaticIP);
            // The command is cast once so that both attempts below can await their result.
            var setStatic = (AsyncCommand<object, bool>)installer.SetPrinterStaticIpCommand;
            Assert.Equal(StaticInstallerPages.CurrentDynamic, installer.Page);
            // The form starts out filled with the printer's current address.
            Assert.Equal("127.0.0.20", installer.StaticIpSettings.IpAddressSetting);

            installer.StaticIpSettings.IpAddressSetting = "127.0.0.30";
            // The refused attempt returns false and shows StaticSetFailed as soon as it is
            // awaited. SetStaticState settles later, which is why the test waits for
            // IpNotAvailable.
            Assert.False(await setStatic.ExecuteAsync(null));
            Assert.Equal(StaticInstallerPages.StaticSetFailed, installer.Page);
            await WaitFor(() => installer.SetStaticState == SetStaticIpStates.IpNotAvailable);
            // A refused attempt leaves the printer on DHCP in lan.json.
            Assert.True((bool)LanPrinter()["dhcp"]);

            // The second attempt uses the printer's own address and sets the gateway to .18.
            installer.StaticIpSettings.IpAddressSetting = "127.0.0.20";
            installer.StaticIpSettings.GatewayIpSetting = "127.0.0.18";
            Assert.True(setStatic.CanExecute(null));
            Assert.True(await setStatic.ExecuteAsync(null));
            Assert.Equal(StaticInstallerPages.ReadyToInstall, installer.Page);
            Assert.False((bool)LanPrinter()["dhcp"]);
            // GatewayIP reflects the gateway just set, not the .17 gateway stored in lan.json.
            Assert.Equal("127.0.0.18", installer.GatewayIP.ToString());

            installer.InstallPrinterCommand.Execute(null);
            await WaitFor(() => page.NetworkDeviceInstaller.Page == NetworkInstallerPages.InstalledSuccessfully);
            Assert.Equal("127.0.0.20", (string)Spooler("Win32_Printer", QueueName)["PortName"]);
        }

        /// <summary>The description is written and read back; bad input is flagged; a busy printer is shown unavailable.</summary>
        [Fact]
        public async Task DescriptionIsWrittenAndBadInputFlagged()
        {
            // No driver is staged, because this test never installs.
            WriteSmallLan(Printer());
            var page = await OpenNetworkPage(1);
            var installer = ConfirmMode<DynamicIpInstallerViewModel>(page, NetworkInstallModes.DynamicIP);
            var setDescription = (AsyncCommand<object, bool>)installer.SetDescriptionCommand;
            // Before any description is entered, the command cannot run.
            Assert.False(setDescription.CanExecute(null));

            installer.Description = "Back office";
            // The description is written to lan.json, and the installer's device model is updated
            // as well.
            Assert.True(await setDescription.ExecuteAsync(null));
            Assert.Equal("Back office", (string)LanPrinter()["description"]);
            Assert.Equal("Back office", installer.Device.Description);

            // At 65 characters the only error reported is TooLong, while the 11-character "Back
            // office" passed.
            installer.Description = new string('a', 65);
            Assert.Equal(new object[] { InputErrors.TooLong }, installer.GetErrors(nameof(installer.Description)).Cast<object>().ToArray());
            // The accented character gives InvalidCharacter alone, with no length error.
            installer.Description = "Café";
            Assert.Equal(new object[] { InputErrors.InvalidCharacter }, installer.GetErrors(nameof(installer.Description)).Cast<object>().ToArray());
            // A comma in the printer name is refused the same way. While these errors stand, the
            // install command is disabled.
            installer.PrinterName = "LX, front";
            Assert.Equal(new object[] { InputErrors.InvalidCharacter }, installer.GetErrors(nameof(installer.PrinterName)).Cast<object>().ToArray());
            Assert.False(installer.InstallDynamicIpPrinterCommand.CanExecute(null));

            installer.PrinterName = "LX front";
            installer.Description = "Back desk";
            // Rewriting lan.json with the printer busy makes the next write fail: ExecuteAsync
            // returns false and the unavailable flag is raised. The rewritten file carries
            // Printer()'s default "Front desk", so reading it back shows "Back desk" was never
            // written.
            WriteSmallLan(Printer(busy: true));
            Assert.False(await setDescription.ExecuteAsync(null));
            Assert.True(installer.DisplayPrinterUnavailable);
            Assert.Equal("Front desk", (string)LanPrinter()["description"]);
        }
    }
}
