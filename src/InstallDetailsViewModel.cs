/*
 * Holds the state and validation shared by the host-name and dynamic-IP install pages. Each page
 * gets the device view model, driver info, trace and its own NetworkDeviceInstaller. The
 * user-editable Description and PrinterName are checked in their setters, and errors are stored in
 * ErrorProvider, which the INotifyDataErrorInfo members forward to. Subclasses supply Cancel and
 * InstallPrinter and ask the owning screen to act through InstallerRequest. SetDescriptionCommand
 * writes an edited Description to the printer through the device view model.
 */
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Input;
using System.Collections;
using System.ComponentModel;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Common.UI.WPF.Command.Generic;
using Torlafen.Print.Modules;
using System.Text;

namespace Torlafen.Installer.Application.ViewModel
{
    public abstract class InstallDetailsViewModel : ViewModelBase, INotifyDataErrorInfo
    {
        private string _description;
        private string _printerName;
        private bool _displayPrinterUnavailable;

        internal abstract void Cancel();

        internal abstract void InstallPrinter();

        public DictionaryDataErrorProvider<InputErrors> ErrorProvider { get; } = new DictionaryDataErrorProvider<InputErrors>();

        /// <summary>
        /// Forwards subscriptions straight to the provider, so bindings hear error changes made by
        /// the setters below.
        /// </summary>
        public event System.EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
        {
            add { ErrorProvider.ErrorsChanged += value; }
            remove { ErrorProvider.ErrorsChanged -= value; }
        }

        internal event System.EventHandler<InstallerRequestOptions> InstallerRequest;

        protected InstallDetailsViewModel(DiscoveredNetworkDeviceViewModel device, IDriverInfo driverInfo, ITrace trace)
        {
            Device = device;
            DriverInfo = driverInfo;
            Trace = trace;
            DeviceInstaller = new NetworkDeviceInstaller(Trace);

            Description = device.Description;
            // Set through the validating setter, so a driver or device name with a comma or
            // backslash is flagged at once. For example, driver X and device Y give "X (Y)".
            PrinterName = DriverInfo.DriverName + $" ({device.DeviceName})";

            // Enabled only while the edited text differs from the printer's current description
            // and no write is in flight.
            SetDescriptionCommand = new AsyncCommand<object, bool>(SetDescriptionAsync, _ => Description != Device.Description && !IsSettingDescription);
        }

        public DiscoveredNetworkDeviceViewModel Device { get; set; }
        public ICommand SetDescriptionCommand { get; }

        protected NetworkDeviceInstaller DeviceInstaller { get; }
        protected IDriverInfo DriverInfo { get; }
        protected ITrace Trace { get; }

        public bool DisplayPrinterUnavailable
        {
            get => _displayPrinterUnavailable;
            set
            {
                _displayPrinterUnavailable = value;
                OnPropertyChanged(nameof(DisplayPrinterUnavailable));
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;

                // Errors are cleared first so both checks start from nothing; a value can carry
                // TooLong and InvalidCharacter at once.
                ErrorProvider.ClearErrors(nameof(Description));

                if (_description.Length > 64)
                    ErrorProvider.AddError(nameof(Description), InputErrors.TooLong);

                if (HasNonASCIIChars(_description))
                    ErrorProvider.AddError(nameof(Description), InputErrors.InvalidCharacter);

                OnPropertyChanged(nameof(Description));
            }
        }

        public string PrinterName
        {
            get => _printerName;
            set
            {
                _printerName = value;

                ErrorProvider.ClearErrors(nameof(PrinterName));

                if (_printerName.Length > 255)
                    ErrorProvider.AddError(nameof(PrinterName), InputErrors.TooLong);

                // A backslash or comma anywhere in the name makes it invalid.
                if (_printerName.Any(c => c == '\\' || c == ','))
                    ErrorProvider.AddError(nameof(PrinterName), InputErrors.InvalidCharacter);

                OnPropertyChanged(nameof(PrinterName));
            }
        }

        public bool HasErrors => ErrorProvider.HasErrors;

        public IEnumerable GetErrors(string propertyName)
        {
            return ErrorProvider.GetErrors(propertyName);
        }

        protected void OnInstallerRequest(InstallerRequestOptions options)
        {
            // With no subscriber, the request is dropped.
            InstallerRequest?.Invoke(this, options);
        }

        private static bool HasNonASCIIChars(string str)
        {
            // ASCII characters take one UTF-8 byte each and any other character takes more, so the
            // counts match only for all-ASCII text. For example, Café has 4 characters but 5
            // bytes.
            return Encoding.UTF8.GetByteCount(str) != str.Length;
        }

        private bool IsSettingDescription { get; set; } = false;
        private async Task<bool> SetDescriptionAsync(object obj)
        {
            // Stops a second write from starting while one is in flight, even if the command is
            // invoked without checking CanExecute.
            if (IsSettingDescription)
                return false;

            if (Device.Description == Description)
                return true;

            IsSettingDescription = true;
            SetDescriptionCommand.RaiseCanExecuteChanged();

            try
            {
                // Device.CanSendCommands follows the printer only through its StatusChanged
                // handler, so the check below sees the refreshed state only if this refresh raises
                // that event.
                await Device.Printer.UpdateStatusAsync();

                if (!Device.CanSendCommands)
                {
                    DisplayPrinterUnavailable = true;
                    return false;
                }

                DisplayPrinterUnavailable = false;

                return await Device.SetPrinterDescription(Description);
            }
            finally
            {
                // Runs on every exit path, including exceptions, so the command is re-enabled.
                IsSettingDescription = false;
                SetDescriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
