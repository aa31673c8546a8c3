namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System.Threading.Tasks;
    using Torlafen.Common.UI.WPF.Command.Generic;
    using Torlafen.WEB;
    using Xunit;

    /// <summary>Job 4 (and job 3's way there): the store has no manifest, so Setup leads to MissingConnection.</summary>
    public class MissingConnectionTests : WizardTest
    {
        private async Task<(ApplicationFlowViewModel Flow, MissingConnectionViewModel Page)> OpenMissingConnection()
        {
            var flow = StartWizard(Vendor.Torlafen, PrinterModel.LX610);
            await WaitFor(() => flow.ManifestError == FileOperationError.FileNotFound);
            ((SelectPrinterViewModel)flow.CurrentPage).ConfirmSelectionCommand.Execute(null);
            ((SetupPrinterViewModel)flow.CurrentPage).SetupFinishedCommand.Execute(null);
            var page = Assert.IsType<MissingConnectionViewModel>(flow.CurrentPage);
            Assert.Equal(InstallerPage.Setup, page.ContinuePage);
            return (flow, page);
        }

        [Fact]
        public async Task RetryFailsWithoutTheManifestAndGoesOnToChooseOnceItIsThere()
        {
            var (flow, page) = await OpenMissingConnection();
            var retry = (AsyncCommand<object, bool>)page.RetryCommand;

            Assert.False(await retry.ExecuteAsync(null));
            Assert.Equal(ActionState.Failed, page.RetryState);
            Assert.Same(page, flow.CurrentPage);

            WriteManifest(new[] { Driver(PrinterModel.LX610, "1.2.0.0") });
            Assert.True(await retry.ExecuteAsync(null));

            Assert.Equal(ActionState.Finished, page.RetryState);
            Assert.NotNull(flow.Manifest);
            Assert.IsType<ChooseComponentsViewModel>(flow.CurrentPage);
        }

        [Fact]
        public async Task CancelledRetryStaysAndCloseShutsDown()
        {
            var (flow, page) = await OpenMissingConnection();
            WriteManifest(new[] { Driver(PrinterModel.LX610, "1.2.0.0") });

            page.CancelCommand.Execute(null);
            Assert.False(await ((AsyncCommand<object, bool>)page.RetryCommand).ExecuteAsync(null));

            Assert.Equal(ActionState.Cancelled, page.RetryState);
            Assert.Null(flow.Manifest);
            Assert.Same(page, flow.CurrentPage);
            page.CloseCommand.Execute(null);
            Assert.Equal(1, Shutdowns);
        }
    }
}
