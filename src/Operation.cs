/*
 * Serves as the base for each install step. It holds a title, a weight used by OperationHost, a
 * State, an error message and a progress fraction from 0 to 1. SetProgressPercentage moves that
 * fraction either at once or through a PercentAnimation, whose timer raises progress updates from
 * thread-pool threads.
 */
using System;
using Torlafen.Common.UI.WPF;

namespace Torlafen.Installer.Application.ViewModel
{
    public class Operation : ViewModelBase
    {
        private string _errorMessage;
        private double _progressPercentage;
        private ActionState _state = ActionState.Ready;

        public Operation(string title, int relativeLength)
        {
            this.Title = title;
            this.RelativeLength = relativeLength;
        }

        public string ErrorMessage
        {
            get => this._errorMessage;
            protected set
            {
                this._errorMessage = value;
                OnPropertyChanged(nameof(this.ErrorMessage));
            }
        }

        public double ProgressPercentage
        {
            get => this._progressPercentage;
            private set
            {
                this._progressPercentage = value;
                OnPropertyChanged(nameof(this.ProgressPercentage));
            }
        }

        /// <summary>
        /// The weight of this step within OperationHost.TotalProgress.
        /// </summary>
        public int RelativeLength { get; }

        public ActionState State
        {
            get => this._state;
            set
            {
                // PropertyChanged fires only on a real change, so repeated InProgress reports do
                // not trigger OperationHost again.
                if (this._state != value)
                {
                    this._state = value;
                    OnPropertyChanged(nameof(this.State));
                }
            }
        }

        public string Title { get; }

        private PercentAnimation CurrentPercentAnimation { get; set; }

        public void SetProgressPercentage(double value, RateCalculationDelegate rateCalculation)
        {
            // Within 0.03 of the current value, any animation is stopped and the value is set
            // directly; for example, 0.50 to 0.52 jumps. This direct path can also lower the
            // value.
            if (Math.Abs(value - ProgressPercentage) <= 0.03)
            {
                if (this.CurrentPercentAnimation != null)
                {
                    this.CurrentPercentAnimation.StopAnimation();
                    this.CurrentPercentAnimation.Dispose();
                    this.CurrentPercentAnimation = null;
                }
                ProgressPercentage = value;
                return;
            }

            // A running animation is retargeted in place, so its timer and position carry on.
            if (this.CurrentPercentAnimation?.IsAnimating ?? false)
            {
                this.CurrentPercentAnimation.UpdateToValue(value, rateCalculation);
            }
            else
            {
                // Otherwise the finished or absent animation is released, and a new one starts
                // from the current value.
                this.CurrentPercentAnimation?.Dispose();
                this.CurrentPercentAnimation = new PercentAnimation(ProgressPercentage, value, rateCalculation);
                this.CurrentPercentAnimation.Progress += (s, newValue) =>
                    {
                        // Ticks that would lower the value are ignored, for example after a direct
                        // set has moved it past the animation's position.
                        if (newValue >= ProgressPercentage) // Never go backwards
                        {
                            ProgressPercentage = newValue;
                        }
                    };
                this.CurrentPercentAnimation.StartAnimation();
            }
        }
    }
}
