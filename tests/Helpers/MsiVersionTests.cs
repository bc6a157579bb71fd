/*
 * Checks how MsiVersion parses text into four numeric parts, how it orders and equates versions,
 * how the static Compare handles null, and which texts it rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
            Assert.Equal("1.2.3.0", v.ToString());
            Assert.Equal(2, v.MinorVersion);
            // Parts compare as numbers, not as text: in the second part 2 is less than 10, so
            // 1.2.3 sorts before 1.10.0.
            Assert.True(v < new MsiVersion("1.10.0"));
            Assert.True(new MsiVersion("2") > new MsiVersion("1.99.99.99"));
            Assert.True(v == new MsiVersion(" 1.2.3.0 "));
            Assert.Equal("4.5.0.0", new MsiVersion("4.5.beta.1").ToString());
            Assert.Equal("0.0.0.0", new MsiVersion(null).ToString());

            var versions = new List<MsiVersion> { new MsiVersion("1.2.3.5"), null, v, new MsiVersion("1.2.4") };
            // The static Compare sorts null first, whereas the instance CompareTo throws
            // ArgumentException on null.
            versions.Sort(MsiVersion.Compare);
            Assert.Equal(new[] { null, "1.2.3.0", "1.2.3.5", "1.2.4.0" }, versions.Select(x => x?.ToString()));
            Assert.Throws<ArgumentException>(() => v.CompareTo(null));
        }

        [Fact]
        public void EqualVersionsAreOneKeyAndFormatAsTheirText()
        {
            var versions = new HashSet<MsiVersion> { new MsiVersion("1.2.3"), new MsiVersion("1.2.3.0") };
            Assert.Single(versions);
            Assert.False(new MsiVersion("1.2").Equals(null));
            Assert.False(new MsiVersion("1.2").Equals("1.2.0.0"));
            Assert.Equal("Version 1.2.0.0", string.Format("Version {0}", new MsiVersion("1.2")));
        }

        [Theory]
        [InlineData("1.2.3.4.5")]
        [InlineData("v1.2")]
        [InlineData("1.-2")]
        public void RejectsMalformedVersions(string text)
        {
            Assert.Throws<InvalidOperationException>(() => new MsiVersion(text));
        }
    }
}
