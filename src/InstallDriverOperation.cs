/*
 * Tracks the driver-install step as an Operation. Each reported event is stored in InstallState
 * and then mapped to a State and a staged progress target. Progress moves in fixed stages rather
 * than from byte counts, with a slowing animation while the driver installs.
 */
using System;

namespace Torlafen.Installer.Application.ViewModel
{
    public class InstallDriverOperation : Operation, IProgress<InstallDriverProgress>
    {
        private Version _installedversion;
        private InstallDriverEvent _installState;

        public InstallDriverOperation(PrinterModel model, int relativeLength)
        : base("Install Driver", relativeLength)
        {
            this.Model = model;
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

        public InstallDriverEvent InstallState
        {
            get => this._installState;
            set
            {
                this._installState = value;
                OnPropertyChanged(nameof(this.InstallState));
            }
        }

        public PrinterModel Model { get; }

        public void Report(InstallDriverProgress value)
        {
            // InstallState is set for every event, including any the switch ignores.
            this.InstallState = value.InstallEvent;

            switch (this.InstallState)
            {
                case InstallDriverEvent.InstallingDriver:
                    this.State = ActionState.InProgress;
                    // Animates toward 0.7 at a rate that shrinks near the target. From 0, at 0.35
                    // the rate is 0.0003 × 0.5 = 0.00015 per ms, which is below the 0.0005 per ms
                    // minimum, so the bar steps 0.01 every 67 ms.
                    SetProgressPercentage(0.7, PercentAnimation.InvertedProximityRateCalculation);
                    break;

                case InstallDriverEvent.AwaitingPlugAndPlay:
                    // Waiting for plug-and-play already counts as Finished, held at 0.9.
                    this.State = ActionState.Finished;
                    SetProgressPercentage(0.9, PercentAnimation.StaticRate);
                    break;

                case InstallDriverEvent.Succeeded:
                    // The installed version is recorded only on success.
                    this.InstalledVersion = value.DriverVersion;
                    this.State = ActionState.Finished;
                    SetProgressPercentage(1.0, PercentAnimation.StaticRate);
                    break;

                case InstallDriverEvent.Failed:
                    this.ErrorMessage = value.ErrorMessage;
                    this.State = ActionState.Failed;
                    break;

                case InstallDriverEvent.Cancelled:
                    // Cancellation and a missing setup file both end in Failed without setting an
                    // error message.
                    this.State = ActionState.Failed;
                    break;

                case InstallDriverEvent.SetupFileNotFound:
                    this.State = ActionState.Failed;
                    break;
            }
        }
    }
}
