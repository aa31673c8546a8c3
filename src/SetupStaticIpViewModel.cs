/*
 * Collects and applies a static IP configuration for one device before its print queue is
 * installed. The constructor copies the device's current address, mask and gateway, pre-fills the
 * editable inputs, and chooses the starting page from the device's DHCP mode. SetPrinterStatic
 * sends the entered settings to the device, tracks progress through SetStaticState and reloads the
 * displayed values afterward. The install itself is requested by raising StartInstall, and Cancel
 * stops an in-progress static change through the shared token source.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Common.UI.WPF.Command.Generic;
using Torlafen.Installer;
using Torlafen.Print;
using Torlafen.Print.Modules;

namespace Torlafen.Installer.Application.ViewModel
{
    public class SetupStaticIpViewModel : InstallDetailsViewModel, IStaticIpInstaller
    {
        private IPAddress _gatewayIp;
        private IPAddress _ipAddress;
        private StaticInstallerPages _page;
        private SetStaticIpStates _setStatic;
        private IPAddress _subnetMask;


        public SetupStaticIpViewModel(DiscoveredNetworkDeviceViewModel device,
            IDriverInfo driverInfo,
            ITrace trace)
            : base(device, driverInfo, trace)
        {
            IpAddress = Device.IpAddress;
            SubnetMask = Device.SubnetMask;
            GatewayIP = Device.GatewayIP;
            StaticIpSettings = new StaticIpInput
            {
                IpAddressSetting = IpAddress.ToString(),
                SubnetMaskSetting = (SubnetMask ?? NetworkUtils.GetSubnetMask()).ToString(),
                GatewayIpSetting = (GatewayIP ?? NetworkUtils.GetDefaultGateway()).ToString(),
            };

            // Dynamic devices start on a page offering to change the address, and static devices
            // go straight to the install page; any other mode keeps the default page value.
            Page = Device.DhcpMode switch
            {
                DhcpModes.Dynamic => StaticInstallerPages.CurrentDynamic,
                DhcpModes.Static => StaticInstallerPages.ReadyToInstall,
                _ => Page,
            };

            EditConfigurationCommand = new RelayCommand(_ => Page = StaticInstallerPages.EditConfiguration);
            UseCurrentSettingsCommand = new RelayCommand(_ => Page = StaticInstallerPages.ReadyToInstall);
            // Install only raises the StartInstall request for the owner to handle, and the
            // command is disabled while validation errors exist.
            InstallPrinterCommand = new RelayCommand(_ => OnInstallerRequest(InstallerRequestOptions.StartInstall), _ => !HasErrors);
            SetPrinterStaticIpCommand = new AsyncCommand<object, bool>(SetPrinterStatic, 
                _ =>
                {
                    // Setting a static address is enabled only when the inputs are valid and the
                    // configuration built from them differs from the device's most recent one, so
                    // re-applying identical settings is blocked.
                    NetworkConfiguration existing = Device.RecentConfig;
                    NetworkConfiguration target = StaticIpSettings.GetNetworkConfig(existing);
                    return !StaticIpSettings.HasErrors && !existing.Equals(target);
                });
        }


        public StaticIpInput StaticIpSettings { get; }


        private CancellationTokenSource CancelSource { get; } = new CancellationTokenSource();


        public ICommand EditConfigurationCommand { get; }
        public ICommand InstallPrinterCommand { get; }
        public ICommand SetPrinterStaticIpCommand { get; }
        public ICommand UseCurrentSettingsCommand { get; }


        public IPAddress GatewayIP
        {
            get => _gatewayIp;
            set
            { 
                _gatewayIp = value;
                OnPropertyChanged();
            }
        }
        public IPAddress IpAddress
        {
            get => _ipAddress;
            private set
            {
                _ipAddress = value;
                OnPropertyChanged();
            }
        }
        public StaticInstallerPages Page
        {
            get => _page;
            set
            {
                Trace.Info($"Static Installer Page Changed. [Current: {_page}] [New: {value}]");
                _page = value;
                OnPropertyChanged();
            }
        }
        public SetStaticIpStates SetStaticState
        {
            get => _setStatic;
            set
            {
                Trace.Info($"Set Static State changed. [Current: {_setStatic}] [New: {value}]");
                _setStatic = value;
                OnPropertyChanged();
            }
        }
        public IPAddress SubnetMask
        {
            get => _subnetMask;
            set
            {
                _subnetMask = value;
                OnPropertyChanged();
            }
        }


        internal override void Cancel()
        {
            // Signals the token passed to SetPrinterToStaticIpAsync. The source is created only
            // once, so an instance stays cancelled after this call.
            CancelSource.Cancel();
        }


        internal override void InstallPrinter()
        {
            DeviceInstaller.InstallPrinter(DriverInfo, PrinterName, Device.IpAddress.ToString(), Device.IpAddress.ToString());
        }


        private async Task<bool> SetPrinterStatic(object obj)
        {
            if (StaticIpSettings.HasErrors)
            {
                Trace.Warning("Static IP settings have errors. Cannot set printer to static with these settings.");
                return false;
            }

            // The inputs are read into locals once, so edits made while the call runs do not
            // change what is sent.
            IPAddress ipAddress = StaticIpSettings.IpAddress;
            IPAddress subnetMask = StaticIpSettings.SubnetMask;
            IPAddress gatewayIp = StaticIpSettings.GatewayIp;
            try
            {
                Page = StaticInstallerPages.SettingStatic;
                Progress<SetStaticIpStates> progressReporter = new Progress<SetStaticIpStates>();
                // Progress<T> raises ProgressChanged on the context captured when it was created,
                // so state updates reach the bound property on that context.
                progressReporter.ProgressChanged += (_, state) => SetStaticState = state;
                bool success = await Device.SetPrinterToStaticIpAsync(ipAddress, subnetMask, gatewayIp, progressReporter, CancelSource.Token);
                Page = success ? StaticInstallerPages.ReadyToInstall : StaticInstallerPages.StaticSetFailed;
                // The displayed values are reloaded from the device whether or not the change
                // succeeded.
                IpAddress = Device.IpAddress;
                SubnetMask = Device.SubnetMask;
                GatewayIP = Device.GatewayIP;
                return success;
            }
            finally
            {
                // Whether the command is enabled is re-evaluated in finally, because the device's
                // recent configuration may now equal the inputs.
                SetPrinterStaticIpCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
