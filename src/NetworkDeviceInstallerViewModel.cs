/*
 * Drives the network install wizard for one discovered device. SelectDevice stores the device and
 * shows the mode page. Confirming builds an installer view model for the chosen mode and assigns
 * it to Installer, whose setter moves the InstallerRequest subscription to the new object.
 * Requests come back through InstallerReady, which either finishes the install or restarts
 * confirmation in static-IP mode. FinishInstallAsync installs the queue, refreshes the device,
 * adjusts queue settings and sets Page to the success or failure page.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Installer;
using Torlafen.Installer.Win32Objects;
using Torlafen.Print;
using Torlafen.Print.Modules;
using Torlafen.SystemPrinter;

namespace Torlafen.Installer.Application.ViewModel
{
    public class NetworkDeviceInstallerViewModel : ViewModelBase
    {
        private InstallDetailsViewModel _installer;
        private NetworkInstallModes _installMode;
        private NetworkInstallerPages _page;


        public NetworkDeviceInstallerViewModel(IDriverInfo driverInfo,
            INavigatePages navigator,
            ITrace trace)
        {
            DriverInfo = driverInfo;
            Trace = trace;
            // NextPage is read from the navigator only once, here, so later changes on the
            // navigator are not reflected in it.
            NextPage = navigator.PeekNextPage;

            NetworkInstallMode = NetworkInstallModes.HostName;
            // Cancels the active installer before raising ReturnToDevices, so any work it started
            // is told to stop before the view goes back.
            ReturnToDeviceSelectionCommand = new RelayCommand(_ =>
            {
                Installer?.Cancel();
                ReturnToDevices?.Invoke(this, new EventArgs());
            });
            ContinueCommand = new RelayCommand(_ => navigator.NextPage(false));
            // Confirming is enabled only after SelectDevice has supplied a device.
            ConfirmInstallModeCommand = new RelayCommand(_ => ConfirmInstall(), _ => Device != null);
        }


        public event EventHandler ReturnToDevices;


        private IDriverInfo DriverInfo { get; }
        private ITrace Trace { get; }


        public ICommand ConfirmInstallModeCommand { get; }
        public ICommand ContinueCommand { get; }
        public ICommand ReturnToDeviceSelectionCommand { get; }


        public InstallDetailsViewModel Installer
        {
            get => _installer;
            set
            {
                // Only a different object swaps the handler. Unsubscribing the old installer stops
                // a replaced installer from triggering installs here. PropertyChanged is raised
                // even when the same reference is assigned again.
                if (!ReferenceEquals(_installer, value))
                {
                    if (_installer != null)
                    {
                        _installer.InstallerRequest -= InstallerReady;
                    }
                    _installer = value;
                    if (value != null)
                    {
                        value.InstallerRequest += InstallerReady;
                    }
                }
                OnPropertyChanged();
            }
        }
        public NetworkInstallModes NetworkInstallMode
        {
            get => _installMode;
            set
            {
                _installMode = value;
                OnPropertyChanged();
            }
        }
        public InstallerPage? NextPage { get; }
        public NetworkInstallerPages Page
        {
            get => _page;
            set
            {
                _page = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Both values are computed from Device, so they are null before a device is chosen;
        /// SelectDevice raises their change notifications explicitly.
        /// </summary>
        public MacAddress MacAddress => Device?.MacAddress;
        public string SerialNumber => Device?.SerialNumber;
        private DiscoveredNetworkDeviceViewModel Device { get; set; }


        public void SelectDevice(DiscoveredNetworkDeviceViewModel device)
        {
            // Clearing Installer detaches the previous installer's handler without calling Cancel
            // on it.
            Installer = null;
            Device = device;
            OnPropertyChanged(nameof(MacAddress));
            OnPropertyChanged(nameof(SerialNumber));

            Page = NetworkInstallerPages.SelectMode;
        }


        private void ConfirmInstall()
        {
            if (Device == null)
            {
                throw new Exception("No device chosen. Cannot create an installer.");
            }

            // Each mode gets its own installer type. Any other mode value throws
            // NotImplementedException before the current installer is touched.
            InstallDetailsViewModel installer = NetworkInstallMode switch
            {
                NetworkInstallModes.DynamicIP => new DynamicIpInstallerViewModel(Device, DriverInfo, Trace),
                NetworkInstallModes.HostName => new HostNameInstallerViewModel(Device, DriverInfo, Trace),
                NetworkInstallModes.StaticIP => new SetupStaticIpViewModel(Device, DriverInfo, Trace),
                _ => throw new NotImplementedException(),
            };
            // The old installer is cancelled and then replaced, so the setter also unhooks its
            // handler.
            Installer?.Cancel();
            Installer = installer;
            Page = NetworkInstallerPages.SettingUpPrinter;
        }


        private async Task FinishInstallAsync()
        {
            try
            {
                Page = NetworkInstallerPages.Installing;

                Installer.InstallPrinter();

                // After a one-second pause the device's printer state is refreshed, and that
                // result decides the outcome: a missing PrintQueue leads to the failure page.
                await Task.Delay(1000);

                await Device.RefreshPrinterAsync();

                if (Device.Printer.PrintQueue != null)
                {
                    try
                    {
                        QueueSettings queueSettings = new QueueSettings(Device.Printer.PrintQueue.Instance);
                        var existingAttributes = queueSettings.GetAttributes();
                        // Advanced printing features are switched off only when they are currently
                        // on. A failure here is logged as a warning, and the install still counts
                        // as successful.
                        if (existingAttributes.AdvancedPrintingFeaturesEnabled)
                        {
                            PrinterAdvancedAttribute newAttributes = existingAttributes.WithAdvancedPrintingFeatures(false);
                            Trace.Info("Advanced printing features were enabled. Disabling now." +
                                $" [CurrentValue: {existingAttributes.ToRegistryValue():X}]" +
                                $" [Target: {newAttributes.ToRegistryValue():X}]" +
                                $" [PrintQueue: {Device.Printer.PrintQueue}]");
                            queueSettings.SetAttributes(newAttributes);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.Warning(ExceptionMessage.Handled(ex, "Failed to disable advanced printing features."));
                    }

                    Trace.Info("Printer installed complete.");
                    Page = NetworkInstallerPages.InstalledSuccessfully;
                }
                else
                {
                    Trace.Error("No Print Queue was associated with the installing printer.");
                    Page = NetworkInstallerPages.InstallFailed;
                }
            }
            catch (Exception ex)
            {
                // Any exception from installing or refreshing leads to the failure page instead of
                // escaping the async chain.
                Trace.Error(ExceptionMessage.Handled(ex, "Exception encountered while installing printer."));
                Page = NetworkInstallerPages.InstallFailed;
            }
        }


        /// <summary>
        /// This is async void because it is an event handler; FinishInstallAsync catches its own
        /// exceptions. Request values other than the two handled here are ignored.
        /// </summary>
        private async void InstallerReady(object sender, InstallerRequestOptions e)
        {
            switch (e)
            {
                case InstallerRequestOptions.StartInstall:
                {
                    // An installer with validation errors stops the request here, with no page
                    // change.
                    if (Installer.HasErrors)
                    {
                        Trace.Warning("Installer had errors. Cancelling install finish.");
                        return;
                    }

                    await FinishInstallAsync();
                    break;
                }

                case InstallerRequestOptions.SwitchToStatic:
                {
                    // The mode is set first so that ConfirmInstall builds a
                    // SetupStaticIpViewModel, which cancels and replaces the installer that sent
                    // this request.
                    NetworkInstallMode = NetworkInstallModes.StaticIP;
                    ConfirmInstall();
                    break;
                }
            }
        }
    }
}
