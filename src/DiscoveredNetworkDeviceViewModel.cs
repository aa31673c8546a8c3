/*
 * Wraps one network printer for the installer screens and keeps a cached copy of its network and
 * identity values for binding. BuildFromPrinterAsync calls the private constructor, which hooks
 * the printer's status and queue events, and then RefreshValuesAsync, which fills the cached
 * values. The methods that change the address (dynamic through rediscovery, static through
 * ConfigureForStaticIpAction) can end up with a different printer object. ReplacePrinter then
 * moves the event hooks to that object, and RefreshValuesAsync reloads every cached value from it.
 * Printer is the shared state that all of these methods read.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Torlafen.Print;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Print.Modules;
using Torlafen.Print.Primitives;

namespace Torlafen.Installer.Application.ViewModel
{
    public class DiscoveredNetworkDeviceViewModel : ViewModelBase
    {
        private bool _canSendCommands;
        private string _description;
        private DhcpModes _dhcpMode;
        private string _bonjourName;
        private IPAddress _ipAddress;
        private MacAddress _macAddress;
        private string _deviceName;
        private string _serialNumber;

        /// <summary>
        /// Private so callers go through BuildFromPrinterAsync, which fills the cached values
        /// before the object is handed out.
        /// </summary>
        private DiscoveredNetworkDeviceViewModel(IHaveNetworkConnection printer,
                                                 IPrinterCollection collection,
                                                 ITrace trace)
        {
            Printer = printer;
            Collection = collection;
            Trace = trace;
            // Seeded once here; after this it changes only through Printer_StatusChanged or
            // ReplacePrinter.
            _canSendCommands = Printer.CanSendCommands;
            Printer.StatusChanged += Printer_StatusChanged;
            Printer.PrintQueueUpdated += Printer_PrintQueueUpdated;
        }

        public IHaveNetworkConnection Printer { get; private set; }

        private IPrinterCollection Collection { get; }
        private ITrace Trace { get; }
        public bool CanSendCommands
        {
            get => _canSendCommands;
            set
            {
                // Raises a change only when the value really differs, so repeated status events
                // with the same result cause no binding updates.
                if (_canSendCommands == value)
                    return;
                _canSendCommands = value;
                OnPropertyChanged(nameof(CanSendCommands));
            }
        }
        public string Description
        {
            get => _description;
            private set
            {
                _description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
        public DhcpModes DhcpMode
        {
            get => _dhcpMode;
            private set
            {
                _dhcpMode = value;
                OnPropertyChanged(nameof(DhcpMode));
            }
        }
        public string BonjourName
        {
            get => _bonjourName;
            private set
            {
                _bonjourName = value;
                OnPropertyChanged(nameof(BonjourName));
            }
        }
        public IPAddress IpAddress
        {
            get => _ipAddress;
            private set
            {
                _ipAddress = value;
                OnPropertyChanged(nameof(IpAddress));
            }
        }
        /// <summary>
        /// Computed from the current printer, so it has no change notification of its own; callers
        /// raise it by name whenever the queue may have changed.
        /// </summary>
        public bool IsInstalled => Printer.PrintQueue != null;
        public MacAddress MacAddress
        {
            get => _macAddress;
            set
            {
                _macAddress = value;
                OnPropertyChanged(nameof(MacAddress));
            }
        }

        public string DeviceName
        {
            get => _deviceName;
            private set
            {
                _deviceName = value;
                OnPropertyChanged(nameof(DeviceName));
            }
        }

        public string SerialNumber
        {
            get => _serialNumber;
            private set
            {
                _serialNumber = value;
                OnPropertyChanged(nameof(SerialNumber));
            }
        }

        public string QueueName => Printer.PrintQueue?.Instance.QueueName;

        /// <summary>
        /// Like SubnetMask, filled from the static part of the printer's config by
        /// RefreshValuesAsync. It is internal and settable so other code in the assembly can
        /// overwrite it.
        /// </summary>
        internal IPAddress GatewayIP { get; set; }

        /// <summary>
        /// The last full network configuration read by RefreshValuesAsync; it is replaced as a
        /// whole on each refresh.
        /// </summary>
        internal NetworkConfiguration RecentConfig { get; private set; }

        internal IPAddress SubnetMask { get; set; }

        public async Task RefreshPrinterAsync()
        {
            // Refreshing is only possible through the concrete PrinterCollection; any other
            // collection type makes this a silent no-op.
            if (!(Collection is PrinterCollection collection))
                return;

            await collection.RefreshTcpPrinter(IpAddress);

            // IsInstalled and QueueName both derive from Printer.PrintQueue, so they are
            // re-announced after the collection refresh.
            OnPropertyChanged(nameof(IsInstalled));
            OnPropertyChanged(nameof(QueueName));
        }

        public async Task<bool> SetPrinterDescription(string descriptionText)
        {
            // The current cached Description is passed along with the new text. The cached value
            // is only replaced below when the printer accepted the change, so a failure leaves the
            // old text shown.
            var success = await NetworkPrinterSettings.SetDescriptionAsync(Printer, descriptionText, Description, Trace);

            if (success)
                Description = descriptionText;

            return success;
        }

        /// <summary>
        /// Never throws. Every exception is caught, logged, reported as UnexpectedException and
        /// turned into false, so callers only need the bool and the progress states.
        /// </summary>
        public async Task<bool> SetPrinterToDynamicIpAsync(IProgress<SetDynamicIpStates> progress)
        {
            try
            {
                progress?.Report(SetDynamicIpStates.SettingDynamicConfig);

                var networkSettings = Printer.NetworkSettings;
                var networkConfig = await networkSettings.GetNetworkConfiguration(false);

                Trace.Info($"Setting printer to dynamic IP mode. [Printer: {Printer}] [NetworkConfig: {networkConfig}]");

                // The dynamic config is derived from the config just read, so the fields that
                // GetDynamicConfig keeps come from the printer's current settings.
                if (!await networkSettings.SetNetworkConfiguration(networkConfig.GetDynamicConfig(), false))
                {
                    Trace.Info("Failed to set network config to dynamic IP");
                    progress?.Report(SetDynamicIpStates.FailedToSet);

                    return false;
                }

                // Give the printer at time to configure new network settings
                await Task.Delay(5000);

                // After the wait, a fresh status tells whether the printer still answers at its
                // old address.
                await Printer.UpdateStatusAsync();

                // Being offline is treated as the printer having taken a new DHCP address. The
                // local range is then swept to find it, and on success RediscoverPrinter has
                // already swapped the printer and refreshed every cached value, including
                // DhcpMode.
                if (!Printer.Connection.IsOnline)
                {
                    progress?.Report(SetDynamicIpStates.DiscoveringNewIp);

                    Trace.Info($"Printer no longer exists at the same IP address after setting dynamic. [Printer: {Printer}] [OldConfig: {networkConfig}]");

                    if (await RediscoverPrinter(NetworkUtils.GetLocalRange()))
                    {
                        progress?.Report(SetDynamicIpStates.Success);

                        return true;
                    }
                    else
                    {
                        progress?.Report(SetDynamicIpStates.NewIpNotFound);

                        return false;
                    }
                }

                // The printer is still reachable, so its config is read back to check that the
                // mode really changed.
                var newConfig = await networkSettings.GetNetworkConfiguration(false);
                // Stored before the check so the UI shows the actual mode even when the switch did
                // not take.
                DhcpMode = newConfig.DhcpMode;

                if (newConfig.DhcpMode != DhcpModes.Dynamic)
                {
                    Trace.Info($"Failed to set network config to dynamic IP. [NewConfig: {newConfig}] [OldConfig: {networkConfig}]");
                    progress?.Report(SetDynamicIpStates.FailedToSet);

                    return false;
                }

                Trace.Info("Successfully set network config to dynamic IP");
                progress?.Report(SetDynamicIpStates.Success);

                return true;
            }
            catch (Exception e)
            {
                Trace.Warning(ExceptionMessage.Handled(e, "Unexpected exception when setting network config of to dynamic ip"));
                progress?.Report(SetDynamicIpStates.UnexpectedException);

                return false;
            }
        }

        public async Task<bool> SetPrinterToStaticIpAsync(IPAddress staticIp, IPAddress subnetMask, IPAddress gatewayIp, IProgress<SetStaticIpStates> progress, CancellationToken cancel)
        {
            // Collection is passed through an as-cast, so a collection that is not a
            // PrinterCollection arrives as null.
            var action = await ConfigureForStaticIpAction.Configure(Printer, Collection as PrinterCollection, staticIp, subnetMask, gatewayIp, Trace, progress, cancel);

            // On success the action returns a printer object for the new address. This view model
            // is moved onto it and its cached values are reloaded; on failure the old printer
            // object stays in place.
            if (action.Success)
            {
                ReplacePrinter(action.ResultPrinter);
                await RefreshValuesAsync();

                return true;
            }
            else
            {
                return false;
            }
        }

        internal static async Task<DiscoveredNetworkDeviceViewModel> BuildFromPrinterAsync(ITorlafenPrinter printer, IPrinterCollection collection, ITrace trace)
        {
            // Only printers that expose a network connection can be wrapped, since every cached
            // value comes from their network settings.
            if (!(printer is IHaveNetworkConnection networkPrinter))
                throw new InvalidOperationException("Printer must be a network printer to continue.");

            var device = new DiscoveredNetworkDeviceViewModel(networkPrinter, collection, trace);

            // Must finish before the device is returned; until then IpAddress, Description and
            // SerialNumber are unset.
            await device.RefreshValuesAsync();

            trace.Info("Discovered new network printer." +
                       $" [IP: {device.IpAddress}]" +
                       " [Description: " + device.Description +
                       "] [SerialNumber: " + device.SerialNumber + "]");

            return device;
        }

        private void Printer_PrintQueueUpdated(object sender, PrintQueueInstance e)
        {
            OnPropertyChanged(nameof(IsInstalled));
            OnPropertyChanged(nameof(QueueName));
        }

        private void Printer_StatusChanged(object sender, EventArgs e)
        {
            // Goes through the setter, so bindings hear only real changes.
            CanSendCommands = Printer.CanSendCommands;
        }

        /// <summary>
        /// Moves the status and queue handlers from the old printer object to the new one.
        /// </summary>
        private void ReplacePrinter(IHaveNetworkConnection printer)
        {
            // Unhooking first stops the old object's events from still updating this view model;
            // the event subscription would also keep this view model referenced from the old
            // printer.
            Printer.StatusChanged -= Printer_StatusChanged;
            Printer.PrintQueueUpdated -= Printer_PrintQueueUpdated;
            Printer = printer;
            // Re-seeded from the new object, because its state may differ and no status event may
            // arrive for it.
            CanSendCommands = Printer.CanSendCommands;
            Printer.StatusChanged += Printer_StatusChanged;
            Printer.PrintQueueUpdated += Printer_PrintQueueUpdated;
        }

        private async Task<bool> RediscoverPrinter(IpRange ipRange)
        {
            Trace.Info($"Sweeping ip addresses to rediscover printer. [Printer: {Printer}]");

            // The sweep's progress is discarded and it cannot be cancelled; it runs before the TCP
            // printer list is refreshed below.
            await NetworkUtils.PingSweep(new Progress<PingSweepProgressArgs>(), ipRange, CancellationToken.None, Trace);

            Trace.Info($"Ping sweep completed. Refreshing TCP Printers. [Printer: {Printer}]");

            var tcpPrinters = await Collection.RefreshTcpIpPrintersAsync();

            Trace.Info($"Comparing printers for matches. [Printer: {Printer}]");
            // Printer is still the old object here, so each candidate is compared against the
            // pre-change printer; the first physical match wins and the loop stops.
            foreach (var printerAPI in tcpPrinters)
            {
                Trace.Verbose($"Comparing new printer. [Compare: {printerAPI}] [Printer: {Printer}]");
                if (await Printer.PhysicalPrinterEquals(printerAPI))
                {
                    Trace.Info($"Found match for printer. [Printer: {Printer}] [Compare: {printerAPI}]");
                    ReplacePrinter(printerAPI as IHaveNetworkConnection);
                    await RefreshValuesAsync();

                    return true;
                }
            }

            Trace.Warning($"Could not find a matching printer after switching to Dynamic IP. [Printer: {Printer}]");

            return false;
        }

        private async Task RefreshValuesAsync()
        {
            var netPrinter = Printer;
            // The true argument is also used by the other reads in this method, while
            // SetPrinterToDynamicIpAsync passes false.
            var networkConfig = await netPrinter.NetworkSettings.GetNetworkConfiguration(true);
            RecentConfig = networkConfig;
            IpAddress = networkConfig.IpAddress;
            DhcpMode = networkConfig.DhcpMode;
            GatewayIP = networkConfig.StaticGatewayIP;
            SubnetMask = networkConfig.StaticSubnetMask;
            MacAddress = netPrinter.NetworkSettings.MacAddressValue;

            // Host name values come only from a TCP connection's cached info page; for other
            // connection types DeviceName and BonjourName keep whatever they held before.
            if (Printer.Connection is TcpPrinterAPI tcpConnection)
            {
                DeviceName = tcpConnection.CachedInfoPage.Object.HostName;
                // For example, a host name of prn01 gives the name prn01.local, which the
                // host-name installer resolves and installs with.
                BonjourName = DeviceName + ".local";
            }

            SerialNumber = await Printer.DeviceInfo.GetDeviceSerialNumber(true);
            Description = (await Printer.DeviceInfo.GetDescriptionAsync(true)).Text;
        }
    }
}
