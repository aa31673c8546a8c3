/*
 * Backs the printer registration form. Each form field wraps one piece of a
 * RegistrationRecordBuilder, so edits in the view go straight into the record that
 * SubmitRegistration later sends through ZohoCreatorApi. Construction wires the fields and
 * commands, sets defaults (email opt-in off, product family taken from the printer model) and
 * starts polling the connected printers for a serial number. The serial number can also come from
 * a modal SerialNumberEntryViewModel, which stops the poll first and restarts it if the dialog is
 * not confirmed. The polling flag and the cancellation source are the shared state that keeps only
 * one poll running at a time.
 */
namespace Torlafen.Installer.Application.ViewModel
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;

    using Torlafen.Common.Logging;
    using Torlafen.Common.UI.WPF;
    using Torlafen.Common.UI.WPF.Command;
    using Torlafen.Common.UI.WPF.Command.Generic;
    using Torlafen.Zoho;

    /// <summary>Zoho creator application form for printer registration.</summary>
    public class TorlafenRegistrationFormViewModel : ViewModelBase
    {
        /// <summary>Initializes an new instance of the <see cref="TorlafenRegistrationFormViewModel"/> class.</summary>
        /// <param name="registrationBuilder">Builder to build the registration record from installer.</param>
        /// <param name="windowService">For viewing other view models.</param>
        /// <param name="info">Printer being registered.</param>
        /// <param name="trace">For logging.</param>
        public TorlafenRegistrationFormViewModel(RegistrationRecordBuilder registrationBuilder, IWindowService windowService, IPrinterInstallationInfo info, ITrace trace)
        {
            // Info and Trace are set before SetDefaultEntries and the poll run at the end of the
            // constructor, because both read them.
            this.RegistrationBuilder = registrationBuilder;
            this.WindowService = windowService;
            this.Info = info;
            this.Trace = trace;

            this.Address_Country = new StringZohoFormElement(this.RegistrationBuilder.Address.Country, true);
            this.Address_DistrictCity = new StringZohoFormElement(this.RegistrationBuilder.Address.DistrictCity, true);
            this.Address_Line1 = new StringZohoFormElement(this.RegistrationBuilder.Address.Line1, true);
            this.Address_Line2 = new StringZohoFormElement(this.RegistrationBuilder.Address.Line2, false);
            this.Address_PostalCode = new StringZohoFormElement(this.RegistrationBuilder.Address.PostalCode, true);
            this.Address_StateProvince = new StringZohoFormElement(this.RegistrationBuilder.Address.StateProvince, true);
            this.Comments = new StringZohoFormElement(this.RegistrationBuilder.Comments, false);
            this.Company = new StringZohoFormElement(this.RegistrationBuilder.Company, false);
            this.Email = new StringZohoFormElement(this.RegistrationBuilder.Email, true);
            this.Name_First = new StringZohoFormElement(this.RegistrationBuilder.Name.First, true);
            this.Name_Last = new StringZohoFormElement(this.RegistrationBuilder.Name.Last, true);
            this.PhoneNumber = new StringZohoFormElement(this.RegistrationBuilder.PhoneNumber, false);
            this.SerialNumber = new StringZohoFormElement(this.RegistrationBuilder.SerialNumber, true);
            this.Title = new StringZohoFormElement(this.RegistrationBuilder.Title, false);

            this.OpenManualSerialEntryCommand = new RelayCommand(_ => this.DoManualSerialEntry());

            // The can-execute check stops the command from starting a second poll while one runs.
            // PollForSerialNumber itself also refuses that case, and the case where a valid serial
            // is already set.
            this.StartPollingSerialNumberCommand = new AsyncCommand<object, bool>(
                async _ => await this.PollForSerialNumber(),
                _ => !this.IsPollingForSerialNumber);

            this.CancelSerialNumberPollingCommand = new RelayCommand(_ => this.CancelSerialNumberPolling());

            // Defaults are set before polling starts. The poll below is started without awaiting,
            // so the constructor returns while it runs. Because PollForSerialNumber is async, its
            // guard exceptions and a timeout's TaskCanceledException end up in that task and are
            // not raised out of the constructor.
            this.SetDefaultEntries();

            // poll for serial number
            this.PollForSerialNumber();
        }

        /// <summary>Gets the installation info.</summary>
        /// <value>The installation info.</value>
        public IPrinterInstallationInfo Info { get; }

        /// <summary>Gets the printer model.</summary>
        /// <value>The printer model.</value>
        public PrinterModel PrinterModel => this.Info.Model;

        /// <summary>Gets the registration record builder.</summary>
        /// <value>The registration builder.</value>
        public RegistrationRecordBuilder RegistrationBuilder { get; private set; }

        /// <summary>Gets the trace.</summary>
        /// <value>For tracing.</value>
        public ITrace Trace { get; }

        /// <summary>Gets a service for other view model usage.</summary>
        /// <value>The window view model service.</value>
        public IWindowService WindowService { get; }

        /// <summary>
        /// Command to cancel the polling thread for the serial number of registered printer.
        /// </summary>
        public ICommand CancelSerialNumberPollingCommand { get; }

        /// <summary>Command to open serial entry view model.</summary>
        public ICommand OpenManualSerialEntryCommand { get; }

        /// <summary>Command to begin polling for printer serial number.</summary>
        public ICommand StartPollingSerialNumberCommand { get; }

        /// <summary>Gets the registration's address country.</summary>
        public StringZohoFormElement Address_Country { get; }

        /// <summary>Gets the registration's address city and district.</summary>.
        public StringZohoFormElement Address_DistrictCity { get; }

        /// <summary>Gets the registration's first line of address.</summary>.
        public StringZohoFormElement Address_Line1 { get; }

        /// <summary>Gets the registration's second line of address.</summary>
        public StringZohoFormElement Address_Line2 { get; }

        /// <summary>Gets the registration's address postal code.</summary>
        public StringZohoFormElement Address_PostalCode { get; }

        /// <summary>Gets the registration's address state or province.</summary>
        public StringZohoFormElement Address_StateProvince { get; }

        /// <summary>Gets any additional comments registrant may have submitted.</summary>
        public StringZohoFormElement Comments { get; }

        /// <summary>Gets the company the registrant is registering for.</summary>
        public StringZohoFormElement Company { get; }

        /// <summary>Gets the registrant's email address.</summary>
        public StringZohoFormElement Email { get; }

        /// <summary>
        /// Gets or sets the current industry selection reflected in the registration record.
        /// </summary>
        /// <value>Null or string.</value>
        public string Industry_Selected
        {
            // Read through the builder on every access; null while no industry is selected, which
            // the ?. handles.
            get => this.RegistrationBuilder.ProductFamily.SelectedIndustry?.Value;
            set
            {
                this.RegistrationBuilder.ProductFamily.SelectIndustry(value);
                this.OnPropertyChanged(nameof(this.Industry_Selected));
            }
        }

        /// <summary>Gets the list of available industry values.</summary>
        public System.Collections.Generic.IEnumerable<string> Industry_Selection => this.RegistrationBuilder.ProductFamily.IndustrySelection;

        /// <summary>Gets the registrant's first name.</summary>
        public StringZohoFormElement Name_First { get; }

        /// <summary>Gets the registrant's last name.</summary>
        public StringZohoFormElement Name_Last { get; }

        /// <summary>Gets the registrant's phone number.</summary>
        public StringZohoFormElement PhoneNumber { get; }

        /// <summary>
        /// Gets or sets the current printer selection reflected in the registration record.
        /// </summary>
        /// <value>Null or string.</value>
        public string Printer_Selected
        {
            get => this.RegistrationBuilder.ProductFamily.SelectedPrinter?.Value;
            set
            {
                this.RegistrationBuilder.ProductFamily.SelectPrinter(value);
                this.OnPropertyChanged(nameof(this.Printer_Selected));
            }
        }

        /// <summary>Gets the list of available printer values.</summary>
        public System.Collections.Generic.IEnumerable<string> Printer_Selection => this.RegistrationBuilder.ProductFamily.PrinterSelection;

        /// <summary>Gets or sets the current Product Family selection.</summary>
        public ProductFamily ProductFamily_Selected
        {
            get => this.RegistrationBuilder.ProductFamily.SelectedProductFamily;
            set
            {
                // A new family changes which printer and industry lists the builder offers, so
                // both list properties are announced as well.
                this.RegistrationBuilder.ProductFamily.SelectProductFamily(value);
                this.OnPropertyChanged(nameof(this.ProductFamily_Selected));
                this.OnPropertyChanged(nameof(this.Printer_Selection));
                this.OnPropertyChanged(nameof(this.Industry_Selection));
            }
        }

        /// <summary>Gets the available list of Product Families.</summary>
        public System.Collections.Generic.IEnumerable<ProductFamily> ProductFamily_Selection => this.RegistrationBuilder.ProductFamily.ProductSelection;

        /// <summary>Gets or sets whether registrant elected to receieve lead emails.</summary>
        public bool? ReceiveEmailsOptIn
        {
            get
            {
                // The builder keeps the opt-in as text written by the setter below with ToString.
                // Example: false is stored as "False", and bool.Parse turns it back into false. A
                // null builder value reads as null, meaning no choice.
                var yesNoValue = this.RegistrationBuilder.ReceiveEmailsOptIn.Value;
                return yesNoValue != null ? bool.Parse(yesNoValue) : default(bool?);
            }
            set
            {
                this.RegistrationBuilder.ReceiveEmailsOptIn.Value = value?.ToString();
                this.OnPropertyChanged(nameof(this.ReceiveEmailsOptIn));
            }
        }

        /// <summary>Gets the printer's serial number.</summary>
        public StringZohoFormElement SerialNumber { get; }

        /// <summary>Gets the registrant's job title.</summary>
        public StringZohoFormElement Title { get; }

        /// <summary>
        /// Makes a request to the Zoho API to submit the registration record from the builder.
        /// </summary>
        /// <returns>True when successful, false otherwise.</returns>
        public async Task<bool> SubmitRegistration(object _)
        {
            this.Trace.Info("Submitting Zoho Registration");

            // Any exception from creating the client or from AddRecord is logged and turned into
            // false, so callers only see true or false.
            try
            {
                var api = new ZohoCreatorApi(new System.Net.Http.HttpClient());
                var result = await api.AddRecord(this.RegistrationBuilder);

                // Only result.Success decides the outcome. The field checks below run only after a
                // failed submission, so the form can mark which required fields are empty.
                if (result.Success)
                {
                    this.Trace.Info("Registeration completed successfully.");
                    return true;
                }
                else
                {
                    // Reflection collects every public property typed ZohoFormElement or a
                    // subclass, which here means the fourteen StringZohoFormElement fields. Any
                    // further property of such a type added to this class joins the check
                    // automatically.
                    var properties = this.GetType().GetProperties().Where(
                        p => p.PropertyType.IsSubclassOf(typeof(ZohoFormElement)) || p.PropertyType.IsEquivalentTo(typeof(ZohoFormElement)));

                    // CheckErrors updates HasErrors and ErrorValue on each element. Its return
                    // value is not needed because the submission has already failed.
                    foreach (var p in properties)
                    {
                        ((ZohoFormElement)p.GetValue(this)).CheckErrors();
                    }

                    // An empty StatusList makes Aggregate throw inside GetEnumerableString. The
                    // catch below then logs it as an error and returns false.
                    this.Trace.Warning("Failed to register printer." +
                        $"Error Message: {GetEnumerableString(result.StatusList)}");

                    return false;
                }
            }
            catch (System.Exception e)
            {
                this.Trace.Error(ExceptionMessage.Handled(e, "Unexpected exception encountered submitting zoho registration"));
                return false;
            }
        }

        /// <summary>
        /// Joins the ToString values with ", ". Example: 1, 2, 3 gives "1, 2, 3", and a single
        /// element gives just that element. An empty sequence throws InvalidOperationException
        /// because Aggregate has no seed.
        /// </summary>
        private static string GetEnumerableString<T>(System.Collections.Generic.IEnumerable<T> e)
        {
            return e.Select(p => p.ToString()).Aggregate((s, a) => s + ", " + a);
        }

        /// <summary>
        /// Attempts to select the initial printer and product family selections from the model's
        /// printer model. If unsuccessful, logs a warning and leaves the defaults in the builder.
        /// </summary>
        private void SelectProductFamilies(RegistrationRecordBuilder builder)
        {
            // The model's enum name is passed as text. A false result keeps the builder's existing
            // selections and only logs a warning.
            if (!builder.ProductFamily.SelectProductFamilyFromPrinter(this.PrinterModel.ToString()))
            {
                this.Trace.Warning($"Could not select product family from printer model. [Model: {this.PrinterModel}]");
            }
            else
            {
                this.Trace.Info($"Selected Product Family from Printer Model Value. [SelectedFamily: {builder.ProductFamily.SelectedProductFamily.ProductFamilyName}] [SelectedPrinter: {builder.ProductFamily.SelectedPrinter.Value}]");
            }
        }

        /// <summary>
        /// Sets defaults for the building the registration record.
        /// </summary>
        private void SetDefaultEntries()
        {
            // Goes through the property setter, so the builder stores "False" and listeners are
            // notified.
            this.ReceiveEmailsOptIn = false;
            this.SelectProductFamilies(this.RegistrationBuilder);
        }

        #region serial number polling

        /// <summary>
        /// Gets whether the currently registering printer has a valid serial number set.
        /// </summary>
        public bool HasValidSerialNumber => SerialNumberHelper.IsValidSerial(this.SerialNumber.Value);

        /// <summary>Gets whether this is currently polling for the printer serial number.</summary>
        public bool IsPollingForSerialNumber { get; private set; }

        /// <summary>
        /// Gets an instance of a CancellationTokenSource for use only in the polling thread.
        /// </summary>
        private System.Threading.CancellationTokenSource SerialNumberThreadCancelTokenSource { get; set; }

        /// <summary>
        /// Cancels the SerialNumberThreadCancelTokenSource and sets it to null.
        /// </summary>
        private void CancelSerialNumberPolling()
        {
            // Cancelling makes the pending Task.Delay in PollForSerialNumberAsync throw
            // TaskCanceledException, which ends the poll. Dropping the source means the next poll
            // creates its own. With no poll running, the ?. skips the cancel.
            this.SerialNumberThreadCancelTokenSource?.Cancel();
            this.SerialNumberThreadCancelTokenSource = null;
        }

        /// <summary>
        /// Attempts to show the serial entry view model and set the registration's serial number
        /// from the user entray. If the user cancels entry, resume polling the printer.
        /// </summary>
        public void DoManualSerialEntry()
        {
            // Polling is cancelled first. It is started again below only if the dialog is not
            // confirmed.
            this.CancelSerialNumberPolling();
            var serialEntryVm = new SerialNumberEntryViewModel(this.Info, this.Trace);
            // Only an explicit true counts as confirmation; false and null both resume polling.
            // The entered text is stored as it is, without the ten-digit check that polling
            // applies.
            if (this.WindowService.DisplayModalViewModel(serialEntryVm) == true)
            {
                this.SerialNumber.Value = serialEntryVm.SerialNumber_Editing;
            }
            else
            {
                // The restarted poll is not awaited, so this method returns as soon as the dialog
                // is dismissed.
                this.PollForSerialNumber();
            }
        }

        /// <summary>
        /// Polls for a valid printer serial number using the SerialNumberHelper. If successful,
        /// sets the registration's serial number and returns true.
        /// </summary>
        public async Task<bool> PollForSerialNumber()
        {
            // Both guards throw inside an async method, so callers get a faulted task and no
            // synchronous exception.
            if (this.IsPollingForSerialNumber)
            {
                throw new InvalidOperationException($"{this.Info.Model} already polling for serial number");
            }

            if (this.HasValidSerialNumber)
            {
                throw new InvalidOperationException($"{this.Info.Model} already has a valid serial number");
            }

            // Set before the try so the finally always clears it: on a found serial, on an invalid
            // answer, on a timeout and on a cancel.
            this.IsPollingForSerialNumber = true;

            try
            {
                // The source cancels itself after one minute. An unattended poll therefore ends
                // with TaskCanceledException after at most about 60 one-second rounds.
                // CancelSerialNumberPolling can end it sooner through the same source.
                this.SerialNumberThreadCancelTokenSource = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(1));
                var serial = await SerialNumberHelper.PollForSerialNumberAsync(this.Info.Printers, this.Trace, this.SerialNumberThreadCancelTokenSource.Token);
                // The helper returns null when a printer answered with an invalid serial. That
                // ends this poll with false and does not retry.
                if (string.IsNullOrEmpty(serial))
                {
                    return false;
                }
                else
                {
                    // Writing through the element updates the builder and raises the Value and
                    // IsValid changes for the form.
                    this.SerialNumber.Value = serial;
                    return true;
                }
            }
            finally
            {
                this.IsPollingForSerialNumber = false;
            }
        }
        #endregion serial number polling
    }
}
