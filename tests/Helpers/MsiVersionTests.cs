using torneTec.SetupGen.Helpers;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    public class MsiVersionTests
    {
        [Fact]
        public void ParsesAndCompares()
        {
            MsiVersion v = new MsiVersion("1.2.3");
            Assert.Equal(2, v.MinorVersion);
            Assert.True(v < new MsiVersion("1.10.0"));
        }
    }
}
