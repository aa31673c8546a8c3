using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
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
    /// A view model to manage running installers based on a mapping of installation information to
    /// installers.
    /// </summary>
    public class InstallComponentsViewModel : ViewModelBase
    {
        private IEnumerable<IInstallAndVerify> _installerCollection;
        private IInstallAndVerify _selectedInstaller;
        
        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public InstallComponentsViewModel(IPrinterInstallationInfo info,
            IFileStore fileStore,
            ITrace trace,
            INavigatePages pages)
        {
            Info = info;
            FileStore = fileStore;
            Trace = trace;
            PageNavigator = pages;

            // The driver installer exists only if the driver was selected. DriverInstaller is null
            // otherwise, and the code below must allow for that.
            if (Info.DriverComponent.ShouldInstall)
            {
                DriverInstaller = new DriverInstallerViewModel(Info, FileStore, trace);
            }

            // The selection is taken once, at construction. Toggling ShouldInstall later does not
            // add or remove installers.
            SoftwareInstallers = Info.SoftwareComponents.Where(s => s.ShouldInstall)
                .Select(s => new SoftwareInstallerViewModel(s, FileStore, Trace))
                .ToList();

            AllInstallers = new List<IInstallAndVerify>();
            if (DriverInstaller != null)
            {
                // Append returns a new sequence, so the result must be assigned back.
                AllInstallers = AllInstallers.Append(DriverInstaller);
            }

            // Concat captures the list held by SoftwareInstallers at this moment. Assigning a new
            // collection later does not change AllInstallers.
            AllInstallers = AllInstallers.Concat(SoftwareInstallers);

            // Cancel is only possible while an install runs and a token source exists.
            this.CancelCommand = new RelayCommand(obj => this.Cancel(), obj => Installing && this.TokenSource != null);
            // Retry is offered only when nothing runs and the most recent sequence has not been
            // fully verified.
            this.RetryCommand = new AsyncCommand<object, bool>(async obj => await RetryAsync(), _ => !Installing && HasSequenceFailed());
        }

        /// <summary>
        /// Command to cancel the installation of a driver or software.
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Gets the <see cref="IFileStore"/> used to reference where to download installers from.
        /// </summary>
        public IFileStore FileStore { get; }
        
        /// <summary>
        /// Gets the printer installation info.
        /// </summary>
        public IPrinterInstallationInfo Info { get; }

        /// <summary>
        /// Describes the next page.
        /// </summary>
        public InstallerPage NextPage => PageNavigator.PeekNextPage.Value;

        /// <summary>
        /// Command to install the software of a printer if enabled.
        /// </summary>
        public IAsyncCommand InstallSoftwareCommand { get; }

        /// <summary>
        /// Command to retry the installation of a driver or software.
        /// </summary>
        public ICommand RetryCommand { get; }

        /// <summary>
        /// Gets or sets the currently selected installer(s).
        /// </summary>
        public IEnumerable<IInstallAndVerify> SoftwareInstallers
        {
            get => _installerCollection;
            set
            {
                _installerCollection = value;
                OnPropertyChanged(nameof(SoftwareInstallers));
            }
        }

        /// <summary>
        /// Gets the combined collection of all installers into a single collection.
        /// </summary>
        public IEnumerable<IInstallAndVerify> AllInstallers { get; }

        /// <summary>
        /// Gets the driver installer collection.
        /// </summary>
        public DriverInstallerViewModel DriverInstaller { get; }

        /// <summary>
        /// Gets a flag indicating if the driver install has successfully completed if required.
        /// </summary>
        public bool DriverInstallSuccess => DriverInstaller?.IsVerified ?? true;

        /// <summary>
        /// Gets a flag indicating if the software install has successfully completed if required.
        /// </summary>
        public bool SoftwareInstallSuccess => SoftwareInstallers.All(s => s.IsVerified);

        /// <summary>
        /// Gets a flag indicating whether the current sequence is the driver installation.
        /// </summary>
        private bool IsDriverSequence { get; set; }

        /// <summary>
        /// Gets the page navigation object.
        /// </summary>
        public INavigatePages PageNavigator { get; }

        /// <summary>
        /// Gets or sets a reference to the currently running installer.
        /// </summary>
        public IInstallAndVerify SelectedInstaller
        {
            get => _selectedInstaller;
            set
            {
                _selectedInstaller = value;
                OnPropertyChanged(nameof(SelectedInstaller));
            }
        }

        /// <summary>
        /// Gets a flag indicating if this view is in the installation process.
        /// </summary>
        private bool Installing { get; set; }


        /// <summary>
        /// Gets the <see cref="ITrace"/> to track informal operations. 
        /// </summary>
        public ITrace Trace { get; }

        /// <summary>
        /// Gets or sets the underlying cancellation token source for the current operation.
        /// Could be a driver installation or software installation.  Only one can be active at a time.
        /// </summary>
        private CancellationTokenSource TokenSource { get; set; }

        /// <summary>
        /// Manages the driver install operation.
        /// </summary>
        /// <returns>A boolean indicating if the driver was installed successfully.</returns>
        public async Task<bool> InstallDriver()
        {
            // A fresh token source for each run, so a cancel from an earlier run does not affect
            // the retry.
            TokenSource = new CancellationTokenSource();
            Installing = true;
            SetSequence(true);
            SelectedInstaller = DriverInstaller;

            try
            {
                // If DriverInstaller is null, the call throws inside the try block and the general
                // catch returns false.
                if (await DriverInstaller.InstallAndVerify(TokenSource.Token))
                {
                    Trace.Info($"Driver Installation succeeded. [Installer: {SelectedInstaller}]");
                    // Navigation happens only on success. A failure leaves the page open for
                    // Retry.
                    InstallationFinished();
                    return true;
                }
                else
                {
                    Trace.Info($"Driver Installation failed. [Installer: {SelectedInstaller}]");
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                Trace.Warning("Driver installation cancelled");
                return false;
            }
            catch (Exception e)
            {
                Trace.Warning(e.Handled("Unexpected exception in driver installation."));
                return false;
            }
            finally
            {
                // Cancel and Retry are re-queried after every outcome, including a cancel or an
                // exception.
                Installing = false;
                RetryCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Manages the software installation process.
        /// </summary>
        public async Task<bool> InstallSoftware()
        {
            // A fresh token source for each run. The previous one is replaced, not disposed.
            TokenSource = new CancellationTokenSource();
            Trace.Verbose("Beginning software installation sequence");
            SetSequence(false);
            Installing = true;
            
            bool allSuccess = true;
            try
            {
                foreach (var installer in SoftwareInstallers)
                {
                    // Verified installers are skipped, so a retry reruns only the ones that failed
                    // or never ran.
                    if (installer.IsVerified)
                    {
                        // The installer is already verified and no operation required
                        continue;
                    }

                    SelectedInstaller = installer;

                    Trace.Info($"Starting Installation. [Installer: {SelectedInstaller}]");
                    try
                    {
                        // Marked as in progress before the call, so the state shows even if the
                        // installer throws before setting it.
                        installer.InstallerState = ActionState.InProgress;
                        if (await installer.InstallAndVerify(TokenSource.Token) == false)
                        {
                            Trace.Warning($"Installation failed. [Installer: {SelectedInstaller}]");
                            allSuccess = false;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Trace.Warning($"Software installation cancelled. [Installer: {SelectedInstaller}]");
                        // A cancel ends the whole sequence and the remaining installers are not
                        // attempted. The finally block still resets Installing.
                        return false;
                    }
                    catch (Exception e)
                    {
                        Trace.Warning(e.Handled(
                            $"Unexpected exception in software installation. [Installer: {SelectedInstaller}]"));
                        // Any other exception marks the run as failed but lets the loop go on to
                        // the next installer.
                        allSuccess = false;
                    }
                }
            }
            finally
            {
                Installing = false;
                RetryCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }

            // An empty installer list counts as success and navigates straight on.
            if (allSuccess == true)
            {
                Trace.Info("Software install success. Navigate to next page automatically");
                InstallationFinished();
                return true;
            }
            else
            {
                Trace.Info("Install failure(s).  Don't navigate to Registration page");
                return false;
            }
        }

        /// <summary>
        /// Performs the cancellation of the underlying <see cref="IInstallAndVerify.InstallAndVerify()"/>
        /// operation.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2201:Do not raise reserved exception types", Justification = "A serious failure in the workflow.")]
        private void Cancel()
        {
            Trace.Info("Installation Cancel requested.");
            if (TokenSource == null)
            {
                // A guard only. The command's CanExecute already requires a token source.
                throw new InvalidOperationException("Cannot cancel install when there is no token defined.");
            }

            TokenSource.Cancel();
        }

        /// <summary>
        /// Tells the outside world whether or not the driver or software installation failed given the
        /// current sequence.
        /// </summary>
        private bool HasSequenceFailed()
        {
            // DriverInstaller is null when no driver was selected, and then counts as verified.
            if (this.IsDriverSequence)
            {
               return !this.DriverInstallSuccess;
            }

            return !this.SoftwareInstallSuccess;
        }

        /// <summary>
        /// Sets the page to finish.
        /// </summary>
        private void InstallationFinished() => PageNavigator.NextPage(PageNavigator.PeekNextPage == InstallerPage.Finish);

        /// <summary>
        /// Retries installation of the sequence that fails.
        /// </summary>
        private async Task<bool> RetryAsync()
        {
            // A retry repeats whichever sequence ran last, as recorded by SetSequence.
            return this.IsDriverSequence ? await InstallDriver() : await InstallSoftware();
        }

        /// <summary>
        /// Sets the driver or software as the currently running sequence.  Only one can be active at a time.
        /// </summary>
        private void SetSequence(bool isDriver)
        {
            // Marks only the active group as running, so the view can tell the driver and software
            // groups apart.
            IsDriverSequence = isDriver;
            if (DriverInstaller != null)
            {
                DriverInstaller.IsRunningInSequence = isDriver;
            }
            foreach (var installer in SoftwareInstallers)
            {
                installer.IsRunningInSequence = !isDriver;
            }
        }
    }
}
