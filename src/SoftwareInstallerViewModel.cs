using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Installer.Implementations;
using Torlafen.Installer.Manifest;
using Torlafen.WEB;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Manages the installation of a piece of software minus driver software.
    /// </summary>
    public class SoftwareInstallerViewModel : ViewModelBase, IInstallAndVerify
    {
        private ActionState _installerState;
        private bool _isRunningInSequence;
        private OperationHost _operations;
        private double _progressPercentage;

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public SoftwareInstallerViewModel(SoftwareInformation info, IFileStore fileStore, ITrace trace)
        {
            Info = info;
            FileStore = fileStore;
            Trace = trace;

            Trace.Verbose($"Creating installer for {info.Title}. [Version: {info.Version}]");
        }

        /// <summary>
        /// Works on the download operation.
        /// </summary>
        private DownloadOperation Download { get; set; }

        /// <summary>
        /// Works on the extraction operation.
        /// </summary>
        private ExtractOperation Extract { get; set; }

        /// <summary>
        /// Works on the install operation.
        /// </summary>
        private InstallSoftwareOperation InstallOperation { get; set; }

        /// <summary>
        /// Gets the <see cref="IFileStore"/> used to reference where to download installers from.
        /// </summary>
        public IFileStore FileStore { get; }

        /// <summary>
        /// Gets the software information.
        /// </summary>
        public SoftwareInformation Info { get; }

        /// <summary>
        /// Gets the <see cref="ITrace"/> tracking information.
        /// </summary>
        public ITrace Trace { get; }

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
            get => _progressPercentage;
            private set
            {
                _progressPercentage = value;
                OnPropertyChanged(nameof(ProgressPercentage));
            }
        }

        public async Task<bool> InstallAndVerify() => await this.InstallAndVerify(CancellationToken.None);

        /// <summary>
        /// Manages the operations involved in installing the software.
        /// </summary>
        public async Task<bool> InstallAndVerify(CancellationToken token)
        {
            // Unlike the driver installer, a skipped component is shown as finished. IsVerified
            // stays false.
            if (Info.ShouldInstall == false)
            {
                InstallerState = ActionState.Finished;
                return true;
            }

            InstallerState = ActionState.InProgress;
            Trace.Verbose($"Starting installer for {Info.Title}. [Version: {Info.Version}]");
            // The user wants to install this component.
            var installer = GetInstaller(Info);
            var updateObject = FileStore.GetSoftwareUpdateObject(Info.Title, Info.Version);
            // Must run before the receive call, because it assigns the Download and Extract
            // operations passed into it.
            CreateOperationProgressObjects(updateObject);

            string installationLocation = null;
            Trace.Info($"Receiving {Info.Title} installation media.");
            installationLocation = await updateObject.ReceiveInLocalDirectoryAsync(Download, Extract, token);
            // Only null counts as failure here. An empty path goes on to the installer.
            if (installationLocation == null)
            {
                Trace.Warning($"Failed to receive {Info.Title} installation media successfully.");
                InstallerState = ActionState.Failed;
                return false;
            }

            Trace.Info($"Successfully received installation media file. Starting {Info.Title} installation...");
            // IsVerified is only ever set to true after this install call reports success.
            var res = await installer.InstallAsync(installationLocation, Info.Version, InstallOperation);
            if (res == false)
            {
                Trace.Warning($"{Info.Title} installation media failed to complete.");
                this.IsVerified = false;
                InstallerState = ActionState.Failed;
                return false;
            }

            this.IsVerified = true;
            Trace.Info($"{Info.Title} verification successful.");
            InstallerState = ActionState.Finished;
            // The pause keeps the finished state visible before the sequence moves to the next
            // installer.
            await Task.Delay(TimeSpan.FromSeconds(1.5));
            return true;
        }
        
        /// <summary>
        /// Generates a software installer summary that includes the software title.
        /// </summary>
        [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.String.Concat(System.String,System.String)")]
        public override string ToString() => "Software " + Info.Title.ToString();

        /// <summary>
        /// From the known <paramref name="updateObject"/>, calculates progress objects.
        /// </summary>
        private void CreateOperationProgressObjects(IFileStoreObject updateObject)
        {
            // Download can be a very fast operation if the file is already in cache.  Also, extraction does
            // not need to work if the file is already extracted.  So for these, keeping estimate durations
            // relatively short.  The main install operation is fairly short too typically, so the
            // weights can stay relatively balanced along with a moderate installation time.

            var ops = new System.Collections.Generic.List<Operation>();
            Download = null;
            Extract = null;

            // With all three operations present, the relative weights are 20, 10 and 5.
            if (updateObject.FileOperationsRequired.HasFlag(FileOperationsRequired.Download))
            {
                Download = new DownloadOperation(20);
                ops.Add(Download);
            }

            if (updateObject.FileOperationsRequired.HasFlag(FileOperationsRequired.Extract))
            {
                Extract = new ExtractOperation(10);
                ops.Add(Extract);
            }

            // The install operation is always added, so the host never gets an empty array.
            InstallOperation = new InstallSoftwareOperation(Info.Title, 5);
            ops.Add(InstallOperation);

            Operations = new OperationHost(ops.ToArray());
        }

        /// <summary>
        /// Gets the configured installer for <paramref name="info"/>.
        /// </summary>
        [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Torlafen.Installer.Implementations.ExeInstaller.#ctor(Torlafen.Installer.SoftwareTitle,Torlafen.Installer.RegistryApplicationData,System.String,Torlafen.Common.Logging.ITrace)")]
        [SuppressMessage("Microsoft.Usage", "CA2201:Do not raise reserved exception types", Justification = "Programming error.")]
        private SoftwareInstaller GetInstaller(SoftwareInformation info)
        {
            SoftwareInstaller installer;
            // PTCreate uses the PTCreate installer only when its info is a PTCreateInformation.
            // Otherwise it falls through to the MSI installer.
            if (info.Title == SoftwareTitle.PTCreate &&
                info is PTCreateInformation ptInfo)
            {
                installer = new PTCreateInstaller(ptInfo.Version, info.CurrentInstallation, "", Trace);
            }
            else if (info.Title == SoftwareTitle.TorlafenSoft)
            {
                // TorlafenSoft is installed from an executable. Every other title is treated as an
                // MSI.
                installer = new ExeInstaller(info.Title, info.CurrentInstallation, "", Trace);
            }
            else
            {
                installer = new MsiInstaller(info.CurrentInstallation, info.Title, Trace);
            }

            return installer;
        }
    }
}
