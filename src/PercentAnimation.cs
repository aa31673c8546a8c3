using System;
using System.Threading;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Steps a value from From toward To on a one-shot threading timer. The rate delegate is
    /// re-evaluated before every tick, and Progress is raised on a timer thread.
    /// </summary>
    public class PercentAnimation : IDisposable
    {
        public PercentAnimation(double from, double to, RateCalculationDelegate rateCalculation)
        {
            this.From = from;
            this.To = to;
            this.CurrentPercent = this.From;
            this.RateCalculation = rateCalculation;

            this.Timer = new Timer(ProgressTick);
        }

        /// <summary>
        /// Raised every time CurrentPercent has changed (at least by the minimum stepsize)
        /// </summary>
        public event EventHandler<double> Progress;

        public double CurrentPercent { get; set; }

        public double From { get; }
        public bool IsAnimating { get; private set; }
        public double MaximumRate { get; set; } = 3.0 / 10000;

        public double MinimumStepSize { get; } = 1.0 / 100;

        public int MinimumTickLengthMilliseconds { get; } = 20;

        public RateCalculationDelegate RateCalculation { get; private set; }
        public double To { get; private set; }
        private object TimerLock { get; } = new object();

        private double NextStepSizeDue { get; set; }

        private Timer Timer { get; }

        /// <summary>
        /// A static rate calculation method that is inversely proportionate to how close the current percent
        /// is to the final target percent. The closer the current percentage is to reaching the target percentage
        /// the closer the rate will be to 0.
        /// </summary>
        public static double InvertedProximityRateCalculation(double current, double from, double to)
        {
            // Starts at 0.0003 per millisecond and falls linearly to zero at To. Halfway from 0.2
            // to 0.7 gives 0.00015.
            return 0.0003 * (1 - ((current - from) / (to - from)));
        }

        /// <summary>
        /// A static rate calculation method implemented via a delegate.
        /// </summary>
        public static double StaticRate(double current, double from, double to) => (0.7 * (to - from) + 0.1) * 1000;

        public void StartAnimation()
        {
            QueueProgressTick(this.CurrentPercent, start: true);
        }

        public void StopAnimation()
        {
            lock (TimerLock)
            {
                // An infinite due time and period disable the timer without disposing it.
                this.Timer.Change(Timeout.Infinite, Timeout.Infinite);
                this.IsAnimating = false;
            }
        }

        /// <summary>
        /// Takes effect from the next scheduled tick, because the pending delay was computed with
        /// the old values. An animation that has already stopped below the new value starts again.
        /// </summary>
        public void UpdateToValue(double newToValue, RateCalculationDelegate newRateCalculation)
        {
            lock (TimerLock)
            {
                if (this.To != newToValue)
                {
                    this.To = newToValue;
                }

                if (RateCalculation != newRateCalculation)
                {
                    RateCalculation = newRateCalculation;
                }

                // A retarget that waited for the last tick finds the animation stopped: restart it.
                if (!this.IsAnimating && this.CurrentPercent < this.To)
                {
                    StartAnimation();
                }
            }
        }

        public void Dispose()
        {
            this.Timer.Dispose();
        }

        private void ProgressTick(object state)
        {
            lock (TimerLock)
            {
                // A tick that waited for the lock while the animation was stopped does nothing.
                if (!this.IsAnimating)
                {
                    return;
                }

                // Takes a full step while it fits, otherwise lands exactly on To. A value already
                // past To is left unchanged.
                if (this.CurrentPercent <= this.To - this.NextStepSizeDue)
                {
                    this.CurrentPercent += this.NextStepSizeDue;
                }
                else if (this.CurrentPercent < this.To)
                {
                    this.CurrentPercent = this.To;
                }

                // Keeps the value on the 0.01 grid, e.g. 0.2345 becomes 0.23.
                this.CurrentPercent = Math.Round(this.CurrentPercent, 2);

                // Raised inside the lock, so handlers run on the timer thread while UpdateToValue
                // and StopAnimation wait.
                Progress?.Invoke(this, this.CurrentPercent);

                // Rescheduling re-evaluates the rate against the current To and delegate, which
                // may have changed since the last tick.
                if (this.CurrentPercent < this.To)
                {
                    QueueProgressTick(this.CurrentPercent, start: false);
                }
                else
                {
                    StopAnimation();
                }
            }
        }

        /// <summary>
        /// Queue the next increment of the percentage with a callback to <see cref="ProgressTick(object)"/>
        /// </summary>
        private void QueueProgressTick(double current, bool start)
        {
            lock (TimerLock)
            {
                this.IsAnimating = true;

                var rate = RateCalculation(current, From, To);
                // 0.01 / 20 = 0.0005 per millisecond, the rate that one minimal step per 20 ms
                // tick represents.
                double minimumStepsPerMillisecond = MinimumStepSize / MinimumTickLengthMilliseconds;
                int timeUntilDue;

                if (rate == minimumStepsPerMillisecond)
                {
                    NextStepSizeDue = MinimumStepSize;
                    timeUntilDue = MinimumTickLengthMilliseconds;
                }
                else if (rate > minimumStepsPerMillisecond)
                {
                    // Faster rates enlarge the step and keep 20 ms ticks. StaticRate from 0 to 0.5
                    // gives 450 per ms, so the first tick lands on To.
                    NextStepSizeDue = rate * MinimumTickLengthMilliseconds;
                    timeUntilDue = MinimumTickLengthMilliseconds;
                }
                else if (rate < minimumStepsPerMillisecond)
                {
                    // Slower rates keep the 0.01 step and stretch the delay, e.g. 0.00015 per ms
                    // waits round(0.01 / 0.00015) = 67 ms.
                    NextStepSizeDue = MinimumStepSize;
                    timeUntilDue = (int)Math.Round(MinimumStepSize / rate, 0);
                }
                else
                {
                    // Reached only when the rate is NaN, since every comparison with NaN is false.
                    throw new NotImplementedException("This isn't possible");
                }

                if (start)
                {
                    // The first tick fires immediately and later ticks wait timeUntilDue. An infinite
                    // period makes each shot one-off.
                    this.Timer.Change(0, Timeout.Infinite);
                }
                else
                {
                    this.Timer.Change(timeUntilDue, Timeout.Infinite);
                }
            }
        }
    }
}
