using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// The timer is one-shot and re-armed after each callback finishes, so callbacks never overlap.
    /// Interval is measured from the end of one run to the start of the next.
    /// </summary>
    public class PollingTimer : IDisposable
    {
        public PollingTimer(string name, Action elapsedAction, int interval)
        {
            Name = name;
            ElapsedAction = elapsedAction;
            Interval = interval;
            BackingTimer = new Timer(Elapsed);
        }
        public PollingTimer(string name, Func<Task> elapsedAction, int interval)
        {
            Name = name;
            ElapsedActionAsync = elapsedAction;
            Interval = interval;
            BackingTimer = new Timer(ElapsedAsync);
        }


        public string Name { get; }
        public int Interval { get; set; }
        public bool IsPolling { get; private set; }

        private Timer BackingTimer { get; set; }
        private WaitHandle DisposalWaitHandle { get; } = new EventWaitHandle(false, EventResetMode.ManualReset);
        private bool Disposed { get; set; }
        private Action ElapsedAction { get; }
        private Func<Task> ElapsedActionAsync { get; }
        private object TimerLock { get; } = new object();


        public void Dispose()
        {
            lock (TimerLock)
            {
                if (!Disposed)
                {
                    Disposed = true;
                    IsPolling = false;
                    // The wait handle is signalled once all queued callbacks have completed.
                    // WaitForDisposal waits on it.
                    BackingTimer.Dispose(DisposalWaitHandle);
                    BackingTimer = null;
                }
            }
        }


        public void Start()
        {
            if (!Disposed)
            {
                IsPolling = true;
                // The first callback fires immediately.
                BackingTimer.Change(0, Timeout.Infinite);
            }
        }


        public void Stop()
        {
            lock (TimerLock)
            {
                if (!Disposed)
                {
                    // Under the lock a running callback re-arms either before this Change, which
                    // cancels it, or after IsPolling is cleared, when it does not re-arm.
                    BackingTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    IsPolling = false;
                }
            }
        }


        /// <summary>
        /// Block the curreny thread until this PollingTimer is disposed. Returns false if a 10 second timeout is exceeded waiting.
        /// </summary>
        public bool WaitForDisposal()
        {
            if (!DisposalWaitHandle.WaitOne(TimeSpan.FromSeconds(10)))
            {
                return false;
            }
            IsPolling = false;
            return true;
        }


        private void Elapsed(object sender)
        {
            try
            {
                ElapsedAction();
            }
            catch (Exception)
            {
                // A failing action must not end the process; the next tick tries again.
            }
            finally
            {
                // This runs even when the action throws.
                RearmWhilePolling();
            }
        }


        private async void ElapsedAsync(object sender)
        {
            try
            {
                // Re-arming waits for the awaited task, so slow async work stretches the period.
                await ElapsedActionAsync();
            }
            catch (Exception)
            {
                // A faulted task must not end the process; the next tick tries again.
            }
            finally
            {
                RearmWhilePolling();
            }
        }


        /// <summary>
        /// Re-arms the one-shot timer only while polling, under the lock that Stop and Dispose take.
        /// </summary>
        private void RearmWhilePolling()
        {
            lock (TimerLock)
            {
                if (IsPolling)
                {
                    BackingTimer?.Change(Interval, Timeout.Infinite);
                }
            }
        }
    }
}
