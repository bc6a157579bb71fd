/*
 * Describes one installer database table: its name, its column count, and two parallel arrays of
 * column names and column types, checked once in the constructor and then exposed as readonly
 * fields.
 */
using System;

namespace torneTec.SetupGen.Helpers.MsInstallerInterface
{
    public class MsInstallerDbTableDefinition
    {
        /// <summary>
        /// Initializes a new instance of the MsInstallerDbTableDefinition class with the specified parameters.
        /// </summary>
        public MsInstallerDbTableDefinition(string tableName, uint numColumns, string[] columnNames, string[] columnTypes)
        {
            bool bRet = false;

            if (null == tableName)
            {
                throw new ArgumentNullException("tableName", "tableName must not be null.");
            }

            // Both arrays must hold exactly numColumns entries, so index i in TableColumnNames and
            // TableColumnTypes describes the same column. For example, with numColumns 3, arrays
            // of lengths 3 and 2 throw ArgumentException.
            bRet = (columnNames.Length == numColumns);
            bRet = bRet && (columnTypes.Length == numColumns);
            if (!bRet)
            {
                throw new ArgumentException("columnNames[] or columnTypes[] does not have numColumns elements.", "numColumns");
            }

            // The arrays are stored by reference, so later changes the caller makes to them show
            // through these readonly fields.
            TableName = tableName;
            TableNumColumns = numColumns;
            TableColumnNames = columnNames;
            TableColumnTypes = columnTypes;
        }

        /// <summary>
        /// Hides the parameterless constructor.
        /// </summary>
        private MsInstallerDbTableDefinition()
        {
        }

        #region "Read-only fields"

        public readonly string TableName;
        public readonly uint TableNumColumns;
        public readonly string[] TableColumnNames;
        public readonly string[] TableColumnTypes;

        #endregion
    }
}
