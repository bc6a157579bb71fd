/*
 * Tests MsInstallerConnector on copies of the example MSI. A row changed through ModifyTable on a
 * connector opened for writing must still be there after the database is reopened. The connector
 * must refuse a missing table, a table whose column definition differs from the expected one, and
 * any modification on a connection opened without write access.
 */
using System;
using torneTec.SetupGen.Helpers.MsiFileAccess;
using torneTec.SetupGen.Helpers.MsInstallerInterface;
using torneTec.SetupGen.Tests.MsiFileAccess;
using Record = WindowsInstaller.Record;
using Xunit;

namespace torneTec.SetupGen.Tests.MsInstallerInterface
{
    public class MsInstallerConnectorTests
    {
        private const string SelectProperty = "SELECT * FROM `Property` WHERE `Property` = ?";

        /// <summary>
        /// Reads one Property row through a parameter record bound to the ? in the query, and keeps
        /// column 2, the value, of the matched row. If no row matches, the callback never runs and
        /// null is returned.
        /// </summary>
        private static string ReadProperty(MsInstallerConnector connector, string name)
        {
            Record parameters = connector.MsInstaller.CreateRecord(1);
            parameters[1] = name;
            string value = null;
            connector.ReadTable(MsiContainerConstants.PropertyTableFormat, SelectProperty, parameters, row => { value = row[2]; return false; });
            return value;
        }

        [Fact]
        public void ModifiesRowAndCommits()
        {
            var msi = ExampleMsi.Copy();
            // The second constructor argument opens the database for writing. The change must
            // outlast disposal, which the read through a fresh connector below verifies.
            using (MsInstallerConnector connector = new MsInstallerConnector(msi, true))
            {
                Record parameters = connector.MsInstaller.CreateRecord(1);
                parameters[1] = "ProductName";
                connector.ModifyTable(MsiContainerConstants.PropertyTableFormat, SelectProperty, parameters,
                    delegate(Record row, out MsInstallerConnector.ViewModifyAction action)
                    {
                        row[2] = "Renamed Product";
                        // msiViewModifyUpdate writes the changed value column back to the same
                        // Property row.
                        action = MsInstallerConnector.ViewModifyAction.msiViewModifyUpdate;
                        return true;
                    });
            }
            using (MsInstallerConnector connector = new MsInstallerConnector(msi))
            {
                Assert.Equal("Renamed Product", ReadProperty(connector, "ProductName"));
                Assert.Equal("1.2.3", ReadProperty(connector, "ProductVersion"));
            }
        }

        [Fact]
        public void RefusesMissingTableOtherFormatAndReadOnlyModify()
        {
            using (MsInstallerConnector connector = new MsInstallerConnector(ExampleMsi.Copy()))
            {
                Assert.Throws<MsiTableNotFoundException>(() => connector.ReadTable(MsiContainerConstants.ShortcutTableFormat, MsiContainerConstants.ShortcutTableSqlSelectAll, null, row => true));
                // The definition matches the expected Property table except for the value column's
                // type, which is enough for VerifyTableFormat to reject it.
                MsInstallerDbTableDefinition otherFormat = new MsInstallerDbTableDefinition("Property", 2, new[] { "Property", "Value" }, new[] { "s72", "S255" });
                Exception e = Assert.Throws<MsiAccessException>(() => connector.VerifyTableFormat(otherFormat));
                Assert.Contains("does not have the expected format", e.Message);
                // The connector was opened without the write flag, so ModifyTable throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => connector.ModifyTable(MsiContainerConstants.PropertyTableFormat, MsiContainerConstants.PropertyTableSqlSelectAll, null,
                    delegate(Record row, out MsInstallerConnector.ViewModifyAction action) { action = MsInstallerConnector.ViewModifyAction.msiViewModifyDelete; return true; }));
            }
        }
    }
}
