/*
 * Drives the USB printer page through one scenario, using the same page view model throughout: two
 * USB printers on the simulated network, an offline queue installed, the offline state
 * acknowledged to enable Finish, then a trip back to the connection type page and a return after
 * the network file shows the printer online.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System.Threading.Tasks;
    using Xunit;

    public class UsbDevicesTests : PrintTest
    {
        /// <summary>The model's USB printers polled, offline acknowledged, features off, back and Finish.</summary>
        [Fact]
        public async Task UsbPageFollowsThePrintersAndFinishesOnceOnlineOrAcknowledged()
        {
            // The first printer is offline and the second names model LX610; the wait below
            // expects just one installed queue from these two.
            WriteSmallLan(Printer(usb: true, network: false, online: false), Printer("5555555555", usb: true, model: "LX610"));
            var flow = CreateFlow();

            flow.NavigateToPage(InstallerPage.UsbPrinterInstallation);
            var page = flow.UsbPrinterInstallation;
            await WaitFor(() => page.InstalledPrinters.Count == 1);

            Assert.Equal(UsbPrinterInstallsStatus.AllOffline, page.InstallStatus);
            Assert.Equal(DriverName, page.InstalledPrinters[0].QueueName);
            Assert.Equal("USB001", (string)Spooler("Win32_Printer", DriverName)["PortName"]);
            Assert.True(AdvancedFeaturesOff(DriverName));
            // While every printer is offline, Finish stays disabled until the offline state is
            // acknowledged.
            Assert.False(page.FinishUsbInstallCommand.CanExecute(null));
            page.AcknowledgeOfflineCommand.Execute(null);
            Assert.True(page.FinishUsbInstallCommand.CanExecute(null));

            page.SelectDifferentTypeCommand.Execute(null);
            Assert.Equal(InstallerPage.SelectConnectionType, flow.CurrentPageEnum);
            // The first printer is now written without online: false, and the page's background
            // polling must report AnyOnline after the return.
            WriteSmallLan(Printer(usb: true, network: false), Printer("5555555555", usb: true, model: "LX610"));
            flow.NavigateToPage(InstallerPage.UsbPrinterInstallation);
            await WaitFor(() => page.InstallStatus == UsbPrinterInstallsStatus.AnyOnline);
            Assert.True(page.InstalledPrinters[0].IsOnline);

            page.FinishUsbInstallCommand.Execute(null);
            Assert.Equal(InstallerPage.Finish, flow.CurrentPageEnum);
        }
    }
}
