/*
 * Tests StaticIpInput's validation. Setting an address reformats its text and records errors for
 * that property. ErrorsChanged is raised when errors appear. GetNetworkConfig returns nothing
 * while any setting is invalid.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System.Linq;
    using Xunit;

    public class StaticIpInputTests
    {
        [Theory]
        [InlineData("127.00.0.05", "127.0.0.5")]
        [InlineData("", "", InputErrors.EmptyInput, InputErrors.WrongSectionCount)]
        [InlineData("127.0.0.a", "127.0.0.a", InputErrors.InvalidCharacter)]
        [InlineData("127.0.1", "127.0.1", InputErrors.WrongSectionCount)]
        [InlineData("127.0.0.300", "127.0.0.300", InputErrors.ParseError)]
        public void SettingValidatesAndCoercesTheText(string text, string shown, params InputErrors[] errors)
        {
            var input = new StaticIpInput();
            var changed = new System.Collections.Generic.List<string>();
            input.ErrorsChanged += (_, e) => changed.Add(e.PropertyName);

            input.IpAddressSetting = text;

            Assert.Equal(shown, input.IpAddressSetting);
            var listed = input.GetErrors(nameof(StaticIpInput.IpAddressSetting))?.Cast<object>() ?? new object[0];
            // The errors are compared as joined text, so both their order and their count must
            // match.
            Assert.Equal(string.Join(" ", errors), string.Join(" ", listed));
            Assert.Equal(errors.Any(), input.HasErrors);
            Assert.Equal(errors.Any(), changed.Contains(nameof(StaticIpInput.IpAddressSetting)));
        }

        [Fact]
        public void ErrorsFollowTheLatestValueOfEachSettingAndBlockTheConfiguration()
        {
            var input = new StaticIpInput
            {
                IpAddressSetting = "127.0.0.x",
                SubnetMaskSetting = "255.255.255.0",
                GatewayIpSetting = "127.0.0",
            };
            Assert.Null(input.GetErrors(nameof(StaticIpInput.SubnetMaskSetting)));
            // The invalid IP and gateway values make the configuration null.
            Assert.Null(input.GetNetworkConfig(null));

            input.IpAddressSetting = "127.0.0.30";
            // The IP is now valid, but the gateway still has only three sections.
            Assert.True(input.HasErrors);
            Assert.Null(input.GetNetworkConfig(null));

            input.GatewayIpSetting = "127.0.0.1";
            Assert.False(input.HasErrors);
            // The IP's errors are gone, showing that the errors follow each setting's latest
            // value.
            Assert.Null(input.GetErrors(nameof(StaticIpInput.IpAddressSetting)));
        }
    }
}
