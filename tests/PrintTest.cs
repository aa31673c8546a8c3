namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Torlafen.Installer.Manifest;
    using Xunit;

    /// <summary>
    /// Base of the printer tests: a small simulated LAN, the LX_Printer model's
    /// manifest and driver store, the wizard's flow and its network page.
    /// </summary>
    public abstract class PrintTest : StubsHomeTest
    {
        protected const string DriverName = "Torlafen LX";

        /// <summary>A printer of the model in lan.json; its host name is "lx-" and the serial's last four digits.</summary>
        protected static object Printer(string serial = "0123456789", string ip = "127.0.0.20", bool usb = false, bool network = true,
                                        bool online = true, bool busy = false, bool dhcp = true, string model = "LX_Printer")
            => new
            {
                model, serial, mac = "00:11:22:33:" + serial.Substring(6, 2) + ":" + serial.Substring(8), hostName = "lx-" + serial.Substring(6),
                description = "Front desk", usb, network, online, busy, ipAddress = ip, subnetMask = "255.255.255.248", gateway = "127.0.0.17", dhcp,
            };

        /// <summary>Writes lan.json (this host at 127.0.0.17/29, so the default sweep is .17 to .22) in one rename.</summary>
        protected void WriteSmallLan(params object[] printers)
        {
            string path = Path.Combine(Home, "lan.json"), temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(new { address = "127.0.0.17", mask = "255.255.255.248", printers }));
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        protected JObject LanPrinter(int index = 0) => (JObject)JObject.Parse(File.ReadAllText(Path.Combine(Home, "lan.json")))["printers"][index];

        /// <summary>The spooler's objects of a class, by name.</summary>
        protected JObject Spooler(string className, string name)
            => ((JArray)JObject.Parse(File.ReadAllText(Path.Combine(Home, "spooler.json")))[className])?.OfType<JObject>().FirstOrDefault(o => (string)o["Name"] == name);

        /// <summary>Advanced printing features are off while the raw-only bit 0x1000 is set.</summary>
        protected bool AdvancedFeaturesOff(string queueName) => ((uint)Spooler("Win32_Printer", queueName)["Attributes"] & 0x1000) != 0;

        /// <summary>Stages the driver package in the driver store, as the driver install does.</summary>
        protected void StageDriver()
        {
            string folder = Path.Combine(Home, "DriverStore", "lx.inf", "1.0.0.0");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "lx.inf"), "[Version]");
        }

        protected IPrinterInstallationInfo CreateInfo()
        {
            string path = Path.Combine(Home, "manifest.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                drivers = new[] { new { model = "LX_Printer", version = "1.0.0.0", driverName = DriverName, infName = "lx.inf", hardwareId = "USBPRINT\\TorlafenLX", beta = false } },
                software = new object[0],
            }));
            using var stream = File.OpenRead(path);
            return new ViewModelFactory(Trace).NewInstallationInfo(PrinterModel.LX_Printer, VersionPriority.Release, InstallerManifest.FromStream(stream));
        }

        /// <summary>
        /// The wizard after the driver step: no file store (its manifest download fails in the
        /// background), the installation info the Choose page would have built.
        /// </summary>
        protected ApplicationFlowViewModel CreateFlow()
        {
            var flow = new ApplicationFlowViewModel(new ViewModelFactory(Trace), false, new ManifestFileParser(), null, new[] { PrinterModel.LX_Printer },
                                                    VersionPriority.Release, Vendor.Torlafen, null, Trace, null);
            flow.SelectedPrinterInstallation = CreateInfo();
            return flow;
        }

        /// <summary>Opens the network page and waits for its first scan to list the devices.</summary>
        protected async Task<InstallNetworkDevicesViewModel> OpenNetworkPage(int devices)
        {
            var flow = CreateFlow();
            flow.NavigateToPage(InstallerPage.NetworkPrinterInstallation);
            var page = flow.NetworkPrinterInstallation;
            await WaitFor(() => !page.IsScanning && page.ScanningStage == NetworkScanStages.RefreshPrinters);
            Assert.Equal(devices, page.DiscoveredDevices.Count);
            return page;
        }

        /// <summary>Picks the device and the install mode, as the network page's installer does.</summary>
        protected static T ConfirmMode<T>(InstallNetworkDevicesViewModel page, NetworkInstallModes mode, int device = 0)
            where T : InstallDetailsViewModel
        {
            page.InstallDeviceCommand.Execute(page.DiscoveredDevices[device]);
            page.NetworkDeviceInstaller.NetworkInstallMode = mode;
            page.NetworkDeviceInstaller.ConfirmInstallModeCommand.Execute(null);
            return (T)page.NetworkDeviceInstaller.Installer;
        }
    }
}
