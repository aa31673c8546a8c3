namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Newtonsoft.Json.Linq;
    using Torlafen.Common.UI.WPF.Command.Generic;
    using Torlafen.Installer.Manifest;
    using Xunit;

    /// <summary>
    /// The serial-number register pages as the wizard opens them, and the
    /// registration form. The test is the pages' navigator and window service; every test ends
    /// with no serial poll running.
    /// </summary>
    public class RegistrationTests : PrintTest, INavigatePages, IWindowService
    {
        private readonly Queue<Func<SerialNumberEntryViewModel, bool?>> _dialogs = new Queue<Func<SerialNumberEntryViewModel, bool?>>();
        private int _nextPages;

        /// <summary>Leaving stops the poll, coming back restarts it; an invalid serial ends it with none, a valid one is taken.</summary>
        [Theory]
        [InlineData(Vendor.Torlafen)]
        [InlineData(Vendor.Syranex)]
        public async Task RegisterPagePollsTheFirstOnlinePrinterWhileShown(Vendor oem)
        {
            WriteSmallLan(Printer(usb: true, network: false, online: false));
            var flow = OpenRegisterPage(oem);
            dynamic page = flow.CurrentPage;
            Func<bool> polling = () => page.IsPollingForSerialNumber;
            Assert.True(polling());

            flow.NavigateToPage(InstallerPage.SyranexWorkstationInstall);
            await WaitFor(() => !polling());

            WriteSmallLan(Printer("01234567AB", usb: true, network: false));
            flow.NavigateToPage(InstallerPage.Register);
            Assert.Same(page, flow.CurrentPage);
            Assert.True(polling());
            await WaitFor(() => !polling());
            Assert.Null(page.SerialNumber);
            Assert.False(page.CopySerialNumberCommand.CanExecute(null));

            WriteSmallLan(Printer(usb: true, network: false));
            flow.NavigateToPage(InstallerPage.Register);
            await WaitFor(() => !polling());
            Assert.Equal("0123456789", page.SerialNumber);
            // Copy (clipboard) and the web page (shell) are followed through the code, not run.
            Assert.True(page.CopySerialNumberCommand.CanExecute(null));
        }

        /// <summary>Manual entry stops the poll; a busy printer gives no serial and a cancelled dialog resumes the poll; refreshed and then typed is taken.</summary>
        [Theory]
        [InlineData(Vendor.Torlafen)]
        [InlineData(Vendor.Syranex)]
        public async Task ManualEntryRefreshesFromThePrinterOrTakesTheTypedSerial(Vendor oem)
        {
            WriteSmallLan(Printer(busy: true));
            var flow = OpenRegisterPage(oem);
            dynamic page = flow.CurrentPage;
            Func<bool> polling = () => page.IsPollingForSerialNumber;
            _dialogs.Enqueue(entry => Refresh(entry, polling) == ActionState.Failed ? false : throw new Xunit.Sdk.XunitException("Busy printer gave a serial."));
            _dialogs.Enqueue(entry =>
            {
                Assert.Equal(ActionState.Finished, Refresh(entry, polling));
                Assert.Equal("0123456789", entry.SerialNumber_Editing);
                entry.SerialNumber_Editing = "9876543210";
                return true;
            });

            ICommand manual = page.OpenManualSerialEntryCommand;
            manual.Execute(null);
            Assert.True(polling());
            Assert.Null(page.SerialNumber);

            WriteSmallLan(Printer());
            manual.Execute(null);
            Assert.Empty(_dialogs);
            Assert.Equal("9876543210", page.SerialNumber);
            Assert.False(polling());
        }

        /// <summary>Form from the store's definitions, family from the model, serial polled in; refused, then accepted.</summary>
        [Fact]
        public async Task RegistrationFormGoesOnOnceTheRequiredFieldsAreFilled()
        {
            WriteSmallLan(Printer(usb: true, network: false));
            WriteDefinitions();
            var register = new TorlafenRegisterViewModel(CreateInfo(), CreateFileStore(), this, this, Trace);
            Assert.True(await ((AsyncCommand<object, bool>)register.StartBuildingCommand).ExecuteAsync(null));
            var form = register.TorlafenRegistrationBuilder;
            Assert.Equal("Label printers", form.ProductFamily_Selected.ProductFamilyName);
            Assert.Equal("LX_Printer", form.Printer_Selected);
            await WaitFor(() => form.SerialNumber.Value == "0123456789");
            Assert.False(form.IsPollingForSerialNumber);
            foreach (var field in new[] { form.Name_First, form.Name_Last, form.Address_Line1, form.Address_DistrictCity, form.Address_StateProvince, form.Address_PostalCode, form.Address_Country })
            {
                field.Value = "x";
            }

            Assert.False(await Submit(register));
            Assert.Equal(0, register.RegistrationPage);
            Assert.True(form.Email.HasErrors);
            Assert.Equal(ZohoErrorType.MissingRequired, form.Email.ErrorValue);
            Assert.False(form.Name_First.HasErrors || form.SerialNumber.HasErrors || form.Company.HasErrors);
            Assert.Equal(0, _nextPages);
            Assert.False(File.Exists(Path.Combine(Home, "registrations.json")));

            form.Email.Value = "a@b.example";
            Assert.True(await Submit(register));
            Assert.Equal(1, _nextPages);
            var record = Assert.Single(JArray.Parse(File.ReadAllText(Path.Combine(Home, "registrations.json"))));
            Assert.Equal("0123456789", (string)record["fields"]["SerialNumber"]);
            Assert.Equal("Label printers", (string)record["fields"]["ProductFamily"]);
        }

        /// <summary>Without definitions in the store the form is not built and may be tried again; Skip stops the poll and goes on.</summary>
        [Fact]
        public async Task SkipStopsTheSerialPollAndGoesOn()
        {
            WriteSmallLan();
            var register = new TorlafenRegisterViewModel(CreateInfo(), CreateFileStore(), this, this, Trace);
            var build = (AsyncCommand<object, bool>)register.StartBuildingCommand;
            Assert.False(await build.ExecuteAsync(null));
            Assert.True(build.CanExecute(null));

            WriteDefinitions();
            Assert.True(await build.ExecuteAsync(null));
            var form = register.TorlafenRegistrationBuilder;
            Assert.True(form.IsPollingForSerialNumber);
            register.GoToOptionalCommand.Execute(null);
            register.SkipRegistrationCommand.Execute(null);
            Assert.Equal(1, _nextPages);
            await WaitFor(() => !form.IsPollingForSerialNumber);
            Assert.Null(form.SerialNumber.Value);
        }

        ICommand INavigatePages.NextPageCommand => null;

        ICommand INavigatePages.PreviousPageCommand => null;

        InstallerPage? INavigatePages.PeekNextPage => null;

        InstallerPage? INavigatePages.PeekPreviousPage => null;

        void INavigatePages.NextPage(bool resetViewModel) => _nextPages++;

        void INavigatePages.PreviousPage(bool resetViewModel) => throw new InvalidOperationException();

        bool? IWindowService.DisplayModalViewModel(object viewmodelInstance) => _dialogs.Dequeue()((SerialNumberEntryViewModel)viewmodelInstance);

        void IWindowService.DisplayModelessViewModel(object viewmodelInstance) => throw new InvalidOperationException();

        /// <summary>The wizard on the register page of the vendor, this test being its window service.</summary>
        private ApplicationFlowViewModel OpenRegisterPage(Vendor oem)
        {
            var flow = new ApplicationFlowViewModel(new ViewModelFactory(Trace), true, new ManifestFileParser(), null, new[] { PrinterModel.LX_Printer },
                                                    VersionPriority.Release, oem, this, Trace, null);
            flow.SelectedPrinterInstallation = CreateInfo();
            flow.NavigateToPage(InstallerPage.Register);
            return flow;
        }

        /// <summary>In the dialog: once the page's poll has ended, refresh from the printer as the button does.</summary>
        private static ActionState Refresh(SerialNumberEntryViewModel entry, Func<bool> polling)
        {
            WaitFor(() => !polling()).GetAwaiter().GetResult();
            ((AsyncCommand<object, bool>)entry.RefreshFromPrinterCommand).ExecuteAsync(null).GetAwaiter().GetResult();
            return entry.RefreshSerialNumberState;
        }

        /// <summary>Submit, as the optional page offers it.</summary>
        private static Task<bool> Submit(TorlafenRegisterViewModel register)
        {
            register.GoToOptionalCommand.Execute(null);
            Assert.True(register.SubmitRegistrationCommand.CanExecute(null));
            return ((AsyncCommand<object, bool>)register.SubmitRegistrationCommand).ExecuteAsync(null);
        }

        /// <summary>The first family does not list the model; the second does.</summary>
        private void WriteDefinitions() => WriteStoreJson("ProductDefinitions.json", new
        {
            families = new[]
            {
                new { name = "Tag printers", printers = new[] { "LX610" }, industries = new[] { "Retail" } },
                new { name = "Label printers", printers = new[] { "LX610", "LX_Printer" }, industries = new[] { "Food" } },
            },
        });
    }
}
