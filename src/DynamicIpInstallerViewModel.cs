/*
 * Runs the installer page that installs a printer at its current DHCP-assigned address. The
 * constructor picks the starting page from the device's mode: ReadyToInstall when it is already
 * dynamic, CurrentStatic otherwise. From CurrentStatic, SetPrinterDynamicIpCommand asks the device
 * view model to switch to dynamic and mirrors its progress into SetDynamicState. Install and
 * switch-to-static are not done here; they are raised as InstallerRequest events for the owning
 * screen, which later calls InstallPrinter.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Common.UI.WPF.Command.Generic;
using Torlafen.Print;
using Torlafen.Print.Modules;

namespace Torlafen.Installer.Application.ViewModel
{
    public class DynamicIpInstallerViewModel : InstallDetailsViewModel
    {
        private DynamicIpPages _page;
        private SetDynamicIpStates _setDynamic;

        public DynamicIpInstallerViewModel(DiscoveredNetworkDeviceViewModel device, IDriverInfo driverInfo, ITrace trace)
            : base(device, driverInfo, trace)
        {
            Page = (device.DhcpMode == DhcpModes.Dynamic)
                 ? DynamicIpPages.ReadyToInstall
                 : DynamicIpPages.CurrentStatic;

            // Install is allowed only while the base class's Description and PrinterName
            // validation reports no errors.
            InstallDynamicIpPrinterCommand = new RelayCommand(_ => OnInstallerRequest(InstallerRequestOptions.StartInstall), _ => !HasErrors);
            // Offered only while the device is still static, i.e. when the user declines switching
            // it to dynamic.
            SwitchToStaticInstallCommand = new RelayCommand(_ => OnInstallerRequest(InstallerRequestOptions.SwitchToStatic), _ => Device.DhcpMode == DhcpModes.Static);
            SetPrinterDynamicIpCommand = new AsyncCommand<object,bool>(async (_) => await SetPrinterDynamic(_));
        }

        public ICommand InstallDynamicIpPrinterCommand { get; }
        public ICommand SetPrinterDynamicIpCommand { get; }
        public ICommand SwitchToStaticInstallCommand { get; }

        public DynamicIpPages Page
        {
            get => _page;
            set
            {
                _page = value;
                OnPropertyChanged(nameof(Page));
            }
        }

        public SetDynamicIpStates SetDynamicState
        {
            get => _setDynamic;
            set
            {
                Trace.Info($"Updating Set Dynamic State. [Current: {_setDynamic}] [New: {value}]");
                _setDynamic = value;
                OnPropertyChanged(nameof(SetDynamicState));
            }
        }

        /// <summary>
        /// There is no long-running work owned by this page, so there is nothing to cancel.
        /// </summary>
        internal override void Cancel() { }

        internal override void InstallPrinter()
        {
            // The current IP address string is passed for both address arguments, so the installed
            // port is tied to the address the printer has now.
            DeviceInstaller.InstallPrinter(DriverInfo, PrinterName, Device.IpAddress.ToString(), Device.IpAddress.ToString());
        }

        private async Task<bool> SetPrinterDynamic(object obj)
        {
            try
            {
                Page = DynamicIpPages.SettingDynamic;
                var progress = new Progress<SetDynamicIpStates>();
                // Each progress report updates SetDynamicState. Progress<T> posts its reports to
                // the synchronization context captured at construction, so on the UI thread the
                // property changes there.
                progress.ProgressChanged += (s, a) => SetDynamicState = a;

                Page = DynamicIpPages.SettingDynamic;

                // The device method does not throw and reports its own states, so only its bool
                // decides between the ready and failed pages.
                if (await Device.SetPrinterToDynamicIpAsync(progress))
                {
                    Page = DynamicIpPages.ReadyToInstall;

                    return true;
                }
                else
                {
                    Page = DynamicIpPages.SetDynamicFailed;

                    return false;
                }
            }
            finally
            {
                // Runs on both outcomes so the command's enabled state is re-queried once the
                // operation ends.
                SetPrinterDynamicIpCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
