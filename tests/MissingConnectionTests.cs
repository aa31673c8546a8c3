/*
 * Checks the page shown when Setup ends without a manifest. Its Retry loads the manifest once it
 * is in the store and moves to the choose page, Cancel stops a running retry, and Close shuts the
 * application down. GatedStore holds the manifest download at a task the test opens, so Cancel can
 * be executed while a retry is still waiting inside the store.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Torlafen.Common.UI.WPF.Command.Generic;
    using Torlafen.WEB;
    using Xunit;

    /// <summary>The store has no manifest, so Setup leads to MissingConnection.</summary>
    public class MissingConnectionTests : WizardTest
    {
        /// <summary>
        /// No manifest is written, so the load fails with FileNotFound before the printer is
        /// confirmed; finishing setup then lands on the page, whose continue page is Setup.
        /// </summary>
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
            // The cast gives ExecuteAsync, so the test can await the retry's result instead of
            // firing Execute.
            var retry = (AsyncCommand<object, bool>)page.RetryCommand;

            // Without the manifest the retry fails and the page stays current.
            Assert.False(await retry.ExecuteAsync(null));
            Assert.Equal(ActionState.Failed, page.RetryState);
            Assert.Same(page, flow.CurrentPage);

            // The same command succeeds once the manifest exists, with no other reset in between.
            WriteManifest(new[] { Driver(PrinterModel.LX610, "1.2.0.0") });
            Assert.True(await retry.ExecuteAsync(null));

            Assert.Equal(ActionState.Finished, page.RetryState);
            Assert.NotNull(flow.Manifest);
            Assert.IsType<ChooseComponentsViewModel>(flow.CurrentPage);
        }

        [Fact]
        public async Task CancelStopsTheRunningRetryCloseShutsDownAndTheNextRetryGoesOn()
        {
            var store = new GatedStore(CreateFileStore());
            // Set before the wizard starts so every manifest download goes through the gate; while
            // Gate is completed, as by default, it passes straight through.
            Store = store;
            var (flow, page) = await OpenMissingConnection();
            var retry = (AsyncCommand<object, bool>)page.RetryCommand;
            WriteManifest(new[] { Driver(PrinterModel.LX610, "1.2.0.0") });

            var open = new TaskCompletionSource<bool>();
            // From here the next manifest download waits on open, so the retry is still running
            // while Close and Cancel are tried.
            store.Gate = open.Task;
            var running = retry.ExecuteAsync(null);
            Assert.False(page.CloseCommand.CanExecute(null));
            page.CancelCommand.Execute(null);
            // The download is let through only after Cancel, and the manifest is in the store, yet
            // the retry ends Cancelled with no manifest loaded.
            open.SetResult(true);
            Assert.False(await running);

            Assert.Equal(ActionState.Cancelled, page.RetryState);
            Assert.Null(flow.Manifest);
            Assert.Same(page, flow.CurrentPage);
            page.CloseCommand.Execute(null);
            // Shutdowns counts shutdown requests; Close on this page makes exactly one.
            Assert.Equal(1, Shutdowns);

            // Gate is now complete, and the earlier cancel does not carry over: this retry goes on
            // to the choose page.
            Assert.True(await retry.ExecuteAsync(null));
            Assert.IsType<ChooseComponentsViewModel>(flow.CurrentPage);
        }

        /// <summary>The stand-in store, whose manifest downloads first wait for <see cref="Gate"/>.</summary>
        private sealed class GatedStore : IFileStore, IFileStoreObject
        {
            private readonly IFileStore store;

            internal GatedStore(IFileStore store) => this.store = store;

            /// <summary>
            /// Completed by default, so downloads pass until a test sets an unfinished task.
            /// </summary>
            internal Task Gate { get; set; } = Task.CompletedTask;

            /// <summary>
            /// These three forward to the wrapped store's manifest object on every read.
            /// </summary>
            public string InitialLocation => store.GetManifestFileObject().InitialLocation;

            public Uri InitialUri => store.GetManifestFileObject().InitialUri;

            public FileOperationsRequired FileOperationsRequired => store.GetManifestFileObject().FileOperationsRequired;

            public IFileStoreObject CreateFileStoreObject(string fileName) => store.CreateFileStoreObject(fileName);

            public IFileStoreObject GetDriverUpdateObject(PrinterModel model, Version version) => store.GetDriverUpdateObject(model, version);

            public IFileStoreObject GetSoftwareUpdateObject(SoftwareTitle title, Version version) => store.GetSoftwareUpdateObject(title, version);

            /// <summary>
            /// Returns itself so manifest downloads come through the gate, while driver, software
            /// and other files go straight to the wrapped store.
            /// </summary>
            public IFileStoreObject GetManifestFileObject() => this;

            public async Task<FilePackage> ReceiveInLocalDirectoryAsync(IProgress<DownloadProgress> downloadProgress = null, IProgress<ExtractProgress> extractProgress = null, CancellationToken token = default)
            {
                // The token is not watched while waiting here; it is passed on only after the gate
                // opens, so a cancel during the wait can act only then.
                await Gate;
                return await store.GetManifestFileObject().ReceiveInLocalDirectoryAsync(downloadProgress, extractProgress, token);
            }
        }
    }
}
