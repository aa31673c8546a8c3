using System.Diagnostics.CodeAnalysis;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Fits the <see cref="SoftwareInformation"/> with <see cref="ILaunch"/> functionality.
    /// </summary>
    public class SoftwareLauncher: ViewModelBase, ILaunch
    {
        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public SoftwareLauncher(SoftwareInformation software, ITrace trace)
        {
            Software = software;
            Trace = trace;
        }

        /// <summary>
        /// Gets a reference to the attaching data.
        /// </summary>
        private SoftwareInformation Software { get; }

        /// <summary>
        /// Gets a reference to trace behavior.
        /// </summary>
        private ITrace Trace { get; }

        /// <summary>
        /// Gets title information from <see cref="SoftwareInformation.Title"/>.
        /// </summary>
        public SoftwareTitle Title => Software.Title;
        
        /// <summary>
        /// Performs the launch action.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2201:Do not raise reserved exception types", Justification = "An operation which did not produce the required result.")]
        public void Launch()
        {
            Trace.Info($"Starting {Software.Title} application.");
            // The installation path is started directly, so it must point to something the shell
            // can open.
            var path = Software.CurrentInstallation.InstallationPath;
            // Process.Start returns null when no new process is started. That case is turned into
            // a NotSupportedException, which the caller must handle.
            if (System.Diagnostics.Process.Start(path) == null)
            {
                Trace.Info($"Could not launch {Software.Title} from {path}");
                throw new System.NotSupportedException($"Process {path} could not be started.");
            }
            Trace.Info($"{Software.Title} Launched successfully {path}");
        }
    }
}
