/*
 * Reads one named binary entry, such as a stored sub MSI database, out of the CT_BS_Binaries table
 * of an open MSI database. GetBinaryData builds a one-row SELECT and lets the connector's
 * ReadTable hand each matching record to a callback. The callback checks the record against its
 * stored length and turns the stream column into a byte array. Any failure inside, including the
 * checks in the callback, reaches the caller as a single MsiAccessException with the cause
 * attached.
 */
using System;
using System.Linq;

using WindowsInstaller;

using torneTec.SetupGen.Helpers.MsInstallerInterface;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers.MsiFileAccess
{
    public static class BinariesTableAccess
    {
        /// <summary>
        /// The binaries table contains binary MSI data, such as sub MSI databases.
        ///
        /// This table assumes a certain table structure with respect to columns and
        /// standard MSI data types (see below). The data is stored as MSI stream.
        /// 
        /// CT_BS_Binaries cannot be accessed in the same way as all other MSI file tables.
        /// Not it contains MSI stream columns containing binary data only.
        /// </summary>
        private const string BinariesTableName = "CT_BS_Binaries";
        private const int    BinariesTableNumColumns = 3;
        
        /// <summary>
        /// Shared column layout: field 1 is Name, field 2 the stream Value and field 3 the integer
        /// Length, which is why the callback reads fields 1, 2 and 3.
        /// </summary>
        private static MsInstallerDbTableDefinition BinariesTableFormat = MsiContainerConstants.BSBinariesTableFormat;
        
        public static byte[] GetBinaryData(MsInstallerConnector cnMsiDB, string name)
        {            
            if (null == cnMsiDB)
            {
                throw new ArgumentNullException("cnMsiDB", "cnMsiDB must not be null.");
            }

            if ( (null == name) ||
                 (0 == name.Length) )
            {
                throw new ArgumentNullException("name", "name must not be null.");
            }

            // The name is placed inside a single-quoted SQL literal, so a quote would end the
            // literal early; rejecting it keeps the query a single WHERE on Name.
            if (name.Contains("'"))
            {
                throw new ArgumentException("name must not contain a single quote.", "name");
            }

            // With name "ReducedPackageDB" this gives SELECT * FROM `CT_BS_Binaries` WHERE `Name`
            // = 'ReducedPackageDB'.
            string sqlSelect = string.Format(MsiContainerConstants.BSBinariesTableSqlSelectRow, BinariesTableName, name);

            byte[] msiData = null;
            try
            {
                cnMsiDB.ReadTable(BinariesTableFormat,
                                  sqlSelect,
                                  null,
                                  delegate(Record binariesRecord)
                                  {
                                      string msiName = binariesRecord[1];

                                      if (msiName != name)
                                      {
                                          throw new torneTec.SetupGen.Helpers.MsInstallerInterface.MsiAccessException(string.Format("Binaries table \"{0}\" in MSI file \"{1}\": error reading entry \"{2}\".", BinariesTableName, cnMsiDB.MsiFile.FullName, name));
                                      }

                                      // The Length column must equal the size the stream reports,
                                      // and the read below must return that many characters;
                                      // otherwise the entry is rejected.
                                      int msiLength = binariesRecord.get_IntegerData(3);
                                      int dataLength = binariesRecord.get_DataSize(2);

                                      if (msiLength != dataLength)
                                      {
                                          throw new torneTec.SetupGen.Helpers.MsInstallerInterface.MsiAccessException(string.Format("Binaries table \"{0}\" in MSI file \"{1}\": length of entry \"{2}\" not in sync with actual length of data.", BinariesTableName, cnMsiDB.MsiFile.FullName, name));
                                      }

                                      // In byte mode each character of the returned string carries
                                      // one byte; Convert.ToByte throws OverflowException for a
                                      // character above 255, and that ends up in the catch below.
                                      string msiDataString = binariesRecord.ReadStream(2, msiLength, WindowsInstaller.MsiReadStream.msiReadStreamBytes);                        

                                        if (msiDataString.Length != msiLength)
                                      {
                                          throw new torneTec.SetupGen.Helpers.MsInstallerInterface.MsiAccessException(string.Format("Binaries table \"{0}\" in MSI file \"{1}\": not all data of entry \"{2}\" could be read.", BinariesTableName, cnMsiDB.MsiFile.FullName, name));
                                      }

                                      msiData = new byte[msiLength];
                                      for (int ii = 0; ii < msiLength; ++ii)
                                      {
                                          msiData[ii] = Convert.ToByte(msiDataString[ii]);
                                      }

                                      return false;
                                  }
                                );
            }
            catch (Exception e)
            {
                Log.Logger.Error("Could not get binary data \"{0}\" from MSI file \"{1}\", exception: \"{2}\".", name, cnMsiDB.MsiFile.FullName, e.Message);
                throw new torneTec.SetupGen.Helpers.MsInstallerInterface.MsiAccessException(string.Format("Could not get binary data \"{0}\" from MSI file \"{1}\".", name, cnMsiDB.MsiFile.FullName), e);
            }

            // Stays null if the callback never runs, so callers must handle a null result for a
            // name that has no row.
            return msiData;
        }
    }
}
