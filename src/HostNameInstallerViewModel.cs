/*
 * Runs the installer page that installs a printer by its .local host name instead of by IP
 * address. A static device starts on CurrentStatic; otherwise the constructor starts
 * TryConfigurePrinter at once. ConfigurePrinterAsync polls every 500 ms until the device's
 * BonjourName resolves at its IP address. Then, if the device is still static, it switches it to
 * dynamic, stepping HostNamePage through Discovering, SettingDynamic, Ready or FailedToSetDynamic.
 * TryConfigurePrinter keeps at most one such task alive, and Cancel stops it through CancelSource.
 * InstallPrinter refuses to run until the host name has been found.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Print.Modules;
using Torlafen.Print.Primitives;

namespace Torlafen.Installer.Application.ViewModel
{
    public class HostNameInstallerViewModel : InstallDetailsViewModel
    {
        private bool _isHostNameDiscoverable;
        private HostNamePages _page;
        private SetDynamicIpStates _setDynamic;

        public HostNameInstallerViewModel(DiscoveredNetworkDeviceViewModel device, IDriverInfo driverInfo, ITrace trace)
            : base(device, driverInfo, trace)
        {
            // Static printers wait for the user: the discovery-and-switch task only starts from
            // TryDiscoverHostNameCommand.
            if (device.DhcpMode == DhcpModes.Static)
            {
                HostNamePage = HostNamePages.CurrentStatic;
            }
            else
            {
                TryConfigurePrinter();
            }

            // Needs both a resolved host name and valid input, and is refreshed from
            // TryConfigurePrinter's finally block.
            InstallHostNamePrinterCommand = new RelayCommand(_ => OnInstallerRequest(InstallerRequestOptions.StartInstall), _ => IsHostNameDiscoverable && !HasErrors);
            // Enabled when no task has started yet or the last one has finished, so a second run
            // cannot overlap the first.
            TryDiscoverHostNameCommand = new RelayCommand(_ => TryConfigurePrinter(), _ => ConfigurePrinterTask?.IsCompleted ?? true);
            BrowseToBonjourCommand = new RelayCommand(_ => BrowseToBonjourDownloadPage());
            SwitchToStaticInstallCommand = new RelayCommand(_ => OnInstallerRequest(InstallerRequestOptions.SwitchToStatic), _ => Device.DhcpMode == DhcpModes.Static);
        }

        public ICommand BrowseToBonjourCommand { get; }
        public ICommand InstallHostNamePrinterCommand { get; }
        public ICommand SwitchToStaticInstallCommand { get; }
        public ICommand TryDiscoverHostNameCommand { get; }

        public HostNamePages HostNamePage
        {
            get => _page;
            set
            {
                Trace.Info($"Updating HostNamePage. [Current: {_page}] [New: {value}]");
                _page = value;
                OnPropertyChanged(nameof(HostNamePage));
            }
        }

        public bool IsHostNameDiscoverable
        {
            get => _isHostNameDiscoverable;
            set
            {
                _isHostNameDiscoverable = value;
                OnPropertyChanged(nameof(IsHostNameDiscoverable));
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

        private CancellationTokenSource CancelSource { get; set; }
        private Task ConfigurePrinterTask { get; set; }

        internal override void Cancel()
        {
            CancelSource?.Cancel();
        }

        internal override void InstallPrinter()
        {
            // Guards the case where the install is requested anyway; the .local name would not
            // resolve if discovery has not succeeded.
            if (!IsHostNameDiscoverable)
            {
                Trace.Warning("Host Name was not discovered. Aborting host name install.");
                return;
            }

            // Installs with DeviceName and BonjourName rather than the IP address, so the printer
            // can be found again after DHCP gives it a new address.
            DeviceInstaller.InstallPrinter(DriverInfo, PrinterName, Device.DeviceName, Device.BonjourName);
        }

        private void BrowseToBonjourDownloadPage()
        {
            System.Diagnostics.Process.Start("https://support.apple.com/kb/DL999");
        }

        private async Task ConfigurePrinterAsync(CancellationToken cancel)
        {
            try
            {
                HostNamePage = HostNamePages.Discovering;

                Trace.Info($"Discovering hostname for printer before continuing. [Printer: {Device.Printer}]");

                // The loop has no attempt limit; it ends only when the name resolves, on
                // cancellation, or when DiscoverHostName throws. It is skipped entirely if a name
                // is already known from an earlier run.
                while (!IsHostNameDiscoverable)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Cancellation seen here throws OperationCanceledException, and during the
                    // delay TaskCanceledException; both are handled below.
                    await Task.Delay(500, cancel);

                    // Both values come from the device view model's last refresh, e.g. prn01.local
                    // checked against the printer's current address.
                    IsHostNameDiscoverable = await DeviceInstaller.DiscoverHostName(new DnsHostname(Device.BonjourName), Device.IpAddress);
                }

                Trace.Info($"Host name was discovered. [Printer: {Device.Printer}]");

                // Reached as static only when the user started this task from the CurrentStatic
                // page, because a static device does not start it from the constructor.
                if (Device.DhcpMode == DhcpModes.Static)
                {
                    Trace.Info($"DHCP mode currently static. Setting to Dynamic IP config. [Printer: {Device.Printer}]");

                    var progress = new Progress<SetDynamicIpStates>();
                    progress.ProgressChanged += (s, a) => SetDynamicState = a;

                    HostNamePage = HostNamePages.SettingDynamic;

                    if (!await Device.SetPrinterToDynamicIpAsync(progress))
                    {
                        // The printer stays static, so the host name may not be used to install.
                        IsHostNameDiscoverable = false;
                        HostNamePage = HostNamePages.FailedToSetDynamic;
                        return;
                    }
                }

                HostNamePage = HostNamePages.Ready;
            }
            catch (OperationCanceledException)
            {
                Trace.Warning($"Discovery and set Dynamic task cancelled. [Printer: {Device.Printer}]");
                // Cancellation at any stage, including during discovery, lands on the
                // FailedToSetDynamic page.
                HostNamePage = HostNamePages.FailedToSetDynamic;
                return;
            }
        }

        private async void TryConfigurePrinter()
        {
            try
            {
                // When a task is already running, no second task is started; the existing one is
                // awaited instead, so the finally block still refreshes both commands when it
                // ends.
                if (ConfigurePrinterTask?.IsCompleted ?? true)
                {
                    // A fresh source for each run makes Cancel act on the current task only.
                    CancelSource = new CancellationTokenSource();
                    ConfigurePrinterTask = ConfigurePrinterAsync(CancelSource.Token);
                    // The new task is not completed, so this disables the retry command while it
                    // runs.
                    TryDiscoverHostNameCommand.RaiseCanExecuteChanged();
                }

                await ConfigurePrinterTask;
            }
            catch (OperationCanceledException) { }
            finally
            {
                InstallHostNamePrinterCommand.RaiseCanExecuteChanged();
                TryDiscoverHostNameCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
