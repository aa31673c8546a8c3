using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Common.UI.WPF.Command.Generic;
using Torlafen.WEB;
using Torlafen.Zoho;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Runs a two-step registration page: a required step and an optional step, tracked as an
    /// integer page index that enables or disables the step, skip and submit commands.
    /// StartBuilding downloads a product definitions file through the file store, parses it into
    /// product families and only then creates the registration form view model. The form therefore
    /// exists only after a successful download. Submitting is passed to the form view model: on
    /// failure the page goes back to the required step, and on success the installer moves on.
    /// Skipping cancels the form's serial-number polling before moving on.
    /// </summary>
    public class TorlafenRegisterViewModel : ViewModelBase
    {
        /// <summary>
        /// Page indices compared by every command's availability check; any other value leaves the
        /// step, skip and submit commands all disabled.
        /// </summary>
        private const int RegistrationPage_Required = 0;
        private const int RegistrationPage_Option = 1;

        private TorlafenRegistrationFormViewModel _torlafenRegistrationBuilder;
        private int _registrationPage;

        public TorlafenRegisterViewModel(IPrinterInstallationInfo info, IFileStore store, INavigatePages pages, IWindowService windowService, ITrace trace)
        {
            Info = info;
            FileStore = store;
            PageNavigator = pages;
            WindowService = windowService;
            Trace = trace;

            // Enabled only while no form exists, so a successful build happens once. A failed
            // download leaves the builder null and the command available again.
            StartBuildingCommand = new AsyncCommand<object, bool>(StartBuilding,
                                                                  (obj) => TorlafenRegistrationBuilder ==
                                                                           null);
            GoToOptionalCommand =
                new RelayCommand(obj => GoToRegistrationPage(RegistrationPage_Option),
                                 (obj) => RegistrationPage == RegistrationPage_Required);
            GoToRequiredCommand =
                new RelayCommand(obj => GoToRegistrationPage(RegistrationPage_Required),
                                 (obj) => RegistrationPage == RegistrationPage_Option);
            // Skip and submit are enabled only on the optional step, so the user must first move
            // past the required step with GoToOptionalCommand.
            SkipRegistrationCommand =
                new RelayCommand(SkipRegistration,
                                 (obj) => RegistrationPage == RegistrationPage_Option);
            SubmitRegistrationCommand =
                new AsyncCommand<object, bool>(SubmitRegistration,
                                               obj => RegistrationPage == RegistrationPage_Option);
        }

        #region Public Properties

        public IWindowService WindowService { get; }
        public IFileStore FileStore { get; }

        public IPrinterInstallationInfo Info { get; }
        public INavigatePages PageNavigator { get; }
        public PrinterModel PrinterModel => Info.Model;
        public ITrace Trace { get; }

        #endregion

        #region Public commands

        public ICommand GoToOptionalCommand { get; }
        public ICommand GoToRequiredCommand { get; }
        public ICommand ReturnCommand { get; }

        public ICommand SkipRegistrationCommand { get; }
        public ICommand StartBuildingCommand { get; }
        public ICommand SubmitRegistrationCommand { get; private set; }

        #endregion

        #region public, observable properties
        /// <summary>
        /// The Zoho Registration Form based on the PrinterModel
        /// </summary>
        public TorlafenRegistrationFormViewModel TorlafenRegistrationBuilder
        {
            get => _torlafenRegistrationBuilder;
            set
            {
                _torlafenRegistrationBuilder = value;
                OnPropertyChanged(nameof(TorlafenRegistrationBuilder));
            }
        }

        public int RegistrationPage
        {
            get
            {
                return _registrationPage;
            }
            set
            {
                // There is no equality check, so every set notifies and re-evaluates all the
                // commands, even when the index is unchanged.
                _registrationPage = value;
                OnPropertyChanged(nameof(RegistrationPage));
                ReturnCommand.RaiseCanExecuteChanged();
                GoToOptionalCommand.RaiseCanExecuteChanged();
                GoToRequiredCommand.RaiseCanExecuteChanged();
                SkipRegistrationCommand.RaiseCanExecuteChanged();
                SubmitRegistrationCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion

        /// <summary>
        /// Example: 1, 2, 3 gives "1, 2, 3", and a single item gives just that item. Null or empty
        /// input gives an empty string, which also keeps Aggregate from throwing on an empty
        /// sequence.
        /// </summary>
        public static string CommaSeparatedEnumeration<T>(IEnumerable<T> enumeration)
        {
            if (enumeration == null || !enumeration.Any())
            {
                return "";
            }
            else
            {
                return enumeration.Select(e => e.ToString()).Aggregate((a, b) => a + ", " + b);
            }
        }
        private async Task<IEnumerable<ProductFamily>> GetProductFamilies()
        {
            var selectionGetter = new SelectionFactory();
            // A false Result is treated as failure and yields null, which StartBuilding turns into
            // a false result without creating the form.
            var package = await FileStore.CreateFileStoreObject("ProductDefinitions.json").ReceiveInLocalDirectoryAsync();

            if (package.Result == false)
            {
                return null;
            }

            // The package is cast to a string and opened as a file path for parsing.
            using (var file = File.Open((string)package, FileMode.Open))
            {
                var zohoProducts = selectionGetter.GetProductFamilySelection(file);
                // Nests the comma helper to trace each family with its printer selection, e.g.
                // FamilyA<P1, P2>, FamilyB<P3>.
                var familyStrings = CommaSeparatedEnumeration(zohoProducts.Select(f => f.ProductFamilyName + "<" + CommaSeparatedEnumeration(f.PrinterSelection) + ">"));

                Trace.Info($"Product Families Downloaded. [Families: {familyStrings}]");
                return zohoProducts;
            }
        }


        private void GoToRegistrationPage(int val)
        {
            RegistrationPage = val;
        }

        private void SkipRegistration(object obj)
        {
            Trace.Info("Skipping Registration but Serial number is still polling, cancel polling now.");
            // Polling is stopped through the form's command before navigating, so it does not keep
            // running after this page is left.
            TorlafenRegistrationBuilder.CancelSerialNumberPollingCommand.Execute(null);
            PageNavigator.NextPage(false);
        }

        private async Task<bool> StartBuilding(object obj)
        {
            // Repeats the command's availability check, so a direct call after a successful build
            // also returns false without rebuilding.
            if (TorlafenRegistrationBuilder != null)
            {
                return false;
            }

            Trace.Info("Start building Zoho Registration.");
            var app = TorlafenZohoApplications.ProductRegistrations;
            var form = app.RegistrationDetailsForm;
            var families = await GetProductFamilies();
            if (families == null)
            {
                return false;
            }
            // The registration details form of the product registrations application and the
            // downloaded families together make up the record builder the form view model edits.
            var zohoForm = new RegistrationRecordBuilder(form, families);
            TorlafenRegistrationBuilder = new TorlafenRegistrationFormViewModel(zohoForm, WindowService, Info, Trace);
            return true;
        }

        private async Task<bool> SubmitRegistration(object arg)
        {
            if (TorlafenRegistrationBuilder == null)
            {
                Trace.Info("No registration builder found.");
                return false;
            }

            var result = await TorlafenRegistrationBuilder.SubmitRegistration(arg);
            if (!result)
            {
                // Sends the user back to the required step, where submit stays disabled until they
                // move to the optional step again.
                RegistrationPage = RegistrationPage_Required;
            }
            else
            {
                Trace.Info("Registration submitted successfully. Continuing to final page.");
                PageNavigator.NextPage(false);
            }

            return result;
        }
    }
}
