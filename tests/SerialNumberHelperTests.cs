/*
 * Checks IsValidSerial: ten digits pass, while five digits, a hyphen among the digits, and null
 * all fail.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using Xunit;

    public class SerialNumberHelperTests
    {
        [Theory]
        [InlineData("0123456789", true)]
        [InlineData("12345", false)]
        [InlineData("01234-6789", false)]
        [InlineData(null, false)]
        public void ValidSerialIsExactlyTenDigits(string serial, bool valid)
        {
            Assert.Equal(valid, SerialNumberHelper.IsValidSerial(serial));
        }
    }
}
