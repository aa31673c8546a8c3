namespace Torlafen.Installer.Application.ViewModel
{
    using System.Threading;
    using System.Threading.Tasks;

    using Torlafen.Common.Logging;

    /// <summary>Installer API.</summary>
    public interface IInstallAndVerify
    {
        /// <summary>Gets or sets the state of the installer.</summary>
        ActionState InstallerState { get; set; }

        /// <summary>Gets a value indicating whether install was successful and verified.</summary>
        bool IsVerified { get; }

        /// <summary>Gets or sets a value indicating whether install is running as part of a sequence.</summary>
        bool IsRunningInSequence { get; set; }

        /// <summary>Gets the operations to perform during install and verification.</summary>
        OperationHost Operations { get; }

        /// <summary>Gets the progress percentage.</summary>
        double ProgressPercentage { get; }

        /// <summary>Perform installation and verification of the installation.</summary>
        /// <param name="token">Cancellation token checked before each operation.</param>
        /// <returns>True if install was successful and verified, false otherwise.</returns>
        Task<bool> InstallAndVerify(CancellationToken token);

        /// <summary>Perform installation and verification of the installation.</summary>
        /// <returns>True if install was successful and verified, false otherwise.</returns>
        Task<bool> InstallAndVerify();
    }
}
