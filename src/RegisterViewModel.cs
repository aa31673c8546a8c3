/*
 * Registration pages that obtain a printer's serial number. They poll the installation's printers
 * for a serial, with a one-minute timeout, when created, when navigated to, and after a manual
 * entry is not accepted. The user can instead cancel polling and type the serial into a modal
 * dialog. The two page classes share this flow and differ only in the registration address opened
 * in the browser. Polling state is split between the IsPollingForSerialNumber flag and a
 * cancellation source that every cancel drops. NullWindowService shows nothing and reports every
 * modal dialog as accepted.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Print;

namespace Torlafen.Installer.Application.ViewModel
{
    public class SyranexRegisterViewModel : ViewModelBase, IPageViewModel
    {
        public SyranexRegisterViewModel(IPrinterInstallationInfo info, INavigatePages pages, IWindowService windowService, ITrace trace)
        {
            Info = info;
            PageNavigator = pages;
            WindowService = windowService;
            Trace = trace;

            OpenRegistrationCommand = new RelayCommand(_ => OpenRegistrationWebpage());

            OpenManualSerialEntryCommand = new RelayCommand(_ => DoManualSerialEntry());

            // Copying is enabled only while the current serial passes validation; the SerialNumber
            // setter re-evaluates this.
            CopySerialNumberCommand = new RelayCommand(_ => Clipboard.SetText(SerialNumber),
                                                       _ => HasValidSerialNumber);

            // Polling starts as soon as the page object exists and is not awaited, so the
            // constructor returns while it runs. OnNavigateTo's guard then keeps a second poll
            // from starting.
            PollForSerialNumber();
        }

        #region public commands
        public ICommand CopySerialNumberCommand { get; }
        public ICommand OpenManualSerialEntryCommand { get; }
        public ICommand OpenRegistrationCommand { get; }
        #endregion

        #region public properties
        public bool HasValidSerialNumber => SerialNumberHelper.IsValidSerial(SerialNumber);
        public bool IsPollingForSerialNumber { get; private set; }
        public string RegistrationUrl => "bradycorp.com/register";

        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                // Only a real change notifies and re-evaluates the copy command.
                if (value != _serialNumber)
                {
                    _serialNumber = value;
                    OnPropertyChanged(nameof(SerialNumber));
                    CopySerialNumberCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public IPrinterInstallationInfo Info { get; }
        public INavigatePages PageNavigator { get; }
        public ITrace Trace { get; }
        public IWindowService WindowService { get; }
        #endregion

        #region private methods
        private void CancelSerialNumberPolling()
        {
            Trace.Info("Cancelling serial number polling.");
            // Signals the token handed to the helper; nulling the source makes a repeated cancel
            // do nothing. IsPollingForSerialNumber is not cleared here but by
            // PollForSerialNumber's finally block once the helper returns.
            SerialNumberThreadCancelTokenSource?.Cancel();
            SerialNumberThreadCancelTokenSource = null;
        }
        private CancellationTokenSource SerialNumberThreadCancelTokenSource { get; set; }

        #endregion

        #region private fields
        private string _serialNumber;
        #endregion

        #region public methods
        public void DoManualSerialEntry()
        {
            CancelSerialNumberPolling();

            var serialEntry = new SerialNumberEntryViewModel(Info, Trace);
            var dialogResult = WindowService.DisplayModalViewModel(serialEntry);
            // Only an explicit true counts as accepted; false or a null result restarts automatic
            // polling instead.
            if (dialogResult.HasValue && dialogResult.Value)
            {
                SerialNumber = serialEntry.SerialNumber_Editing;
            }
            else
            {
                PollForSerialNumber();
            }
        }

        public void OpenRegistrationWebpage()
        {
            // RegistrationUrl holds only host and path; the scheme and www prefix are added here
            // before the URL is started as a process.
            Process.Start("http://www." + RegistrationUrl);
        }

        /// <summary>
        /// Returns true when a serial was found and stored, and false when the helper returns null
        /// or empty. It throws InvalidOperationException if a poll is already running or a valid
        /// serial is already held, so callers check both first.
        /// </summary>
        public async Task<bool> PollForSerialNumber()
        {
            if (IsPollingForSerialNumber)
            {
                throw new InvalidOperationException($"{Info.Model} already polling for serial number");
            }

            if (HasValidSerialNumber)
            {
                throw new InvalidOperationException($"{Info.Model} already has a valid serial number");
            }

            IsPollingForSerialNumber = true;
            try
            {
                // The source cancels itself after one minute, so the token is signalled even if
                // nobody calls CancelSerialNumberPolling.
                SerialNumberThreadCancelTokenSource = new
                    CancellationTokenSource(TimeSpan.FromMinutes(1));
                var res = await SerialNumberHelper.PollForSerialNumberAsync(Info.Printers, Trace, SerialNumberThreadCancelTokenSource.Token);
                if (string.IsNullOrEmpty(res))
                {
                    return false;
                }
                else
                {
                    SerialNumber = res;
                    return true;
                }
            }
            finally
            {
                // The flag is reset whether the helper returns or throws, which is what allows a
                // later poll to start.
                IsPollingForSerialNumber = false;
            }

        }
        #endregion

        #region IPageViewModel
        public void OnNavigateTo()
        {
            // Checks both conditions under which PollForSerialNumber would throw, so returning to
            // the page only restarts polling when no serial is held and none is running.
            if (!HasValidSerialNumber && !IsPollingForSerialNumber)
            {
                PollForSerialNumber();
            }
        }

        public void OnNavigateAway()
        {
            // Leaving the page always cancels any poll in progress; re-entering restarts it
            // through OnNavigateTo.
            CancelSerialNumberPolling();
        }
        #endregion
    }

    /// <summary>
    /// Returns true for every modal request without showing anything and ignores modeless requests,
    /// so manual entry through it takes the dialog's serial at once.
    /// </summary>
    public class NullWindowService : IWindowService
    {
        public bool? DisplayModalViewModel(object viewmodelInstance)
        {
            return true;
        }

        public void DisplayModelessViewModel(object viewmodelInstance)
        {
        }
    }

    /// <summary>
    /// Same serial-number flow as SyranexRegisterViewModel; only RegistrationUrl differs.
    /// </summary>
    public class TorlafenBackupRegisterViewModel : ViewModelBase, IPageViewModel
    {
        public TorlafenBackupRegisterViewModel(IPrinterInstallationInfo info, INavigatePages pages, IWindowService windowService, ITrace trace)
        {
            Info = info;
            PageNavigator = pages;
            WindowService = windowService;
            Trace = trace;

            OpenRegistrationCommand = new RelayCommand(_ => OpenRegistrationWebpage());

            OpenManualSerialEntryCommand = new RelayCommand(_ => DoManualSerialEntry());

            CopySerialNumberCommand = new RelayCommand(_ => Clipboard.SetText(SerialNumber),
                                                       _ => HasValidSerialNumber);

            PollForSerialNumber();
        }

        #region public commands
        public ICommand CopySerialNumberCommand { get; }
        public ICommand OpenManualSerialEntryCommand { get; }
        public ICommand OpenRegistrationCommand { get; }
        #endregion

        #region public properties
        public bool HasValidSerialNumber => SerialNumberHelper.IsValidSerial(SerialNumber);
        public bool IsPollingForSerialNumber { get; private set; }
        public string RegistrationUrl => "torlafen.com/product-registration";

        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                if (value != _serialNumber)
                {
                    _serialNumber = value;
                    OnPropertyChanged(nameof(SerialNumber));
                    CopySerialNumberCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public IPrinterInstallationInfo Info { get; }
        public INavigatePages PageNavigator { get; }
        public ITrace Trace { get; }
        public IWindowService WindowService { get; }
        #endregion

        #region private methods
        private void CancelSerialNumberPolling()
        {
            Trace.Info("Cancelling serial number polling.");
            SerialNumberThreadCancelTokenSource?.Cancel();
            SerialNumberThreadCancelTokenSource = null;
        }

        private CancellationTokenSource SerialNumberThreadCancelTokenSource { get; set; }

        #endregion

        #region private fields
        private string _serialNumber;
        #endregion

        #region public methods
        public void DoManualSerialEntry()
        {
            // Polling is cancelled before the dialog opens, so a typed serial and a polled one are
            // not both being set.
            CancelSerialNumberPolling();

            var serialEntry = new SerialNumberEntryViewModel(Info, Trace);
            var dialogResult = WindowService.DisplayModalViewModel(serialEntry);
            if (dialogResult.HasValue && dialogResult.Value)
            {
                SerialNumber = serialEntry.SerialNumber_Editing;
            }
            else
            {
                PollForSerialNumber();
            }
        }

        public void OpenRegistrationWebpage()
        {
            Process.Start("http://www." + RegistrationUrl);
        }

        public async Task<bool> PollForSerialNumber()
        {
            if (IsPollingForSerialNumber)
            {
                throw new InvalidOperationException($"{Info.Model} already polling for serial number");
            }

            if (HasValidSerialNumber)
            {
                throw new InvalidOperationException($"{Info.Model} already has a valid serial number");
            }

            IsPollingForSerialNumber = true;
            try
            {
                // One-minute self-cancelling token, as in SyranexRegisterViewModel.
                SerialNumberThreadCancelTokenSource = new
                    CancellationTokenSource(TimeSpan.FromMinutes(1));
                var res = await SerialNumberHelper.PollForSerialNumberAsync(Info.Printers, Trace, SerialNumberThreadCancelTokenSource.Token);
                if (string.IsNullOrEmpty(res))
                {
                    return false;
                }
                else
                {
                    SerialNumber = res;
                    return true;
                }
            }
            finally
            {
                IsPollingForSerialNumber = false;
            }

        }
        #endregion

        #region IPageViewModel
        public void OnNavigateAway()
        {
            CancelSerialNumberPolling();
        }

        public void OnNavigateTo()
        {
            if (!HasValidSerialNumber && !IsPollingForSerialNumber)
            {
                PollForSerialNumber();
            }
        }
        #endregion
    }
}
