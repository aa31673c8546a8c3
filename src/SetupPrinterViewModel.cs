/*
 * Shows the setup step for one printer model. From here the user can open that model's downloads
 * page in the default browser, go back to the previous page, or go on after reporting that setup
 * is finished. The downloads location is looked up once from the model when the view model is
 * built.
 */
namespace Torlafen.Installer.Application.ViewModel
{
    using System;
    using System.Windows.Input;

    using Torlafen.Common.Logging;
    using Torlafen.Common.UI.WPF;
    using Torlafen.Common.UI.WPF.Command;

    /// <summary>
    /// View model for handling user interaction needed before continuing with driver install.
    /// </summary>
    public class SetupPrinterViewModel : ViewModelBase
    {
        /// <summary>Initializes a new instance of the <see cref="SetupPrinterViewModel"/> class.</summary>
        /// <param name="model">The printer model being installed.</param>
        /// <param name="pages">
        /// The page navigator to use for pseudo-step navigation, i.e. executing the page for a
        /// step without changing the installer state.
        /// </param>
        /// <param name="trace">For tracing.</param>
        public SetupPrinterViewModel(PrinterModel model, INavigatePages pages, ITrace trace)
        {
            this.Model = model;
            this.PageNavigator = pages;
            this.Trace = trace;

            // Return and SetupFinished take the command parameter directly and ignore it.
            this.ReturnCommand = new RelayCommand(this.Return);
            this.SetupFinishedCommand = new RelayCommand(this.SetupFinished);

            // Computed once here, so for LX610 the culture check uses the culture current at
            // construction. A model missing from the switch throws ArgumentOutOfRangeException,
            // and the view model is then not created. LX500 and LX500c share one location.
            this.DownloadsPageLocation = SetupPrinterViewModel.GetDownloadsPageLocation(this.Model);
            this.OpenDownloadsPageCommand = new RelayCommand(_ => this.OpenDownloadsPage());
        }

        /// <summary>Gets the printer being installed.</summary>
        public PrinterModel Model { get; }

        /// <summary>Gets the page navigation service setup during previous page selection.</summary>
        public INavigatePages PageNavigator { get; }

        /// <summary>Gets the trace used in this viewmodel.</summary>
        public ITrace Trace { get; }

        /// <summary>
        /// Gets the command to open the downloads page for the printer used by this view model.
        /// </summary>
        public ICommand OpenDownloadsPageCommand { get; }

        /// <summary>Gets the command to return to printer selection page.</summary>
        public ICommand ReturnCommand { get; }

        /// <summary>Gets the command to notify this view model that setup is finished.</summary>
        public ICommand SetupFinishedCommand { get; }

        /// <summary>Gets the place on the web the downlads are hosted at.</summary>
        public string DownloadsPageLocation { get; }

        /// <summary>Gets the location string for downloads page for a printer model.</summary>
        /// <param name="model">The model to provide strings for.</param>
        /// <returns>The location string for the passed model.</returns>
        private static string GetDownloadsPageLocation(PrinterModel model)
        {
            // string as <host>/<postfix>
            return model switch
            {
                PrinterModel.Catalyst => "printer-vendor.example/CatalystDownloads",
                PrinterModel.Eddie => "printer-vendor.example/EddieDownloads",
                PrinterModel.IP60 => "printer-vendor.example/ip60downloads",
                PrinterModel.LX500 => "printer-vendor.example/lx500downloads",
                PrinterModel.LX500c => "printer-vendor.example/lx500downloads",
                PrinterModel.LX600 => "printer-vendor.example/lx600downloads",
                PrinterModel.LX610 => (IsJapaneseApplication()) ? "jp-vendor.example/support" : "printer-vendor.example/lx610downloads",
                PrinterModel.LX910 => "printer-vendor.example/lx910downloads",
                PrinterModel.LX3000 => "printer-vendor.example/LX3000Downloads",
                PrinterModel.iColor200 => "color-vendor.example/products/model200",
                PrinterModel.iColor250 => "color-vendor.example/products/model250",
                PrinterModel.DrupaTablet => "todo",
                PrinterModel.FX1 => "todo",

                // known unknowns
                _ => throw new ArgumentOutOfRangeException(nameof(model)),
            };
        }

        /// <summary>
        /// An exact match on the culture name ja-JP, so the neutral ja culture does not count.
        /// </summary>
        private static bool IsJapaneseApplication()
        {
            return System.Globalization.CultureInfo.CurrentCulture.Name == "ja-JP";
        }

        /// <summary>
        /// Starts a process with the downloads page for able-to-be-installed printer. If the process
        /// failed to start, logs a warning.
        /// </summary>
        private void OpenDownloadsPage()
        {
            // The stored locations carry no scheme or www prefix, so both are added here before
            // logging and opening.
            var downloadsWeb = @"https://www." + this.DownloadsPageLocation;

            this.Trace.Info($"Opening setup instructions web resource. [Uri: {downloadsWeb}]");

            // On .NET Framework, Process.Start with a URL goes through the shell, which opens the
            // default handler. It can return null when no new process is started, for example when
            // a browser that is already running takes the request, so null is only logged as a
            // warning.
            var browserProcess = System.Diagnostics.Process.Start(downloadsWeb);
            if (browserProcess is null)
            {
                this.Trace.Warning($"Failed to open instructions web resource. [Uri: {downloadsWeb}]");
            }
        }

        /// <summary>
        /// Changes the installer state to the previous page, which is SelectPrinters if setup
        /// instructions are needed, otherwise choose install components if not. This method is only
        /// linked to the SetupPrinterViewModel.ReturnCommand and is only valid when setup
        /// instructions (i.e. license file(s)) are needed and user selected a printer that does not
        /// have a license set or added yet.
        /// </summary>
        /// <param name="_">Unused command parameter.</param>
        private void Return(object _)
        {
            // true asks the navigator to reset this page when moving back, unlike the forward move
            // below.
            this.PageNavigator.PreviousPage(true);
        }

        /// <summary>
        /// Changes the installer state to the choose components page.
        /// </summary>
        /// <param name="_">The unused command parameter.</param>
        private void SetupFinished(object _)
        {
            // false keeps the current state when moving forward.
            this.PageNavigator.NextPage(false);
        }
    }
}
