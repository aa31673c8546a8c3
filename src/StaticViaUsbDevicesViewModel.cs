using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Common.UI.WPF.Command.Generic;
using Torlafen.Common.UI.WPF.MVVM;
using Torlafen.Print;
using Torlafen.Print.Connection;

namespace Torlafen.Installer.Application.ViewModel
{
  /// <summary>
  /// view model representing USB devices detected by the installer
  /// </summary>
  public class StaticViaUsbDevicesViewModel : ViewModelBase
  {
    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    private IInteractionService Interaction { get; } = new Win32InteractionService();

    /// <summary>
    /// printers that are currently installed
    /// </summary>
    public ObservableCollection<DisplayPrinterStaticViaUsbViewModel> InstalledPrinters { get; } =
      new ObservableCollection<DisplayPrinterStaticViaUsbViewModel>();

    /// <summary>
    /// Used to keep track and unwire the event listeners added to the printer.
    /// </summary>
    private List<ITorlafenPrinter> MaintainedList { get; } = new List<ITorlafenPrinter>();

    public StaticViaUsbDevicesViewModel(IPrinterCollection collection, INavigatePages navigator, ITrace trace)
    {
      Printers = collection;
      Navigator = navigator;
      Trace = trace;

      // These handlers are never detached here, so this view model lives as long as the collection
      // raises events.
      Printers.PrinterAdded += Printers_PrinterAdded;
      Printers.PrinterRemoved += Printers_PrinterRemoved;

      // Polls once a second. It is stopped while a printer is being set up and started again when
      // that setup returns to the device list.
      RefreshPolling =
        new PollingTimer("Static Over USB Enum", RefreshPrinters, (int) TimeSpan.FromSeconds(1).TotalMilliseconds);

      NetworkDiscoveryEnumCommand = new RelayCommand(
        obj =>
        {
          ReturnToDevices?.Invoke(this, new EventArgs());
        });

      InstallDeviceCommand =
        new RelayCommand<DisplayPrinterStaticViaUsbViewModel>(StartInstallDevice);

      ContinueCommand = new RelayCommand(
        obj =>
        {
          navigator.NextPage(false);
        });
    }

    /// <summary>
    /// event raised if the view model wasn't going to show any networked printers to begin with. The view should
    /// automatically return to the previous page.
    /// </summary>
    public event EventHandler ReturnToDevices;

    private INavigatePages Navigator { get; }

    private IPrinterCollection Printers { get; }

    private PollingTimer RefreshPolling { get; }

    private ITrace Trace { get; }

    public ICommand ContinueCommand { get; }
    public ICommand InstallDeviceCommand { get; }
    public ICommand NetworkDiscoveryEnumCommand { get; }

    /// <summary>
    /// Next page after this setup.
    /// </summary>
    public InstallerPage? NextPage { get; }

    private SetupStaticIpOverUsbViewModel _installPrinter;

    /// <summary>
    /// the selected item in the install printer combo box
    /// </summary>
    public SetupStaticIpOverUsbViewModel InstallingPrinter
    {
      get => _installPrinter;
      set
      {
        // The handler is moved from the old installer to the new one, so only the current
        // installer can send the view back. Setting null detaches the old one.
        if (_installPrinter != null)
          _installPrinter.ReturnToDevices -= ReturnToUsbDevices;

        _installPrinter = value;

        if (_installPrinter != null)
          _installPrinter.ReturnToDevices += ReturnToUsbDevices;

        OnPropertyChanged(nameof(InstallingPrinter));
      }
    }

    /// <summary>
    /// status of installed USB printers
    /// </summary>
    public UsbPrinterInstallsStatus InstallStatus
    {
      get
      {
        // The printer list is online first. AllOffline means some printers exist but none of the
        // listed ones are online.
        if (InstalledPrinters.Any(p => p.IsOnline()))
          return UsbPrinterInstallsStatus.AnyOnline;

        return Printers.GetCollection().Any()
          ? UsbPrinterInstallsStatus.AllOffline
          : UsbPrinterInstallsStatus.NoneFound;
      }
    }

    internal void Start()
    {
      RefreshPolling.Start();
    }

    internal void Stop()
    {
      RefreshPolling.Stop();
    }

    #region Printer Modal

    private async System.Threading.Tasks.Task AddOnlinePrinter(ITorlafenPrinter printer)
    {
      DisplayPrinterStaticViaUsbViewModel display = await DisplayPrinterStaticViaUsbViewModel.FromPrinterAsync(printer, Trace);
      
      // The collection is bound to the UI, so it is changed through the dispatcher. InstallStatus
      // may be raised before the add has actually happened. Two events that both awaited the read
      // add the printer once.
      Interaction.Dispatch(() =>
      {
        if (!InstalledPrinters.Any(p => p.Printer == printer))
          InstalledPrinters.Add(display);
      });

      OnPropertyChanged(nameof(InstallStatus));
    }

    private async void Printer_StatusChanged(ITorlafenPrinter printer, bool isOnline)
    {
      try
      {
        // A printer removed from the collection is no longer maintained; its events are ignored.
        if (!MaintainedList.Contains(printer))
          return;

        // Membership in InstalledPrinters decides the action. An online printer not yet listed is
        // added, and a listed printer that went offline is removed. A status change that arrives
        // twice does nothing the second time.
        var isListed = InstalledPrinters.Any(p => p.Printer == printer);

        if (!isListed && printer.Connection.IsOnline)
          await AddOnlinePrinter(printer);

        if (isListed && !printer.Connection.IsOnline)
          RemoveOfflinePrinter(printer);
      }
      catch (Exception exc)
      {
        Trace.Error(ExceptionMessage.Handled(exc, "Unexpected exception when handling status change"));
      }
    }

    /// <summary>
    /// async void, so every exception has to be caught here, or it would go unobserved or crash the
    /// dispatcher.
    /// </summary>
    private async void Printers_PrinterAdded(object sender, ITorlafenPrinter printer)
    {
      try
      {
        // Only USB-connected printers are tracked. Network printers in the same collection are
        // ignored.
        if (!(printer.Connection is UsbPrinterApi))
          return;

        // The lambda is never unsubscribed. Printer_StatusChanged ignores it once the printer has
        // left MaintainedList.
        printer.Connection.OnlineStatusChanged += (s, a) => Printer_StatusChanged(printer, a);
        MaintainedList.Add(printer);

        if (printer.Connection.IsOnline)
          await AddOnlinePrinter(printer);
      }
      catch (Exception exc)
      {
        Trace.Error(ExceptionMessage.Handled(exc, "Unexpected exception when adding printer."));
      }
    }


    private void Printers_PrinterRemoved(object sender, ITorlafenPrinter printer)
    {
      try
      {
        MaintainedList.Remove(printer);
        RemoveOfflinePrinter(printer);
      }
      catch (Exception exc)
      {
        Trace.Error(ExceptionMessage.Handled(exc, "Unexpected exception when removing printer."));
      }
    }

    private async System.Threading.Tasks.Task RefreshPrinters()
    {
      await Printers.RefreshUsbPrintersAsync();
      OnPropertyChanged(nameof(InstallStatus));
    }

    private void RemoveOfflinePrinter(ITorlafenPrinter printer)
    {
      // This lookup runs off the dispatcher, while the removal runs on it.
      var toRemove = InstalledPrinters.FirstOrDefault(u => u.Printer == printer);

      if (toRemove == null)
        return;

      Interaction.Dispatch(() => { InstalledPrinters.Remove(toRemove); });

      OnPropertyChanged(nameof(InstallStatus));
    }

    private void ReturnToUsbDevices(object sender, EventArgs e)
    {
      RefreshPolling.Start();
      // Polling restarts before InstallingPrinter is cleared, so the device list starts filling
      // again as soon as control returns.
      InstallingPrinter = null;
    }

    private async void StartInstallDevice(DisplayPrinterStaticViaUsbViewModel display)
    {
      // Polling stops before the await, so a USB refresh cannot compete with the setup reading
      // from the printer. If FromPrinterAsync throws, the error is logged and polling starts again.
      RefreshPolling.Stop();
      try
      {
        InstallingPrinter = await SetupStaticIpOverUsbViewModel.FromPrinterAsync(display.Printer, Printers, Navigator, Trace);
      }
      catch (Exception exc)
      {
        Trace.Error(ExceptionMessage.Handled(exc, "Unexpected exception when setting up printer."));
        RefreshPolling.Start();
      }
    }

    #endregion
  }
}
