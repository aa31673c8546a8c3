/*
 * Checks NetworkPrinterSettings.RunWithRetries with a counting delegate that succeeds only on one
 * chosen call.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System.Threading.Tasks;
    using Xunit;

    public class NetworkPrinterSettingsTests
    {
        /// <summary>
        /// The counter starts at 1, so succeedOnCall 0 never succeeds and all 3 calls run.
        /// Succeeding on call 2 stops after 2 calls. With 0 retries no call is made at all and the
        /// result is false.
        /// </summary>
        [Theory]
        [InlineData(3, 0, false, 3)]
        [InlineData(3, 2, true, 2)]
        [InlineData(0, 1, false, 0)]
        public async Task RetriesUntilTheFirstSuccessOrTheCountRunsOut(int retries, int succeedOnCall, bool expected, int expectedCalls)
        {
            int calls = 0;

            bool result = await NetworkPrinterSettings.RunWithRetries(() => Task.FromResult(++calls == succeedOnCall), retries);

            Assert.Equal(expected, result);
            Assert.Equal(expectedCalls, calls);
        }
    }
}
