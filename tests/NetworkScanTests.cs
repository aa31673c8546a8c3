/*
 * Checks the network page's scan. The sweep covers the range derived from lan.json's host address
 * and mask. The test counts how many addresses answered and which printers are kept as devices. A
 * rescan with a malformed range must stop before any printers are listed.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System.Linq;
    using System.Threading.Tasks;
    using Torlafen.Print.Modules;
    using Xunit;

    public class NetworkScanTests : PrintTest
    {
        /// <summary>The sweep of lan.json's range lists the model's online network printers; a malformed range ends a rescan.</summary>
        [Fact]
        public async Task ScanListsTheNetworkPrintersAndAMalformedRangeEndsTheRescan()
        {
            // Five printers, but only the default one and the static one at .21 are expected as
            // devices. The one at .19 is offline, the one at .22 is another model, and the last is
            // USB-only with no network.
            WriteSmallLan(Printer(), Printer("1111111111", "127.0.0.21", dhcp: false), Printer("2222222222", "127.0.0.19", online: false),
                          Printer("5555555555", "127.0.0.22", model: "LX610"), Printer("3333333333", usb: true, network: false));

            var page = await OpenNetworkPage(2);

            Assert.Equal("127.0.0.17-22", page.IpRangeString);
            Assert.Equal(6, page.ScanningTotalIps);
            Assert.Equal(6, page.ScanningReturnedIps);
            Assert.Equal(6, page.ScanningOnlineIps);
            Assert.Equal(2, page.ScanningPrintersFound);
            // Sorting by serial keeps the checks independent of the order in which replies
            // arrived.
            var devices = page.DiscoveredDevices.OrderBy(d => d.SerialNumber).ToList();
            Assert.Equal(new[] { "127.0.0.20", "127.0.0.21" }, devices.Select(d => d.IpAddress.ToString()).ToArray());
            Assert.Equal(new[] { DhcpModes.Dynamic, DhcpModes.Static }, devices.Select(d => d.DhcpMode).ToArray());
            Assert.Equal("lx-6789.local", devices[0].BonjourName);
            Assert.False(devices[0].IsInstalled);
            // Nothing is installed yet, so Continue stays disabled.
            Assert.False(page.ContinueCommand.CanExecute(null));

            // Three octets are not a valid range. The rescan ends back at IpSweep with no
            // addresses returned and no printers, and Rescan stays available.
            page.IpRangeString = "127.0.0";
            page.RescanCommand.Execute(null);
            await WaitFor(() => !page.IsScanning && page.ScanningStage == NetworkScanStages.IpSweep);
            Assert.Equal(0, page.ScanningReturnedIps);
            Assert.False(page.FoundPrinters);
            Assert.True(page.RescanCommand.CanExecute(null));
        }
    }
}
