using ShadowSense;
using Xunit;

namespace Fennedor.Tests.ShadowSense
{
    public class ShadowSenseVersionTests
    {
        [Theory]
        [InlineData("11.18", 11, 18)]
        [InlineData("2.05", 2, 5)]
        public void MediaFolderNamesRoundTrip(string folder, int major, int minor)
        {
            Assert.True(ShadowSenseVersion.TryParse(folder, out var version));
            Assert.Equal(new ShadowSenseVersion(major, minor), version);
            Assert.Equal(folder, version.ToString());
        }

        [Theory]
        [InlineData("")]
        [InlineData("11")]
        [InlineData("11.x")]
        [InlineData("1.2.3")]
        public void OtherNamesAreNoVersion(string folder)
        {
            Assert.False(ShadowSenseVersion.TryParse(folder, out _));
        }

        [Fact]
        public void FormsAndOrder()
        {
            Assert.Equal(new ShadowSenseVersion(2, 21), new ShadowSenseVersion(0x0215));
            Assert.Equal(new ShadowSenseVersion(999, 99), new ShadowSenseVersion(999.99));
            Assert.True(new ShadowSenseVersion(11, 9).CompareTo(new ShadowSenseVersion(11, 18)) < 0);
            Assert.True(new ShadowSenseVersion(12, 0).CompareTo(new ShadowSenseVersion(11, 99)) > 0);
        }
    }
}
