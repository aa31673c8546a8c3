/*
 * Tracks one software title's install as an Operation. Each reported event is stored in
 * InstallEvent and mapped to a State and a staged progress target. A skipped install records the
 * installed and target versions, and a failure records the error message.
 */
using System;

namespace Torlafen.Installer.Application.ViewModel
{
    public class InstallSoftwareOperation : Operation, IProgress<InstallSoftwareProgress>
    {
        private string _errorMessage;
        private Version _installedversion;
        private InstallSoftwareEvent _installSoftwareEvent;
        private Version _targetVersion;

        public InstallSoftwareOperation(SoftwareTitle title, int relativeLength)
        : base("Install Software", relativeLength)
        {
            this.SoftwareTitle = title;
        }

        /// <summary>
        /// Declared with new, so it has its own field and a public setter. Code that reads it
        /// through an Operation reference gets the base property instead, which Report here does
        /// not set.
        /// </summary>
        public new string ErrorMessage
        {
            get => this._errorMessage;
            set
            {
                this._errorMessage = value;
                OnPropertyChanged(nameof(this.ErrorMessage));
            }
        }

        public Version InstalledVersion
        {
            get => this._installedversion;
            set
            {
                this._installedversion = value;
                OnPropertyChanged(nameof(this.InstalledVersion));
            }
        }

        public InstallSoftwareEvent InstallEvent
        {
            get => this._installSoftwareEvent;
            set
            {
                this._installSoftwareEvent = value;
                OnPropertyChanged(nameof(this.InstallEvent));
            }
        }

        public SoftwareTitle SoftwareTitle { get; }

        public Version TargetVersion
        {
            get => this._targetVersion;
            set
            {
                this._targetVersion = value;
                OnPropertyChanged(nameof(this.TargetVersion));
            }
        }

        public void Report(InstallSoftwareProgress value)
        {
            this.InstallEvent = value.InstallEvent;

            switch (this.InstallEvent)
            {
                case InstallSoftwareEvent.Queued:
                    this.State = ActionState.InProgress;
                    // Queued starts a slowing animation toward 0.10, so the bar creeps along while
                    // the install waits.
                    SetProgressPercentage(0.10, PercentAnimation.InvertedProximityRateCalculation);
                    break;

                case InstallSoftwareEvent.Succeeded:
                    // Succeeded keeps the step in progress and animates toward 0.90 without
                    // finishing it. Skipped is the only branch here that sets Finished.
                    this.State = ActionState.InProgress;
                    SetProgressPercentage(0.90, PercentAnimation.InvertedProximityRateCalculation);
                    break;

                case InstallSoftwareEvent.Skipped:
                    this.State = ActionState.Finished;
                    // Stores both versions carried by the Skipped event and completes the step at
                    // 1.0.
                    this.InstalledVersion = value.InstalledVersion;
                    this.TargetVersion = value.TargetVersion;
                    SetProgressPercentage(1.0, PercentAnimation.StaticRate);
                    break;

                case InstallSoftwareEvent.Failed:
                    this.ErrorMessage = value.ErrorMessage;
                    this.State = ActionState.Failed;
                    break;

                case InstallSoftwareEvent.Cancelled:
                    // Cancellation is recorded as Failed, with no error message.
                    this.State = ActionState.Failed;
                    break;
            }
        }
    }
}
