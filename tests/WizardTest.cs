namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Torlafen.Installer.Manifest;
    using Torlafen.WEB;
    using Xunit;

    /// <summary>
    /// Base of the tests that drive the wizard as the application joins it: the flow view model with
    /// the view model factory, the manifest parser and the stand-in file store of the test's home.
    /// </summary>
    public abstract class WizardTest : StubsHomeTest, IShutdownApplication
    {
        protected int Shutdowns { get; private set; }

        public void Shutdown() => Shutdowns++;

        /// <summary>The flag StartWizard hands the flow (false unless a test sets it).</summary>
        protected bool ShowRegistrationPage { get; set; }

        /// <summary>The store StartWizard hands the flow (the stand-in's own unless a test sets another).</summary>
        protected IFileStore Store { get; set; }

        protected ApplicationFlowViewModel StartWizard(Vendor oem, params PrinterModel[] models)
            => new ApplicationFlowViewModel(new ViewModelFactory(Trace), ShowRegistrationPage, new ManifestFileParser(), this, models,
                VersionPriority.Release, oem, new NullWindowService(), Trace, Store ?? CreateFileStore());

        /// <summary>Starts the wizard on one model and goes on to the Choose page once the manifest is loaded.</summary>
        protected async Task<ApplicationFlowViewModel> OpenChoose(Vendor oem, PrinterModel model)
        {
            var flow = StartWizard(oem, model);
            await WaitFor(() => flow.Manifest != null);
            ((SelectPrinterViewModel)flow.CurrentPage).ConfirmSelectionCommand.Execute(null);
            (flow.CurrentPage as SetupPrinterViewModel)?.SetupFinishedCommand.Execute(null);
            Assert.IsType<ChooseComponentsViewModel>(flow.CurrentPage);
            return flow;
        }

        /// <summary>Writes the store's manifest.json: driver entries, then software entries.</summary>
        protected void WriteManifest(object[] drivers, params object[] software) => WriteStoreJson("manifest.json", new { drivers, software });

        protected static object Driver(PrinterModel model, string version)
            => new { model = model.ToString(), version, driverName = "Torlafen " + model, infName = InfName(model), hardwareId = @"USBPRINT\Torlafen" + model, beta = false };

        protected static string InfName(PrinterModel model) => model.ToString().ToLowerInvariant() + ".inf";

        protected static object Software(SoftwareTitle title, string version, bool required, bool beta = false)
            => new { title = title.ToString(), version, required, beta };

        /// <summary>Writes the installed programs (programs.json): pairs of program name and version.</summary>
        protected void WriteInstalled(params string[] namesAndVersions)
        {
            var programs = Enumerable.Range(0, namesAndVersions.Length / 2).ToDictionary(i => namesAndVersions[2 * i], i => new { Version = namesAndVersions[2 * i + 1] });
            File.WriteAllText(Path.Combine(Home, "programs.json"), JsonConvert.SerializeObject(programs));
        }
    }
}
