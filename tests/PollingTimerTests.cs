/*
 * Checks PollingTimer with both a synchronous and an async callback. Successive callbacks must not
 * overlap, and Stop called from inside a callback ends polling. Start must resume polling, and
 * after Dispose further Start and Stop calls must not run the callback again.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class PollingTimerTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PollsWithoutOverlapUntilStoppedAndRestarts(bool async)
        {
            PollingTimer timer = null;
            // running counts the callbacks in flight, and any entry that finds another one still
            // running adds an overlap.
            int calls = 0, running = 0, overlaps = 0;
            var stopped = new ManualResetEventSlim();
            var restarted = new ManualResetEventSlim();
            void Begin()
            {
                overlaps += Interlocked.Increment(ref running) > 1 ? 1 : 0;
                // The third call stops the timer from inside its own callback. restarted is set on
                // every call, so it also detects polling after the restart.
                if (++calls == 3)
                {
                    timer.Stop();
                    stopped.Set();
                }
                restarted.Set();
            }
            timer = async
                ? new PollingTimer("async", async () => { Begin(); await Task.Delay(20); Interlocked.Decrement(ref running); }, 1)
                : new PollingTimer("sync", () => { Begin(); Thread.Sleep(20); Interlocked.Decrement(ref running); }, 1);

            timer.Start();
            Assert.True(timer.IsPolling);
            Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
            // The pause gives any extra tick time to show up before the calls are counted.
            Thread.Sleep(100);
            Assert.Equal(3, calls);
            Assert.Equal(0, overlaps);
            Assert.False(timer.IsPolling);

            restarted.Reset();
            timer.Start();
            Assert.True(restarted.Wait(TimeSpan.FromSeconds(10)));
            timer.Dispose();
            Assert.False(timer.IsPolling);
            Assert.True(timer.WaitForDisposal());
            int afterDisposal = calls;
            // Start after Dispose is ignored, so the call count stays unchanged.
            timer.Start();
            timer.Stop();
            Thread.Sleep(50);
            Assert.Equal(afterDisposal, calls);
            Assert.False(timer.IsPolling);
        }
    }
}
