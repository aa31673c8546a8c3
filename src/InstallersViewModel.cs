/*
 * Runs the USB printer install page. A printer collection is built from the single registration
 * passed in and rescanned for USB printers once a second by a polling timer. Its add and remove
 * events keep a bound list of per-printer view models in step. After every rescan, add or removal,
 * the list is reduced to one of three statuses. The status decides whether the user may finish: at
 * once when a printer is online, or only after acknowledging that the printers found are offline.
 * The caller starts polling through StartPolling, and both navigation commands stop it before
 * leaving the page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Common.UI.WPF.MVVM;
using Torlafen.Print;
using Torlafen.Print.Modules;
using Torlafen.SystemPrinter;

namespace Torlafen.Installer.Application.ViewModel
{
    public class InstallUsbDevicesViewModel : ViewModelBase
    {
        #region Backing Fields
        private UsbPrinterInstallsStatus _installStatus;
        #endregion

        public InstallUsbDevicesViewModel(IPrinterInstallationInfo info, INavigatePages navigator, ITrace trace)
        {
            Navigator = navigator;
            Trace = trace;
            // Read once from the navigator at construction; the property is get-only, so it keeps
            // this value for the life of the view model.
            NextPage = Navigator.PeekNextPage;

            Model = info.Model;
            Printers = PrinterCollection.Builder.FromRegistrations(new IRegistration<ITorlafenPrinter>[] { info.Registration })
                .WithTracing(Trace.TraceSource)
                .Build();
            Printers.PrinterAdded += Printers_PrinterAdded;
            Printers.PrinterRemoved += Printers_PrinterRemoved;
            // This is the status before the first rescan, and AllOffline is the state in which the
            // acknowledge command can run.
            InstallStatus = UsbPrinterInstallsStatus.AllOffline;

            // The callback is RefreshPrinters with a 1000 ms interval; the timer is created
            // stopped here and only StartPolling starts it.
            RefreshPolling = new PollingTimer("Install USB Refresh", RefreshPrinters, 1000);

            SelectDifferentTypeCommand = new RelayCommand(obj =>
            {
                // Polling is stopped before navigating so the timer does not keep rescanning after
                // the page is left.
                StopPolling();
                Navigator.PreviousPage(false);
            },
            (obj) => info.HasEthernet);

            AcknowledgeOfflineCommand = new RelayCommand(obj => AcknowledgeOffline(),
                (obj) => !OfflinePrintersAcknowledged && InstallStatus == UsbPrinterInstallsStatus.AllOffline);

            FinishUsbInstallCommand = new RelayCommand(obj => FinishUsbInstall(),
                (obj) => CanFinishInstallation);
        }

        public NetworkConfiguration NetworkConfig { get; set; }
        public ICommand AcknowledgeOfflineCommand { get; }
        public ICommand FinishUsbInstallCommand { get; }
        public ObservableCollection<UsbPrinterViewModel> InstalledPrinters { get; } = new ObservableCollection<UsbPrinterViewModel>();
        public ICommand SelectDifferentTypeCommand { get; }

        public UsbPrinterInstallsStatus InstallStatus
        {
            get => _installStatus;
            set
            {
                // Both command availabilities depend on this status, so they are re-evaluated only
                // when the value actually changes.
                if (_installStatus != value)
                {
                    _installStatus = value;
                    OnPropertyChanged(nameof(InstallStatus));
                    AcknowledgeOfflineCommand.RaiseCanExecuteChanged();
                    FinishUsbInstallCommand.RaiseCanExecuteChanged();
                }
            }
        }
        public PrinterModel Model { get; }
        public InstallerPage? NextPage { get; }
        private IInteractionService Interaction { get; } = new Win32InteractionService();
        /// <summary>
        /// Example: AnyOnline allows finishing at once, AllOffline allows it only after
        /// AcknowledgeOffline has set the flag, and NoneFound never does.
        /// </summary>
        private bool CanFinishInstallation => InstallStatus == UsbPrinterInstallsStatus.AnyOnline ||
                                            (InstallStatus == UsbPrinterInstallsStatus.AllOffline && OfflinePrintersAcknowledged);

        private INavigatePages Navigator { get; }
        private bool OfflinePrintersAcknowledged { get; set; }
        private IPrinterCollection Printers { get; }
        private PollingTimer RefreshPolling { get; }
        private ITrace Trace { get; }

        internal void StartPolling()
        {
            // Rescans immediately so the list is filled without waiting for the timer's first
            // one-second tick.
            RefreshPrinters();
            RefreshPolling.Start();
        }

        internal void StopPolling()
        {
            RefreshPolling.Stop();
        }

        private void AcknowledgeOffline()
        {
            OfflinePrintersAcknowledged = true;
            // The acknowledgement is not part of InstallStatus, so the status setter will not
            // re-evaluate the finish command here; it has to be raised by hand.
            FinishUsbInstallCommand.RaiseCanExecuteChanged();
        }

        private void FinishUsbInstall()
        {
            StopPolling();
            Navigator.NextPage(false);
        }

        /// <summary>
        /// Online wins: one online printer among several offline ones gives AnyOnline, a non-empty
        /// list with none online gives AllOffline, and an empty list gives NoneFound.
        /// </summary>
        private UsbPrinterInstallsStatus GetStatus()
        {
            if (InstalledPrinters.Any(p => p.IsOnline))
            {
                return UsbPrinterInstallsStatus.AnyOnline;
            }
            else
            {
                if (InstalledPrinters.Any())
                {
                    return UsbPrinterInstallsStatus.AllOffline;
                }
                else
                {
                    return UsbPrinterInstallsStatus.NoneFound;
                }
            }
        }

        private void Printers_PrinterAdded(object sender, ITorlafenPrinter printer)
        {
            // The bound list is changed through Interaction.Dispatch, while the queue attribute
            // work below runs directly in the event handler.
            Interaction.Dispatch(() => InstalledPrinters.Add(new UsbPrinterViewModel(printer)));
            if (printer.PrintQueue != null)
            {
                try
                {
                    var queueSettings = new QueueSettings(printer.PrintQueue.Instance);
                    var currentAttributes = queueSettings.GetAttributes();
                    // Only when advanced printing features are on are the same attributes written
                    // back with that one feature cleared; the trace logs both values in hex.
                    if (currentAttributes.AdvancedPrintingFeaturesEnabled)
                    {
                        var targetAttributes = currentAttributes.WithAdvancedPrintingFeatures(false);
                        Trace.Info("Advanced printing features were enabled. Disabling now." +
                            $" [CurrentValue: {currentAttributes.ToRegistryValue():X}]" +
                            $" [Target: {targetAttributes.ToRegistryValue():X}]" +
                            $" [PrintQueue: {printer.PrintQueue}]");
                        queueSettings.SetAttributes(targetAttributes);
                    }
                }
                catch (Exception ex)
                {
                    // A failure reading or writing the queue attributes is logged as a warning and
                    // swallowed, so the status below is still recomputed.
                    Trace.Warning(ExceptionMessage.Handled(ex, "Failed to disable advanced printing features."));
                }
            }

            InstallStatus = GetStatus();
        }

        private void Printers_PrinterRemoved(object sender, ITorlafenPrinter e)
        {
            Interaction.Dispatch(() =>
            {
                // Matches by reference, since == on an interface type compares references.
                var match = InstalledPrinters.FirstOrDefault(u => u.Printer == e);
                InstalledPrinters.Remove(match);
            });
            InstallStatus = GetStatus();
        }

        /// <summary>
        /// Used as the timer callback and for the first rescan: the status is recomputed from the
        /// list only after the rescan's task completes.
        /// </summary>
        private async Task RefreshPrinters()
        {
            await Printers.RefreshUsbPrintersAsync();
            InstallStatus = GetStatus();
        }
    }

    /// <summary>
    /// Wraps one printer for the list. IsOnline and QueueName are read from the printer on every
    /// get, and the connection's status event only raises a change notification for IsOnline.
    /// </summary>
    public class UsbPrinterViewModel : ViewModelBase
    {
        public UsbPrinterViewModel(ITorlafenPrinter printer)
        {
            Printer = printer;
            Printer.Connection.OnlineStatusChanged += Connection_OnlineStatusChanged;
        }

        public bool IsOnline => Printer.Connection.IsOnline;
        public string QueueName => Printer.PrintQueue.Instance.QueueName;
        internal ITorlafenPrinter Printer { get; }

        private void Connection_OnlineStatusChanged(object sender, bool e)
        {
            OnPropertyChanged(nameof(IsOnline));
        }
    }
}
