namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using Xunit;

    public class ByteRangeTests
    {
        [Fact]
        public void Placeholder() => Assert.True(true);
    }
}
