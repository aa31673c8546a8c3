/*
 * Covers setting a static address over USB from the network page. The tests list the online USB
 * printers and open a setup for one of them. Setting the address moves the setup to ReadyToInstall
 * and turns off DHCP. Installing then creates a spooler printer whose port is that address. If the
 * printer is busy when the setup reads it, the setup is dropped, a printer error is traced, and
 * the list polls again.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
    using Torlafen.Common.UI.WPF.Command.Generic;
    using Xunit;

    public class StaticIpOverUsbTests : PrintTest
    {
        /// <summary>The online USB printer is listed, set static over USB, found on the network there and installed.</summary>
        [Fact]
        public async Task StaticAddressSetOverUsbThenInstalledOnTheNetwork()
        {
            // The second USB printer is offline, so only the first one should appear in the list.
            WriteSmallLan(Printer(usb: true), Printer("1111111111", "127.0.0.21", usb: true, online: false));
            StageDriver();
            var page = await OpenNetworkPage(1);

            page.InstallStaticViaUsbCommand.Execute(null);
            var usb = page.StaticViaUsb;
            // The test waits both for the single listed printer and for the status showing that
            // one is online.
            await WaitFor(() => usb.InstalledPrinters.Count == 1 && usb.InstallStatus == UsbPrinterInstallsStatus.AnyOnline);
            Assert.Equal("0123456789", usb.InstalledPrinters[0].RecentSerial);
            Assert.Equal(DriverName, usb.InstalledPrinters[0].UsbQueueName);

            usb.InstallDeviceCommand.Execute(usb.InstalledPrinters[0]);
            await WaitFor(() => usb.InstallingPrinter != null);
            var setup = usb.InstallingPrinter;
            Assert.Equal(StaticIpViaUSBPages.CurrentDynamic, setup.Page);
            Assert.Equal("127.0.0.20", setup.StaticIpSettings.IpAddressSetting);
            Assert.Equal("Front desk", setup.Description);

            Assert.True(await ((AsyncCommand<object, bool>)setup.SetPrinterStaticIpCommand).ExecuteAsync(null));
            Assert.Equal(StaticIpViaUSBPages.ReadyToInstall, setup.Page);
            // After setting the static address, the printer reports DHCP off.
            Assert.False((bool)LanPrinter()["dhcp"]);
            // The suffix carries the last four digits of serial 0123456789, which are 6789.
            Assert.Equal(DriverName + " (lx-6789)", setup.PrinterName);

            // A description changed after the address was set is the one written during install.
            setup.Description = "Shipping";
            await ((AsyncCommand<object, bool>)setup.InstallPrinterCommand).ExecuteAsync(null);
            Assert.Equal(StaticIpViaUSBPages.InstalledSuccessfully, setup.Page);
            // The spooler printer's port is the static address itself.
            Assert.Equal("127.0.0.20", (string)Spooler("Win32_Printer", setup.PrinterName)["PortName"]);
            Assert.Equal("Shipping", (string)LanPrinter()["description"]);
        }

        /// <summary>A printer busy when its setup reads it over USB: the setup fails with a printer error and the list polls again.</summary>
        [Fact]
        public async Task SetupOfABusyPrinterFailsAndTheListPollsAgain()
        {
            WriteSmallLan(Printer(usb: true));
            StageDriver();
            var page = await OpenNetworkPage(1);
            page.InstallStaticViaUsbCommand.Execute(null);
            var usb = page.StaticViaUsb;
            await WaitFor(() => usb.InstalledPrinters.Count == 1);
            var errors = new StringWriter();
            // Tracing is limited to errors and captured, so that the failed setup's message can be
            // checked.
            Trace.TraceSource.Switch.Level = SourceLevels.Error;
            Trace.TraceSource.Listeners.Add(new TextWriterTraceListener(errors));

            // The printer is made busy before the setup opens, so reading it over USB fails.
            WriteSmallLan(Printer(usb: true, busy: true));
            usb.InstallDeviceCommand.Execute(usb.InstalledPrinters[0]);
            // A second printer is added after the failure; finding it proves that the list is
            // polling again.
            WriteSmallLan(Printer(usb: true, busy: true), Printer("1111111111", "127.0.0.21", usb: true));

            await WaitFor(() => usb.InstalledPrinters.Count == 2);
            // The failed setup is dropped, so nothing is being installed.
            Assert.Null(usb.InstallingPrinter);
            Assert.Contains("setting up printer. [PrinterException", errors.ToString());
        }
    }
}
