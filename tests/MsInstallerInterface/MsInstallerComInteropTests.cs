/*
 * Runs a full product life cycle through the COM interop wrapper. It installs the example MSI,
 * reads the product's version and install location, removes one feature, then removes the product
 * and checks that the info lookup then fails.
 */
using torneTec.SetupGen.Helpers.MsInstallerInterface;
using torneTec.SetupGen.Tests.Helpers;
using torneTec.SetupGen.Tests.MsiFileAccess;
using Xunit;
using Interop = torneTec.SetupGen.Helpers.MsInstallerInterface.MsInstallerComInterop;

namespace torneTec.SetupGen.Tests.MsInstallerInterface
{
    [Collection("Stand-in state")]
    public class MsInstallerComInteropTests
    {
        private const string ProductCode = "{6F1C2A3B-4D5E-4F60-8172-93A4B5C6D7E8}";

        [Fact]
        public void InstallsReadsInfoConfiguresFeatureAndRemoves()
        {
            using (new StandInScratch())
            {
                // An install path of more than 600 characters checks that MsiGetProductInfo hands
                // back long values whole.
                string location = "/opt/" + new string('x', 600);
                Assert.Equal(0u, Interop.MsiInstallProduct(ExampleMsi.Copy().FullName, "INSTALLDIR=" + location));
                string value;
                Assert.Equal(0u, Interop.MsiGetProductInfo(ProductCode, Interop.INSTALLPROPERTY_VERSIONSTRING, out value));
                Assert.Equal("1.2.3", value);
                Assert.Equal(0u, Interop.MsiGetProductInfo(ProductCode, Interop.INSTALLPROPERTY_INSTALLLOCATION, out value));
                Assert.Equal(location, value);
                Assert.Equal(0u, Interop.MsiConfigureFeature(ProductCode, "REGTOOLS", Interop.MsiInstallState.INSTALLSTATE_ABSENT));
                Assert.Equal(0u, Interop.MsiConfigureProduct(ProductCode, Interop.InstallLevel.INSTALLLEVEL_DEFAULT, Interop.MsiInstallState.INSTALLSTATE_ABSENT));
                // Once the product is removed, the same lookup no longer succeeds and returns 1605
                // instead of 0.
                Assert.Equal(1605u, Interop.MsiGetProductInfo(ProductCode, Interop.INSTALLPROPERTY_VERSIONSTRING, out value));
            }
        }
    }
}
