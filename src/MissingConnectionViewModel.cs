using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;
using Torlafen.Common.UI.WPF.Command.Generic;
using Torlafen.WEB;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// A class to manage a process where a user is unable to communicate with the web to receive installation
    /// files.
    /// </summary>
    public class MissingConnectionViewModel: ViewModelBase, IDisposable
    {
        private ActionState _retryState;

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public MissingConnectionViewModel(IFileStoreObject retryFileObject,
            InstallerPage continuePage,
            INavigatePages pageNavigator,
            Vendor oem,
            IShutdownApplication shutdownSource,
            ITrace trace)
        {
            RetryFileObject = retryFileObject;
            PageNavigator = pageNavigator;
            ContinuePage = continuePage;
            Oem = oem;
            ShutdownSource = shutdownSource;
            Trace = trace;
            // Retry is disabled while a retry is running. RetryState raises the refresh for it.
            RetryCommand = new AsyncCommand<object, bool>(this.Retry, obj => RetryState != ActionState.InProgress);
            // Cancel has no CanExecute condition, so it is always enabled.
            CancelCommand = new RelayCommand(obj => this.Cancel());
            CloseCommand = new RelayCommand(obj => this.Shutdown(), obj => RetryState != ActionState.InProgress);
        }

        /// <summary>
        /// Invokes when the retry operation finishes successfully.
        /// </summary>
        public event EventHandler<FilePackage> DownloadComplete;

        /// <summary>
        /// Renewed at the start of every retry, so a cancel stops only the running retry.
        /// </summary>
        private CancellationTokenSource CancelSource { get; set; } = new CancellationTokenSource();
        /// <summary>
        /// Gets the vendor branding to present to the user.
        /// </summary>
        public Vendor Oem { get; }

        /// <summary>
        /// Gets the <see cref="InstallerPage"/> to return to after the missing connection is corrected.
        /// </summary>
        public InstallerPage ContinuePage { get; }

        /// <summary>
        /// Gets a reference to the service that navigates pages back and forth.
        /// </summary>
        private INavigatePages PageNavigator { get; }

        /// <summary>
        /// Gets a reference to the file object that requires a retry.
        /// </summary>
        private IFileStoreObject RetryFileObject { get; }

        /// <summary>
        /// Gets a reference to the object responsible for application shutdown.
        /// </summary>
        private IShutdownApplication ShutdownSource { get; }

        /// <summary>
        /// Gets a reference to the tracker.
        /// </summary>
        private ITrace Trace { get; }

        /// <summary>
        /// Gets the cancel command that stops a running retry.
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Gets the <see cref="ICommand"/> for closing the application early.
        /// </summary>
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Gets the retry command that performs retries.
        /// </summary>
        public ICommand RetryCommand { get; }
        
        /// <summary>
        /// Releases resources in this instance.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1816:Dispose methods should call SuppressFinalize", Justification = "Lightweight ViewModel")]
        public void Dispose()
        {
            // Detaches all DownloadComplete subscribers. Nothing else is released.
            DownloadComplete = null;
        }
        
        /// <summary>
        /// Gets or sets the retry state.
        /// </summary>
        public ActionState RetryState
        {
            get => _retryState;
            set
            {
                _retryState = value;
                OnPropertyChanged(nameof(RetryState));
                // Each state change re-queries both commands, because their CanExecute depends on
                // RetryState.
                RetryCommand.RaiseCanExecuteChanged();
                CloseCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Performs the cancel requested by the caller.
        /// </summary>
        private void Cancel()
        {
            Trace.Info($"Cancelling retry operation. [Initial: {RetryFileObject.InitialLocation}]");
            CancelSource.Cancel();
        }

        /// <summary>
        /// Starts the retry operation.
        /// </summary>
        private async Task<bool> Retry(object obj)
        {
            Trace.Info($"Retrying file operation. [InitialLocation: {RetryFileObject.InitialUri}]");
            this.RetryState = ActionState.InProgress;
            this.CancelSource = new CancellationTokenSource();
            try
            {
                // Null operations mean no progress is reported during the retry.
                var res = await this.RetryFileObject.ReceiveInLocalDirectoryAsync(null, null, this.CancelSource.Token);
                if (res.Result)
                {
                    Trace.Info($"Retry file operation success. [FinalLocation: {res.FilePath}]");
                    RetryState = ActionState.Finished;
                    // Subscribers get the package before navigation leaves this page.
                    this.DownloadComplete?.Invoke(this, res);
                    PageNavigator.NextPage(false);
                }
                else
                {
                    Trace.Warning($"Retry file operation failure. [Error: {res.Error}]");
                    RetryState = ActionState.Failed;
                }

                // Exceptions other than a cancel are not caught here and reach the caller.
                return res.Result;
            }
            catch (OperationCanceledException)
            {
                Trace.Warning("Retry file operation cancelled.");
                // A cancel sets the state to Cancelled, not Failed, which re-enables Retry and
                // Close.
                this.RetryState = ActionState.Cancelled;
                return false;
            }
        }

        /// <summary>
        /// Shuts down the app.
        /// </summary>
        private void Shutdown()
        {
            Trace.Info("Shutting down application from missing connection.");
            ShutdownSource.Shutdown();
        }
    }
}
