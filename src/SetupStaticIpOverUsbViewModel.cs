/*
 * Takes a printer reached over USB, gives it a static IP address, and then installs it through the
 * resulting TCP connection. FromPrinterAsync builds the instance, reads the network configuration,
 * serial and description over USB with RefreshUsbValues, prefills a StaticIpInput and opens the
 * CurrentDynamic page. SetPrinterStaticIpCommand then runs SetUsbStaticIp, which configures the
 * printer, keeps the returned network printer, rereads its values over TCP and proposes a name.
 * InstallPrinterCommand depends on that network printer being set; before a successful
 * SetUsbStaticIp the install throws, is caught, and ends on InstallFailed. Page carries the
 * current step for the view, and ErrorProvider holds the validation errors for Description and
 * PrinterName.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Common.UI.WPF.Command.Generic;
using Torlafen.Print;
using Torlafen.Print.Connection;
using Torlafen.Print.Modules;

namespace Torlafen.Installer.Application.ViewModel
{
  /// <summary>
  /// View model representing a device that is being installed over USB. Once the device is configured with an online
  /// TCP connection, the install process continues by allowing the user to type in a friendly device name
  /// and then ultimately installs the device for prints.
  /// </summary>
  public class SetupStaticIpOverUsbViewModel : ViewModelBase, IStaticIpInstaller, INotifyDataErrorInfo
  {
    private string _description;
    private IPAddress _gatewayIp;
    private IPAddress _ipAddress;
    private MacAddress _macAddress;
    private StaticIpViaUSBPages _page;
    private string _printerName;
    private SetStaticIpStates _setStaticState;
    private IPAddress _subnetMask;

    /// <summary>
    /// errors of distinct names
    /// </summary>
    public DictionaryDataErrorProvider<InputErrors> ErrorProvider { get; } =
      new DictionaryDataErrorProvider<InputErrors>();

    // ReSharper disable once TooManyDependencies
    private SetupStaticIpOverUsbViewModel(IHaveNetworkConnection printer,
                                     IPrinterCollection collection,
                                     StaticIpInput staticIpSettings,
                                     INavigatePages navigator,
                                     ITrace trace)
    {
      UsbPrinter = printer;
      Collection = collection;
      StaticIpSettings = staticIpSettings;
      Trace = trace;
      DeviceInstaller = new NetworkDeviceInstaller(Trace);
      // NextPage is read once here, so later navigation does not change the value this view model
      // exposes.
      NextPage = navigator.PeekNextPage;

      // The can-execute check reads StaticIpSettings.HasErrors, so the command is disabled while
      // the static IP input is invalid.
      SetPrinterStaticIpCommand = new AsyncCommand<object,bool>(
        async _ => await SetUsbStaticIp(),
        _ => !StaticIpSettings.HasErrors);

      // The command always reports true; whether the install worked is shown only through Page.
      InstallPrinterCommand = new AsyncCommand<object,bool>(
        async _ =>
        {
          await InstallPrinter();
          return true;
        });

      ReturnToDevicesCommand = new RelayCommand(
        _ =>
          {
            // Cancel is null until SetUsbStaticIp has run once, which is why the null-conditional
            // call is used; when set, it cancels the token passed to ConfigureForStaticIpAction.
            Cancel?.Cancel();
            ReturnToDevices?.Invoke(this, new EventArgs());
          });

      ContinueCommand = new RelayCommand(
        _ =>
          {
            navigator.NextPage(false);
          });
    }

    // ReSharper disable once UnusedMember.Global
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
    {
      // The event is forwarded to ErrorProvider, so binding clients receive its error
      // notifications directly.
      add { ErrorProvider.ErrorsChanged += value; }
      remove { ErrorProvider.ErrorsChanged -= value; }
    }

    /// <summary>
    /// event raised if the device is no longer offline
    /// </summary>
    public event EventHandler ReturnToDevices;

    /// <summary>
    /// the settings for a static ip
    /// </summary>
    public StaticIpInput StaticIpSettings { get; }

    /// <summary>
    /// copy of original usb printer
    /// </summary>
    public IHaveNetworkConnection UsbPrinter { get; }

    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    private IPrinterCollection Collection { get; }

    private NetworkDeviceInstaller DeviceInstaller { get; }

    /// <summary>
    /// Stays null until SetUsbStaticIp succeeds and stores the printer returned by the static IP
    /// configuration.
    /// </summary>
    private IHaveNetworkConnection NetworkPrinter { get; set; }

    private ITrace Trace { get; }

    public ICommand ContinueCommand { get; }
    public ICommand InstallPrinterCommand { get; }
    public ICommand ReturnToDevicesCommand { get; }
    public ICommand SetPrinterStaticIpCommand { get; }

    /// <summary>
    /// USB printer Description (from the printer's description page)
    /// </summary>
    public string Description
    {
      get => _description;
      set
      {
        _description = value;
        // Old errors are cleared before revalidating, so a corrected value drops them; both errors
        // can apply at once, and a null value throws on Length.
        ErrorProvider.ClearErrors(nameof(Description));
        // For example, a 70-character ASCII text gets TooLong only, while a 10-character text with
        // an accented letter gets InvalidCharacter only.
        if (_description.Length > 64)
          ErrorProvider.AddError(nameof(Description), InputErrors.TooLong);
        if (HasNonASCIIChars(_description))
          ErrorProvider.AddError(nameof(Description), InputErrors.InvalidCharacter);
        OnPropertyChanged(nameof(Description));
      }
    }

    /// <summary>
    /// mac address of the device
    /// </summary>
    public MacAddress MacAddress
    {
      get => _macAddress;
      set
      {
        _macAddress = value;
        OnPropertyChanged(nameof(MacAddress));
      }
    }

    /// <summary>
    /// the new ip provided by DHCP
    /// </summary>
    public IPAddress IpAddress
    {
      get => _ipAddress;
      private set
      {
        _ipAddress = value;
        OnPropertyChanged(nameof(IpAddress));
      }
    }

    public IPAddress GatewayIP
    {
      get => _gatewayIp;
      set
      {
        _gatewayIp = value;
        OnPropertyChanged(nameof(GatewayIP));
      }
    }

    public InstallerPage? NextPage { get; }

    /// <summary>
    /// Page of installer to view at this step.
    /// </summary>
    public StaticIpViaUSBPages Page
    {
      get => _page;
      set
      {
        _page = value;
        OnPropertyChanged(nameof(Page));
      }
    }

    /// <summary>
    /// friendly name for device
    /// </summary>
    public string PrinterName
    {
      get => _printerName;
      set
      {
        _printerName = value;
        ErrorProvider.ClearErrors(nameof(PrinterName));
        // For example, "Office,2" gets InvalidCharacter, and a 300-character name containing a
        // backslash gets both errors.
        if (_printerName.Length > 255)
          ErrorProvider.AddError(nameof(PrinterName), InputErrors.TooLong);
        if (_printerName
          .Any(c => c == '\\' || c == ','))
        {
          ErrorProvider.AddError(nameof(PrinterName), InputErrors.InvalidCharacter);
        }

        OnPropertyChanged(nameof(PrinterName));
      }
    }

    /// <summary>
    /// Recent PrinterDescription; used if hte description field is not changed.
    /// </summary>
    public PrinterDescription RecentDescription { get; set; }

    /// <summary>
    /// Recent serial; used for saving description
    /// </summary>
    public string RecentSerial { get; set; }

    /// <summary>
    /// Last known status of SetStaticIP state machine.
    /// </summary>
    public SetStaticIpStates SetStaticState
    {
      get => _setStaticState;
      set
      {
        _setStaticState = value;
        OnPropertyChanged(nameof(SetStaticState));
      }
    }

    /// <summary>
    /// Subnetmask
    /// </summary>
    public IPAddress SubnetMask
    {
      get => _subnetMask;
      set
      {
        _subnetMask = value;
        OnPropertyChanged(nameof(SubnetMask));
      }
    }

    /// <summary>
    /// indicates if there are any errors
    /// </summary>
    public bool HasErrors => ErrorProvider.HasErrors;

    /// <summary>
    /// A new source is created for each SetUsbStaticIp attempt.
    /// </summary>
    private CancellationTokenSource Cancel { get; set; }

    /// <summary>
    /// Recent Network configuration
    /// </summary>
    private NetworkConfiguration RecentNetworkConfig { get; set; }

    /// <summary>
    /// gets the errors of a property.
    /// </summary>
    /// <param name="propertyName">name of property</param>
    /// <returns></returns>
    public System.Collections.IEnumerable GetErrors(string propertyName)
    {
      return ErrorProvider.GetErrors(propertyName);
    }

    internal static async Task<SetupStaticIpOverUsbViewModel> FromPrinterAsync(
      ITorlafenPrinter printer,
      IPrinterCollection collection,
      INavigatePages navigator,
      ITrace trace)
    {
      if (!(printer is IHaveNetworkConnection networkPrinter))
        throw new InvalidOperationException("Cannot create a Static IP printer over USB if the printer does not " +
                                            "support networking...");

      if (!printer.Connection.IsOnline)
        throw new PrinterException("Printer was offline");

      // The same StaticIpInput instance is passed to the constructor and then filled below, so the
      // view model sees these prefilled values.
      var input = new StaticIpInput();

      var installer = new SetupStaticIpOverUsbViewModel(networkPrinter, collection, input, navigator, trace);

      // This must run before the reads below, because it sets RecentNetworkConfig and
      // RecentDescription. If it returns false, both may still be null, so the setup fails here.
      if (!await installer.RefreshUsbValues())
        throw new PrinterException("Printer values could not be read over USB");

      // The MAC address comes from the printer's NetworkSettings property, not from the
      // configuration that was just read.
      installer.MacAddress = networkPrinter.NetworkSettings.MacAddressValue;
      // A null or broadcast address becomes an empty string. The mask and gateway below fall back
      // to the values from NetworkUtils instead.
      input.IpAddressSetting = CoerceBadIp(installer.RecentNetworkConfig.IpAddress)?.ToString() ?? "";
      input.SubnetMaskSetting =
        (CoerceBadIp(installer.RecentNetworkConfig.StaticSubnetMask) ?? NetworkUtils.GetSubnetMask()).ToString();
      input.GatewayIpSetting =
        (CoerceBadIp(installer.RecentNetworkConfig.StaticGatewayIP) ?? NetworkUtils.GetDefaultGateway()).ToString();
      // Going through the Description setter validates the printer's own text, so an over-long or
      // non-ASCII description shows errors at once.
      installer.Description = installer.RecentDescription.Text;

      installer.Page = StaticIpViaUSBPages.CurrentDynamic;

      return installer;
    }

    private static IPAddress CoerceBadIp(IPAddress ip)
    {
      if (ip == null)
        return null;

      if (ip.Equals(IPAddress.Broadcast))
        return null;

      return ip;
    }

    private async Task InstallPrinter()
    {
      // This checks only ErrorProvider, which covers Description and PrinterName; the static IP
      // input is validated separately.
      if (HasErrors)
      {
        Trace.Warning("Installer had errors. Cancelling install finish.");
        return;
      }

      try
      {
        Page = StaticIpViaUSBPages.Installing;

        // create network connection
        var ip = (NetworkPrinter.Connection as TcpPrinterAPI)?.ConnectionInfo.IpAddress;
        // The address is null when the network printer's connection is not a TcpPrinterAPI.
        if (ip == null)
        {
          Trace.Error("IP address should not be null.");
          Page = StaticIpViaUSBPages.InstallFailed;
          return;
        }

        // The same address string is passed as both of the last two arguments.
        DeviceInstaller.InstallPrinter(NetworkPrinter.Driver, PrinterName, ip.ToString(), ip.ToString());

        // The new and previously read texts are both passed; on true, RecentDescription is updated
        // so a later install compares against the saved text.
        if (await NetworkPrinterSettings.SetDescriptionAsync(
            NetworkPrinter, Description, RecentDescription.Text, Trace))
        {
          RecentDescription = new PrinterDescription(Description);
        }

        // Success is judged after the collection refresh, by whether the network printer now has a
        // print queue.
        await Collection.RefreshTcpPrinter(ip);
        Page = NetworkPrinter.PrintQueue != null
          ? StaticIpViaUSBPages.InstalledSuccessfully
          : StaticIpViaUSBPages.InstallFailed;
      }
      catch (Exception exc)
      {
        Trace.Error(ExceptionMessage.Handled(exc, "Exception encountered while installing printer."));
        Page = StaticIpViaUSBPages.InstallFailed;
      }
    }

    // ReSharper disable once SuspiciousTypeConversion.Global
    private async Task<bool> RefreshNetworkValues()
    {
      // Returns false without touching the stored values, so they keep what the USB read produced.
      if (NetworkPrinter == null || !NetworkPrinter.Connection.IsOnline)
        return false;

      try
      {
        Trace.Info("Refreshing printer values from TCP connection.");
        // On success these overwrite the values read over USB. Exceptions are swallowed and the
        // caller ignores the result, so a failed read leaves the USB values in place.
        RecentNetworkConfig = await NetworkPrinter.NetworkSettings.GetNetworkConfiguration(true);
        RecentSerial = await NetworkPrinter.DeviceInfo.GetDeviceSerialNumber(true);
        RecentDescription = await NetworkPrinter.DeviceInfo.GetDescriptionAsync(true);
        return true;
      }
      catch
      {
        return false;
      }
    }

    private async Task<bool> RefreshUsbValues()
    {
      if (!UsbPrinter.Connection.IsOnline)
        return false;

      try
      {
        Trace.Info("Refreshing printer values from USB connection.");
        RecentNetworkConfig = await UsbPrinter.NetworkSettings.GetNetworkConfiguration(true);
        // These three properties are set only here, from the configuration read over USB.
        IpAddress = RecentNetworkConfig.IpAddress;
        SubnetMask = RecentNetworkConfig.StaticSubnetMask;
        GatewayIP = RecentNetworkConfig.StaticGatewayIP;

        RecentSerial = await UsbPrinter.DeviceInfo.GetDeviceSerialNumber(true);
        RecentDescription = await UsbPrinter.DeviceInfo.GetDescriptionAsync(true);
        return true;
      }
      catch
      {
        return false;
      }
    }

    private async Task<bool> SetUsbStaticIp()
    {
      // The command already disables itself on these errors; this repeats the check for any other
      // caller.
      if (StaticIpSettings.HasErrors)
      {
        Trace.Warning("Cannot set printer to Static IP using current settings.");
        return false;
      }

      Page = StaticIpViaUSBPages.SettingStaticIp;

      var ip = StaticIpSettings.IpAddress;
      var mask = StaticIpSettings.SubnetMask;
      var gateway = StaticIpSettings.GatewayIp;
      // Progress<T> captures the synchronization context it is created on, so SetStaticState
      // changes are raised there as the configuration moves through its states.
      var progress = new Progress<SetStaticIpStates>();
      progress.ProgressChanged += (s, a) => SetStaticState = a;

      Cancel = new CancellationTokenSource();
      // The as-cast passes null when Collection is some other IPrinterCollection implementation.
      var resultAction =
        await ConfigureForStaticIpAction.Configure(UsbPrinter, Collection as PrinterCollection, ip, mask, gateway,
          Trace, progress, Cancel.Token);

      if (resultAction.Success)
      {
        NetworkPrinter = resultAction.ResultPrinter;
        await RefreshNetworkValues();

        // The host name comes from the connection's cached info page and is null when the
        // connection is not a TcpPrinterAPI.
        var networkName = (NetworkPrinter.Connection as TcpPrinterAPI)?.CachedInfoPage.Object.HostName;
        // For example, driver name "X" and host "lab-01" give "X (lab-01)"; the setter validates
        // the result like user input.
        PrinterName = $"{NetworkPrinter.Driver.DriverName} ({networkName})";
        Page = StaticIpViaUSBPages.ReadyToInstall;
        return true;
      }

      // A failed configuration leaves NetworkPrinter unchanged, so installing is not possible from
      // here.
      Page = StaticIpViaUSBPages.StaticSetFailed;
      return false;
    }

    private static bool HasNonASCIIChars(string str)
    {
      // UTF-8 uses one byte per ASCII character and more for any other, so the counts match only
      // for all-ASCII text; "café" has 4 characters but 5 bytes.
      return System.Text.Encoding.UTF8.GetByteCount(str) != str.Length;
    }
  }
}
