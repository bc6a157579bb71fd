/*
 * Reads the example MSI through MsiFile: its properties, feature sizes and attributes, the package
 * tree and the embedded package database. It also checks that reading a binary is refused once the
 * binary's stored length has been altered.
 */
using System;
using System.Linq;
using System.Text;
using torneTec.SetupGen.Helpers.MsiFileAccess;
using torneTec.SetupGen.Helpers.MsInstallerInterface;
using Xunit;

namespace torneTec.SetupGen.Tests.MsiFileAccess
{
    public class MsiFileTests
    {
        [Fact]
        public void ReadsPropertiesFeaturesAndPackageDb()
        {
            using (MsiFile msiFile = new MsiFile(ExampleMsi.Copy().FullName))
            {
                Assert.Equal("Example Product", msiFile.MsiPropertyStore.Properties["ProductName"]);
                Assert.Equal(@"C:\Example\Product", msiFile.MsiPropertyStore.SpecialProperties["INSTALLDIR"]);
                Assert.Equal(new[] { 138, 4, 2 }, msiFile.MsiFeatures.Features.Select(f => f.Size));
                MsiFeature documentation = msiFile.MsiFeatures.GetFeatureByGuid(new Guid("FEDCBA9876543210FEDCBA9876543210"));
                Assert.Equal(MsiFeature.MsiFeatureAttributes.msidbFeatureAttributesFollowParent, documentation.Attributes);
                Assert.Equal("Documentation package", msiFile.MsiFeatures.PackageTree.GetPackageByGuid(new Guid("FEDCBA9876543210FEDCBA9876543210")).Name);
                // The package database bytes decode as UTF-8 text whose last line names an earlier
                // package.
                Assert.EndsWith("\tAn earlier package\n", Encoding.UTF8.GetString(msiFile.GetPackageDbData()));
            }
        }

        [Fact]
        public void RefusesBinaryRowWhoseLengthDisagrees()
        {
            var msi = ExampleMsi.Copy();
            using (MsInstallerConnector connector = new MsInstallerConnector(msi, true))
            {
                connector.ModifyTable(null, "SELECT `Name`, `Length` FROM `CT_BS_Binaries`", null,
                    delegate(WindowsInstaller.Record row, out MsInstallerConnector.ViewModifyAction action)
                    {
                        // Only the Length column is set to 110 while the stored data stays as it
                        // was, so the two no longer agree.
                        row[2] = "110";
                        action = MsInstallerConnector.ViewModifyAction.msiViewModifyUpdate;
                        return true;
                    });
            }
            using (MsInstallerConnector connector = new MsInstallerConnector(msi))
            {
                Exception e = Assert.Throws<MsiAccessException>(() => BinariesTableAccess.GetBinaryData(connector, "ReducedPackageDB"));
                // The mismatch surfaces two levels down: MsiAccessException wraps an exception
                // whose own inner exception carries the "not in sync" message.
                Assert.Contains("not in sync", e.InnerException.InnerException.Message);
            }
        }
    }
}
