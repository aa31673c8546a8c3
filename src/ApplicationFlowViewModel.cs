/*
 * Drives a page-by-page installer wizard. CurrentPage holds the view model on screen and
 * CurrentPageEnum holds the step. PeekNextPage and PeekPreviousPage work out which step Next or
 * Back leads to from the step, the vendor, the selected printer and the chosen components, or
 * return null when that direction is blocked. NextPage and PreviousPage turn those answers into
 * NavigateToPage calls, which notify the old page, build or reuse the view model for the new step,
 * and notify the new page. The manifest is fetched in the background at construction, and until it
 * is parsed, leaving Setup routes to a MissingConnection page whose download completion fills it
 * in. After Choose, most later decisions and pages read the SelectedPrinterInstallation built from
 * the printer, priority and manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Installer.Manifest;
using Torlafen.WEB;

namespace Torlafen.Installer.Application.ViewModel
{
    public class ApplicationFlowViewModel : ViewModelBase, INavigatePages
    {
        public ApplicationFlowViewModel(IPageFactory factory
                                        , bool showRegistrationPage
                                        , IParseManifestFile manifestParser
                                        , IShutdownApplication shutdown
                                        , IEnumerable<PrinterModel> modelSelection
                                        , VersionPriority priority
                                        , Vendor oem
                                        , IWindowService windowService
                                        , ITrace trace
                                        , IFileStore fileStore
                                        )
        {
            Factory = factory;
            ShowRegistrationPage = showRegistrationPage;
            ManifestParser = manifestParser;
            ShutdownService = shutdown;
            ModelSelection = modelSelection;
            Priority = priority;
            Oem = oem;
            WindowService = windowService;
            Trace = trace;
            FileStore = fileStore;

            // This check runs before the first navigation because the Select page is built from
            // this list; a null or empty selection stops construction with
            // InvalidOperationException.
            if (ModelSelection == null || !ModelSelection.Any())
            {
                throw new InvalidOperationException("Must include at least one printer type to install.");
            }

            //Set initial question
            NavigateToPage(InstallerPage.Select);

            //Pre-load the manifest
            GetManifest();

            // CanExecute asks the peek properties, so each button is enabled only while the
            // current step has a target in that direction; both commands navigate without
            // resetting cached page view models.
            NextPageCommand = new RelayCommand(_ => NextPage(resetViewModel: false), _ => PeekNextPage.HasValue);
            PreviousPageCommand = new RelayCommand(_ => PreviousPage(resetViewModel: false), _ => PeekPreviousPage.HasValue);
        }

        public IWindowService WindowService { get; }

        public IPageFactory Factory { get; }

        public IFileStore FileStore { get; }

        public InstallerManifest Manifest { get; private set; }

        public IParseManifestFile ManifestParser { get; }

        public IEnumerable<PrinterModel> ModelSelection { get; }

        public Vendor Oem { get; }

        public bool ShowRegistrationPage { get; }

        public IShutdownApplication ShutdownService { get; }

        public ITrace Trace { get; }

        private VersionPriority Priority { get; }

        public ICommand NextPageCommand { get; }
        public ICommand PreviousPageCommand { get; }

        #region Pages

        /// <summary>
        /// Cached page view models, built lazily by NavigateToPage and reused on later visits
        /// unless a reset path rebuilds them.
        /// </summary>
        public SyranexRegisterViewModel SyranexRegister { get; set; }
        public ISelectComponentsForPrinter ChooseComponents { get; set; }
        public FinishViewModel Finish { get; set; }
        public InstallComponentsViewModel InstallComponents { get; set; }
        public InstallNetworkDevicesViewModel NetworkPrinterInstallation { get; set; }
        public TorlafenBackupRegisterViewModel TorlafenRegister { get; set; }
        public PTCreateVersionViewModel PTCreateVersion { get; set; }
        public SelectPrinterInstallationViewModel SelectConnectionType { get; set; }
        public ISelectPrinters SelectPrinter { get; set; }
        public SetupPrinterViewModel SetupPrinter { get; set; }
        public InstallUsbDevicesViewModel UsbPrinterInstallation { get; set; }

        #endregion

        #region Notifieable Properties

        private object _currentPage;
        private FileOperationError _manifestError;

        /// <summary>
        /// Setting this raises PropertyChanged so the bound view can swap to the new page's
        /// content; in this class only NavigateToPage assigns it.
        /// </summary>
        public object CurrentPage
        {
            get => _currentPage;
            set
            {
                _currentPage = value;
                OnPropertyChanged(nameof(CurrentPage));
            }
        }

        public InstallerPage CurrentPageEnum { get; private set; }

        public FileOperationError ManifestError
        {
            get => _manifestError;
            set
            {
                _manifestError = value;
                OnPropertyChanged(nameof(ManifestError));
            }
        }

        /// <summary>
        /// The next target comes from chained local functions: each step either names its following
        /// page or defers to the function of the step it would skip. Example: a non-Syranex printer
        /// without Ethernet, PTCreate not chosen and the driver not marked for install gives Choose
        /// → peekFromOptions → peekFromInstallDriver → UsbPrinterInstallation.
        /// </summary>
        public InstallerPage? PeekNextPage
        {
            get
            {
                // On the MissingConnection page, the decision is made as if standing on the page
                // its ContinuePage reports. If that is Setup and the manifest has since been
                // parsed, Next leads to Choose instead of MissingConnection again.
                var pageToCheck = CurrentPageEnum == InstallerPage.MissingConnection ? (CurrentPage as MissingConnectionViewModel).ContinuePage : CurrentPageEnum;

                switch (pageToCheck)
                {
                    case InstallerPage.Select:
                        return peekFromSelect();
                    case InstallerPage.Setup:
                        return peekFromSetup();
                    case InstallerPage.Choose:
                        return peekFromChoose();
                    case InstallerPage.PTCreateLicense:
                        return peekFromOptions();
                    case InstallerPage.InstallDriver:
                        return peekFromInstallDriver();
                    case InstallerPage.SelectConnectionType:
                        return peekFromSelectConnectionType();
                    case InstallerPage.UsbPrinterInstallation:
                    case InstallerPage.NetworkPrinterInstallation:
                        return peekFromPrinterInstall();
                    case InstallerPage.InstallSoftware:
                        return peekFromInstallSoftware();
                    case InstallerPage.Register:
                        return peekFromRegistration();
                    // Both final install pages lead straight to Finish.
                    case InstallerPage.SyranexWorkstationInstall:
                        return InstallerPage.Finish;
                    case InstallerPage.BartenderInstall:
                        return InstallerPage.Finish;
                    // This case is reached only when ContinuePage itself reports
                    // MissingConnection, because pageToCheck has already been replaced above.
                    case InstallerPage.MissingConnection:
                        return MissingConnection.ContinuePage;
                    default:
                        return null;
                }

                // With no printer chosen this returns null, which disables Next. Syranex skips
                // the Setup page and goes straight to Choose, matching Choose's Back target in
                // PeekPreviousPage.
                InstallerPage? peekFromSelect()
                {
                    if (SelectPrinter.SelectedPrinter.HasValue)
                    {
                        if (Oem == Vendor.Syranex)
                        {
                            return peekFromSetup();
                        }

                        return InstallerPage.Setup;
                    }

                    return null;
                }

                // A null Manifest diverts to MissingConnection; once that page's download handler
                // sets Manifest, this returns Choose.
                InstallerPage peekFromSetup()
                {
                    if (Manifest == null)
                    {
                        return InstallerPage.MissingConnection;
                    }

                    return InstallerPage.Choose;
                }

                // Register appears only when the constructor flag allows it; otherwise the
                // registration step's own target is used, as though Register had been passed.
                InstallerPage peekFromInstallSoftware()
                {
                    if (ShowRegistrationPage)
                    {
                        return InstallerPage.Register;
                    }
                    return peekFromRegistration();
                }

                // The software install page appears only when at least one software component is
                // marked ShouldInstall; with none, the decision falls through to the step after
                // software installation.
                InstallerPage peekFromPrinterInstall()
                {
                    if (SelectedPrinterInstallation.SoftwareComponents.Any(s => s.ShouldInstall))
                    {
                        return InstallerPage.InstallSoftware;
                    }
                    else
                    {
                        return peekFromInstallSoftware();
                    }
                }

                // Any value other than Network leads to the USB page.
                InstallerPage? peekFromSelectConnectionType()
                {
                    return SelectConnectionType.InstallType == PrinterInstallType.Network
                        ? InstallerPage.NetworkPrinterInstallation
                        : InstallerPage.UsbPrinterInstallation;
                }

                // Printers with Ethernet get the connection type choice; all others go straight to
                // USB installation.
                InstallerPage peekFromInstallDriver()
                {
                    return SelectedPrinterInstallation.HasEthernet
                                ? InstallerPage.SelectConnectionType
                                : InstallerPage.UsbPrinterInstallation;
                }

                // Reached from the PTCreate license step or, through peekFromChoose, from Choose;
                // the driver install page appears only when the driver component is marked for
                // install.
                InstallerPage peekFromOptions()
                {
                    if (SelectedPrinterInstallation.DriverComponent.ShouldInstall)
                    {
                        return InstallerPage.InstallDriver;
                    }
                    else
                    {
                        return peekFromInstallDriver();
                    }
                }

                // PTCreateLicense is inserted only when PTCreate is chosen; otherwise the driver
                // decision is made directly.
                InstallerPage peekFromChoose()
                {
                    if (SelectedPrinterInstallation.ShouldInstallTitle(SoftwareTitle.PTCreate))
                    {
                        return InstallerPage.PTCreateLicense;
                    }

                    return peekFromOptions();
                }

                // Syranex always ends on the workstation install page before Finish, whether or
                // not Bartender is included.
                InstallerPage peekFromRegistration()
                {
                    if (Oem == Vendor.Syranex)
                    {
                        return InstallerPage.SyranexWorkstationInstall;
                    }

                    // For other vendors, including Bartender adds its install page; otherwise
                    // Finish follows immediately.
                    if (SelectedPrinterInstallation.HasBartender)
                    {
                        return InstallerPage.BartenderInstall;
                    }
                    else
                    {
                        return InstallerPage.Finish;
                    }
                }
            }
        }

        /// <summary>
        /// Set in NavigateToPage when the Choose page is built; the peek functions for steps after
        /// Choose dereference it, so it must be set before those steps are reached.
        /// </summary>
        private IPrinterInstallationInfo _selectedPrinterInstallation;
        public IPrinterInstallationInfo SelectedPrinterInstallation { get => _selectedPrinterInstallation; set => _selectedPrinterInstallation = value; }

        /// <summary>
        /// Back is offered only among the selection steps, between the connection pages, and from
        /// the final pages to Register. A null result disables the Back command and makes
        /// PreviousPage throw.
        /// </summary>
        public InstallerPage? PeekPreviousPage
        {
            get
            {
                switch (CurrentPageEnum)
                {
                    case InstallerPage.Setup:
                        return InstallerPage.Select;

                    // Mirrors peekFromSelect, where Syranex skips Setup, so for that vendor Back
                    // from Choose returns to Select.
                    case InstallerPage.Choose:
                        return Oem == Vendor.Syranex
                            ? InstallerPage.Select
                            : InstallerPage.Setup;

                    case InstallerPage.PTCreateLicense:
                        return InstallerPage.Choose;

                    case InstallerPage.InstallDriver:
                        return null; //No going back
                    case InstallerPage.SelectConnectionType:
                        return null; //No going back
                    case InstallerPage.UsbPrinterInstallation:
                        // Printers without Ethernet never saw the connection type choice.
                        return SelectedPrinterInstallation.HasEthernet ? InstallerPage.SelectConnectionType : (InstallerPage?)null;
                    // Going back from network installation reopens the connection type choice,
                    // which NavigateToPage reuses without rebuilding.
                    case InstallerPage.NetworkPrinterInstallation:
                        return InstallerPage.SelectConnectionType;
                    case InstallerPage.InstallSoftware:
                        return null; //No going back
                    case InstallerPage.Register:
                        return null; //No going back
                    case InstallerPage.SyranexWorkstationInstall:
                        return peekFromBartenderInstall();
                    case InstallerPage.BartenderInstall:
                        return peekFromBartenderInstall();
                    case InstallerPage.Finish:
                        return peekFromFinish();
                    default:
                        return null;
                }

                // Shared by the Bartender and Syranex workstation pages; when registration is
                // disabled, the page before them was an install step and Back is not offered.
                InstallerPage? peekFromBartenderInstall()
                {
                    if (ShowRegistrationPage)
                    {
                        return InstallerPage.Register;
                    }
                    return null; //No going back
                }

                // Mirrors peekFromRegistration: Finish goes back to the workstation or Bartender
                // page when one was shown, otherwise nowhere.
                InstallerPage? peekFromFinish()
                {
                    if (Oem == Vendor.Syranex)
                    {
                        return InstallerPage.SyranexWorkstationInstall;
                    }

                    if (SelectedPrinterInstallation.HasBartender)
                    {
                        return InstallerPage.BartenderInstall;
                    }

                    return null; //No going back
                }
            }
        }

        private Task InstallationTask { get; set; }

        /// <summary>
        /// Holds the latest MissingConnection page so PeekNextPage can read its ContinuePage; each
        /// visit to that step replaces it with a new one.
        /// </summary>
        private MissingConnectionViewModel MissingConnection { get; set; }

        #endregion

        #region Navigation

        /// <summary>
        /// resetViewModel forces the steps that support it to rebuild their cached view model;
        /// without it, returning to a step shows the same instance with its earlier state.
        /// </summary>
        public void NavigateToPage(InstallerPage page, bool resetViewModel = false)
        {
            Trace.Info($"Navigate to {page}. [Reset: {resetViewModel}]");

            //Tell any page which is navigating away that it is doing so
            if (CurrentPage is IPageViewModel activePage)
            {
                activePage.OnNavigateAway();
            }

            // Kept so that a MissingConnection page is told which step it was entered from.
            var previousPage = CurrentPageEnum;
            CurrentPageEnum = page;

            switch (CurrentPageEnum)
            {
                case InstallerPage.Select:
                    // A reset on Select disposes and clears the view models that depend on the
                    // chosen printer, so the next walk forward builds them for the new choice; the
                    // Select page keeps its instance.
                    if (resetViewModel)
                    {
                        SetupPrinter?.Dispose();
                        SetupPrinter = null;

                        ChooseComponents?.Dispose();
                        ChooseComponents = null;

                        PTCreateVersion?.Dispose();
                        PTCreateVersion = null;

                        InstallComponents?.Dispose();
                        InstallComponents = null;

                        TorlafenRegister?.Dispose();
                        TorlafenRegister = null;

                        Finish?.Dispose();
                        Finish = null;
                    }

                    if (SelectPrinter == null)
                    {
                        Trace.Info("Create new Select Printer Page");
                        SelectPrinter = Factory.NewSelectPrinters(ModelSelection, this);
                    }

                    CurrentPage = SelectPrinter;
                    break;

                case InstallerPage.Setup:
                    // Requires a selected printer; SelectedPrinter.Value throws
                    // InvalidOperationException when it has no value.
                    if (SetupPrinter == null || resetViewModel)
                    {
                        SetupPrinter?.Dispose();

                        Trace.Info($"Create new Setup Page - [Model: {SelectPrinter.SelectedPrinter.Value}]");
                        SetupPrinter = new SetupPrinterViewModel(SelectPrinter.SelectedPrinter.Value, this, Trace);
                    }

                    CurrentPage = SetupPrinter;
                    break;

                case InstallerPage.MissingConnection:
                    // A new page is built on every visit, from the manifest file object and the
                    // step it was entered from.
                    MissingConnection = new MissingConnectionViewModel(FileStore.GetManifestFileObject()
                                                                       , previousPage
                                                                       , this
                                                                       , Oem
                                                                       , ShutdownService
                                                                       , Trace
                                                                      );

                    // When that page's download completes, the manifest is parsed here, which
                    // makes peekFromSetup return Choose.
                    MissingConnection.DownloadComplete += (s, a) =>
                    {
                        Manifest = ManifestParser.ParseManifest(a);
                    };

                    CurrentPage = MissingConnection;
                    break;

                case InstallerPage.Choose:
                    if (ChooseComponents == null || resetViewModel)
                    {
                        // When coming from MissingConnection, that page is disposed as the flow
                        // moves on to Choose.
                        if (CurrentPage is MissingConnectionViewModel missingConnectionPage)
                        {
                            missingConnectionPage.Dispose();
                        }

                        ChooseComponents?.Dispose();
                        Trace.Info("Create new Choose Components Page");
                        // The installation info is rebuilt together with the Choose page, so a
                        // reset discards earlier component choices; every later step reads from
                        // this object.
                        SelectedPrinterInstallation = Factory.NewInstallationInfo(SelectPrinter.SelectedPrinter.Value, Priority, Manifest);
                        ChooseComponents = Factory.NewSelectComponentsForPrinter(SelectedPrinterInstallation, this);
                    }
                    CurrentPage = ChooseComponents;
                    break;

                case InstallerPage.PTCreateLicense:
                    CurrentPage = GetPTCreateSelectionPage(resetViewModel);
                    break;
                
                // Driver and software installation share one InstallComponents view model;
                // arriving here starts the driver install, and the returned task is stored, not
                // awaited.
                case InstallerPage.InstallDriver:
                    CurrentPage = GetInstallPage(resetViewModel);
                    InstallationTask = InstallComponents.InstallDriver();
                    break;

                case InstallerPage.SelectConnectionType:
                    CurrentPage = GetSelectConnectionTypePage();
                    break;
                
                // Created once; polling starts on every entry, including a return from the
                // connection type page.
                case InstallerPage.UsbPrinterInstallation:
                    if (UsbPrinterInstallation == null)
                    {
                        UsbPrinterInstallation = new InstallUsbDevicesViewModel(SelectedPrinterInstallation, this, Trace);
                    }
                    UsbPrinterInstallation.StartPolling();
                    CurrentPage = UsbPrinterInstallation;
                    break;

                case InstallerPage.NetworkPrinterInstallation:
                    {
                        if (NetworkPrinterInstallation == null)
                        {
                            NetworkPrinterInstallation = new InstallNetworkDevicesViewModel(SelectedPrinterInstallation.DriverComponent.Registration, this, Trace);
                        }

                        CurrentPage = NetworkPrinterInstallation;
                        break;
                    }
                // Reuses the InstallComponents page from the driver step when it exists, then
                // starts the software install on it.
                case InstallerPage.InstallSoftware:
                    CurrentPage = GetInstallPage(resetViewModel);
                    InstallationTask = InstallComponents.InstallSoftware();
                    break;

                case InstallerPage.Register:
                    CurrentPage = GetRegistrationPage(resetViewModel);
                    break;

                // Bartender and Syranex workstation pages are new instances on each visit and are
                // not kept in a property.
                case InstallerPage.BartenderInstall:
                    CurrentPage = new BarTenderInstallViewModel(SelectedPrinterInstallation.Model, this, Trace);
                    break;

                case InstallerPage.SyranexWorkstationInstall:
                    CurrentPage = new SyranexWorkstationInstallViewModel(this, Trace);
                    break;

                case InstallerPage.Finish:
                    CurrentPage = GetFinishPage(resetViewModel);
                    break;
            }

            // The incoming page is notified after CurrentPage has changed, so it is already the
            // displayed page.
            if (CurrentPage is IPageViewModel newPage)
            {
                newPage.OnNavigateTo();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no next step exists; the Next command's CanExecute
        /// uses the same check, so the button is normally disabled instead.
        /// </summary>
        public void NextPage(bool resetViewModel)
        {
            if (!PeekNextPage.HasValue)
            {
                throw new InvalidOperationException("There is no next page. Use `PeekNextPage()` to check.");
            }

            // The property is evaluated again here, so the target reflects state at the moment of
            // the call.
            var next = PeekNextPage.GetValueOrDefault();

            NavigateToPage(next, resetViewModel);
        }

        /// <summary>
        /// Same pattern as NextPage, using PeekPreviousPage.
        /// </summary>
        public void PreviousPage(bool resetViewModel)
        {
            if (!PeekPreviousPage.HasValue)
            {
                throw new InvalidOperationException("There is no next page. Use `PeekNextPage()` to check.");
            }

            var previous = PeekPreviousPage.GetValueOrDefault();

            NavigateToPage(previous, resetViewModel);
        }

        /// <summary>
        /// Finish is cached and rebuilt only when missing or on reset.
        /// </summary>
        private object GetFinishPage(bool resetViewModel)
        {
            if (Finish == null || resetViewModel)
            {
                Trace.Info("Create new Finish Page");
                Finish = new FinishViewModel(SelectedPrinterInstallation, ShutdownService, this, Trace);
            }

            return Finish;
        }

        /// <summary>
        /// Before a rebuild the old instance is disposed; the new one is built from the current
        /// SelectedPrinterInstallation.
        /// </summary>
        private object GetInstallPage(bool resetViewModel)
        {
            if (InstallComponents == null || resetViewModel)
            {
                InstallComponents?.Dispose();

                Trace.Info("Create new Install Components Page");

                InstallComponents = new InstallComponentsViewModel(SelectedPrinterInstallation, FileStore, Trace, this);
            }

            return InstallComponents;
        }

        /// <summary>
        /// The download result is checked first; on failure ManifestError is set and Manifest stays
        /// null, which routes Next from Setup to MissingConnection.
        /// </summary>
        private async Task GetManifest()
        {
            var result = await FileStore.GetManifestFileObject().ReceiveInLocalDirectoryAsync();
            if(!result.Result)
            {
                ManifestError = result.Error;
                Trace.Warning($"Manifest failed. [Error: {ManifestError}]");
                return;
            }
            
            // On success the result is treated as a FilePackage and handed to the parser, which
            // opens it as a file path.
            var manifestFile = result as FilePackage;

            Manifest = ManifestParser.ParseManifest(manifestFile);
            
            Trace.Info("Manifest downloaded and parsed successfully.");
        }

        /// <summary>
        /// Picks the first PTCreate component marked for install, which must be a
        /// PTCreateInformation; if it is another type, or if no such component exists,
        /// InvalidOperationException stops navigation.
        /// </summary>
        private object GetPTCreateSelectionPage(bool resetViewModel)
        {
            if (PTCreateVersion == null || resetViewModel)
            {
                PTCreateVersion?.Dispose();
                var install = SelectedPrinterInstallation.SoftwareComponents.FirstOrDefault(i => i.Title == SoftwareTitle.PTCreate && i.ShouldInstall);
                if (install != null)
                {
                    Trace.Info("Create new PTCreate Version select page");
                    PTCreateVersion = new PTCreateVersionViewModel(install as PTCreateInformation ?? throw new InvalidOperationException("PTCreate is defined as incorrect type"), this, Trace);
                }
                else
                {
                    throw new InvalidOperationException("Cannot go to PTCreate if PTCreate is not scheduled for install");
                }
            }

            return PTCreateVersion;
        }

        private object GetRegistrationPage(bool resetViewModel)
        {
            // Only Torlafen and Syranex have a registration page. Reaching Register with any
            // other vendor throws.
            switch (Oem)
            {
                case Vendor.Torlafen:
                    if (TorlafenRegister == null || resetViewModel)
                    {
                        Trace.Info("Create new Register Page");
                        TorlafenRegister = new TorlafenBackupRegisterViewModel(SelectedPrinterInstallation, this, WindowService, Trace);
                    }
                    return TorlafenRegister;
                case Vendor.Syranex:
                    if (SyranexRegister == null || resetViewModel)
                    {
                        Trace.Info("Creating new Syranex Registration Page");
                        SyranexRegister = new SyranexRegisterViewModel(SelectedPrinterInstallation, this, WindowService, Trace);
                    }

                    return SyranexRegister;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Created once and never reset, so a return from network installation keeps the earlier
        /// connection choice.
        /// </summary>
        private SelectPrinterInstallationViewModel GetSelectConnectionTypePage()
        {
            if(SelectConnectionType == null)
            {
                SelectConnectionType = new SelectPrinterInstallationViewModel(this, Trace);
            }
            return SelectConnectionType;
        }

        #endregion
    }
}
