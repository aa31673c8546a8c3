using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Installer.Manifest;
using Torlafen.Installer.Implementations;
using Torlafen.Print;
using Torlafen.WEB;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// A view model for managing the installation of a driver.
    /// </summary>
    public class DriverInstallerViewModel: ViewModelBase, IInstallAndVerify
    {
        private ActionState _installerState;
        private bool _isRunningInSequence;
        private OperationHost _operations;
        private double _progressPercentage;

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public DriverInstallerViewModel(IPrinterInstallationInfo info, IFileStore fileStore, ITrace trace)
        {
            Info = info;
            FileStore = fileStore;
            Trace = trace;

            Trace.Verbose($"Creating installer for {info.Model} driver. [Version: {info.DriverComponent.Version}]");
        }

        /// <summary>
        /// Gets the file store for working with files.
        /// </summary>
        public IFileStore FileStore { get; }

        /// <summary>
        /// Gets the printer installation info.
        /// </summary>
        public IPrinterInstallationInfo Info { get; }

        /// <summary>
        /// Gets the <see cref="ITrace"/> tracking information.
        /// </summary>
        public ITrace Trace { get; }

        /// <summary>
        /// Gets the display on-screen driver hardware id.
        /// </summary>
        public string HardwareID => Info.DriverComponent.HardwareID;

        /// <summary>
        /// Gets or sets the installer state.
        /// </summary>
        public ActionState InstallerState
        {
            get => _installerState;
            set
            {
                _installerState = value;
                OnPropertyChanged(nameof(InstallerState));
            }
        }

        /// <summary>
        /// Gets or sets a flag indicating whether or not the installation is running within a sequence of
        /// installs.
        /// </summary>
        public bool IsRunningInSequence
        {
            get => _isRunningInSequence;
            set
            {
                _isRunningInSequence = value;
                OnPropertyChanged(nameof(IsRunningInSequence));
            }
        }

        /// <summary>
        /// Gets a flag is this installer is verified.
        /// </summary>
        public bool IsVerified { get; private set; }

        /// <summary>
        /// Gets or sets collection of progress bars.
        /// </summary>
        public OperationHost Operations
        {
            get => _operations;
            set
            {
                _operations = value;
                OnPropertyChanged(nameof(Operations));
            }
        }

        /// <summary>
        /// Gets or sets a progress percentage from 0.0 to 1.0.
        /// </summary>
        public double ProgressPercentage
        {
            private set
            {
                _progressPercentage = value;
                OnPropertyChanged(nameof(ProgressPercentage));
            }
            get => _progressPercentage;
        }

        /// <summary>
        /// Gets the driver registration application.
        /// </summary>
        public IRegistration<ITorlafenPrinter> Registration => Info.DriverComponent.Registration;
        
        /// <summary>
        /// Works on the download operation.
        /// </summary>
        private DownloadOperation Download { get; set; }

        /// <summary>
        /// Works on the extraction operation.
        /// </summary>
        private ExtractOperation Extract { get; set; }

        /// <summary>
        /// Works on the install driver operation.
        /// </summary>
        private InstallDriverOperation InstallDriverOperation { get; set; }

        /// <summary>
        /// Installs the driver.
        /// </summary>
        public async Task<bool> InstallAndVerify() => await this.InstallAndVerify(CancellationToken.None);
        public async Task<bool> InstallAndVerify(CancellationToken token)
        {
            // A skipped driver returns success without touching IsVerified or InstallerState.
            if (Info.DriverComponent.ShouldInstall == false)
            {
                //We do not want to install this component.  So we just say that it's ok.
                return true;
            }

            InstallerState = ActionState.InProgress;
            Trace.Verbose($"Starting installer for {Info.Model} driver. [Version: {Info.DriverComponent.Version}]");
            var driverVersion = Info.DriverComponent.Version;
            var installer = new DriverInstaller(HardwareID, Registration, Trace);

            // Download the driver file package
            var updateObject = FileStore.GetDriverUpdateObject(Info.Model, driverVersion);
            // Must run before the receive call, because it assigns the Download and Extract
            // operations passed into it. An operation that is not required is null.
            CreateOperationsProgressObjects(updateObject);

            // Manage the threaded download/extraction/save operations to local directory
            string installationLocation = await updateObject.ReceiveInLocalDirectoryAsync(
                Download, Extract, token);

            // Both null and an empty path count as a failed download or extraction.
            if (string.IsNullOrEmpty(installationLocation))
            {
                Trace.Warning($"Failed to receive {Info.Model} driver installation media successfully.");
                InstallerState = ActionState.Failed;
                return false;
            }
            else
            {
                Trace.Info($"Successfully received installation media file. Starting {Info.Model} driver installation...");
            }

            // IsVerified is only ever set to true after this install call reports success.
            if (await installer.InstallAsync(installationLocation, driverVersion, this.InstallDriverOperation) == false)
            {
                Trace.Warning($"{Info.Model} driver installation media failed to complete.");
                this.IsVerified = false;
                InstallerState = ActionState.Failed;
                return false;
            }

            IsVerified = true;
            Trace.Info($"{Info.Model} driver verification successful.");
            InstallerState = ActionState.Finished;
            // The pause keeps the finished state visible before the caller moves on or navigates
            // away.
            await Task.Delay(TimeSpan.FromSeconds(1.5));
            return true;
        }

        /// <summary>
        /// Generates a driver installer summary with that includes the driver model.
        /// </summary>
        [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.String.Concat(System.String,System.String)")]
        public override string ToString() => "Driver " + Info.Model.ToString();

        /// <summary>
        /// From the known <paramref name="updateObject"/>, calculates progress objects.
        /// </summary>
        private void CreateOperationsProgressObjects(IFileStoreObject updateObject)
        {
            // Download can be a very fast operation if the file is already in cache.  Also, extraction does
            // not need to work if the file is already extracted.  So for these, keeping estimate durations
            // relatively short.  The main install operation is fairly short too typically, so the
            // weights can stay relatively balanced along with a moderate installation time.

            var ops = new System.Collections.Generic.List<Operation>();
            Download = null;
            Extract = null;

            // The flags decide which progress operations exist. A cached, already extracted
            // package gets only the install operation.
            if (updateObject.FileOperationsRequired.HasFlag(FileOperationsRequired.Download))
            {
                Download = new DownloadOperation(20);
                ops.Add(Download);
            }
            if (updateObject.FileOperationsRequired.HasFlag(FileOperationsRequired.Extract))
            {
                // With all three operations present, the relative weights are 20, 20 and 5.
                Extract = new ExtractOperation(20);
                ops.Add(Extract);
            }
            // Driver installations will take longer and it's not clear when it's going to finish.
            // MSIs usually spin out of view and never tell us when it's finished.  It can take 10
            // seconds or a couple of minutes for any given driver package.  Worst case is Tungsten IV,
            // that is usually 2 minutes.  At the same time, can't just make the weight 1 minute---if driver
            // install happens quick, it might consume 50% and the rest of the export install would rush.
            // This at least produces a more visible progress.

            InstallDriverOperation = new InstallDriverOperation(Info.Model, 5);
            // The install operation is always added, so the host never gets an empty array.
            ops.Add(InstallDriverOperation);

            Operations = new OperationHost(ops.ToArray());
        }
    }
}
