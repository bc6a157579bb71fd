using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using torneTec.SetupGen.Helpers.Logging;

using WindowsInstaller;  // for MSI installer

namespace torneTec.SetupGen.Helpers.MsInstallerInterface
{
    /// <summary>
    /// Wraps one installer database opened from one MSI file. Dispose commits and releases the COM
    /// objects. After that the installer reference is null, so the table methods fail on their
    /// initialization check.
    /// </summary>
    public class MsInstallerConnector : IDisposable
    {
        #region public definitions

        /// <summary>
        /// Delegate function to read a record out of an Installer Database.
        /// | The function returns false if no more rows will be read.
        /// </summary>
        public delegate bool ReadRow(Record rowRecord);

        /// <summary>
        /// Delegate function to modify a record that has been read out of an Installer Database.
        /// | The function returns false if no more rows will be read.
        /// </summary>
        public delegate bool ModifyRow(Record rowRecord, out ViewModifyAction modifyAction);

        /// <summary>
        /// An enum type for the view modify action to be taken on rows.
        /// </summary>
        public enum ViewModifyAction
        {
            /// <summary>
            /// -99 has no counterpart in MsiViewModify and is filtered out before the cast in
            /// ModifyTable. The other values are cast straight to MsiViewModify, so they must keep
            /// its numbers.
            /// </summary>
            msiViewModifyNone = -99,         // Do not modify the current row.
            msiViewModifySeek = -1,          // Seek the row (if possible) and store it in the object.
            msiViewModifyRefresh = 0,        // Refresh from database.
            msiViewModifyInsert = 1,         // Insert new row, fail if primary keys are not unique.
            msiViewModifyUpdate = 2,         // Update current row, primary keys must be identical.
            msiViewModifyAssign = 3,         // Update or insert depending on whether row is already present in the table.
            msiViewModifyReplace = 4,        // Update or insert, ignore existing row
            msiViewModifyMerge = 5,          // Update or insert, fail if non-key fields change
            msiViewModifyDelete = 6,         // Delete row
            msiViewModifyInsertTemporary = 7,// Insert new row as temporary, primary keys must be unique, cannot be updated.
            msiViewModifyValidate = 8,       // Verify column values against table template in the _Validation table.
            msiViewModifyValidateNew = 9,    // Enable validation of all column values at update.
            msiViewModifyValidateField = 10, // Enable validation of one column value at update.
            msiViewModifyValidateDelete = 11// Validate row before deletion.
        }
        #endregion

        #region Microsoft Installer SDK Interface

        // Variables
        private Installer m_MsInstaller = null;
        private FileInfo m_MsiFile;
        private Database m_MsInstallerDatabase;
        private bool disposed = false;
        private MsiOpenDatabaseMode m_CnMsiDBOpenMode;

        /// <summary>
        /// The MsInstaller object
        /// </summary>
        public Installer MsInstaller
        {
            get { return this.m_MsInstaller; }
        }

        /// <summary>
        /// This function creates a new instance of the Microsoft Installer.
        /// </summary>
        private void InitializeMsInstallerInterface()
        {
            Log.Logger.Trace("InitializeMsInstallerInterface");

            CheckDisposed();

            if (!MsInstallerInterfaceIsInitialized())
            {
                try
                {
                    Log.Logger.Trace("Creating _MSIExecute mutex");
                    // The named mutex is taken only to see that no other installation holds it,
                    // and is released at once. Not getting it within 5 s aborts with
                    // MsiAccessException.
                    Mutex MSIExecuteMutex = new Mutex(false, "Global\\_MSIExecute");
                    Log.Logger.Trace("Time before wait: ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff"));
                    Log.Logger.Trace("Waiting {0} seconds for the MSI service to be ready.", 5);
                    bool gotMutex = MSIExecuteMutex.WaitOne(5000, false);
                    Log.Logger.Trace("Time after wait: ({0})", DateTime.Now.ToString("HH:mm:ss.ffffff"));
                    if (gotMutex)
                    {
                        MSIExecuteMutex.ReleaseMutex();
                    }
                    // Closed on both paths so the handle is never kept.
                    MSIExecuteMutex.Close();
                    if (gotMutex)
                    {
                        Log.Logger.Trace("MSI is ready");
                    }
                    else
                    {
                        Log.Logger.Error("Timeout waiting for the MSI service to be ready.");
                        throw new MsiAccessException("Timeout waiting for the MSI service to be ready.");
                    }
                    // Created only after the mutex check passed.
                    this.m_MsInstaller = new MsInstallerAutomationComInterop();
                }
                catch (MsiAccessException)
                {
                    // Rethrown as is, so the timeout is not rewrapped by the general handler
                    // below.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Could not initialize MSI database interface, exception: \"{0}\".", ex.Message);
                    throw new MsiAccessException("Could not initialize MSI database interface.", ex);
                }
            }
        }

        /// <summary>
        /// This function returns a boolean value indicating if the Microsoft Installer is initialized.
        /// </summary>
        /// <returns>true if the Microsoft Installer is initialized.</returns>
        private bool MsInstallerInterfaceIsInitialized()
        {
            return (null != this.m_MsInstaller);
        }

        /// <summary>
        /// This function releases the Microsoft Installer.
        /// </summary>
        private void ReleaseMsInstallerInterface()
        {
            Log.Logger.Trace("ReleaseMsInstallerInterface");

            if (MsInstallerInterfaceIsInitialized())
            {
                Int32 result = 0;

                try
                {
                    Log.Logger.Trace("Call FinalReleaseComObject");

                    // Drops all runtime references to the COM object at once rather than one.
                    result = Marshal.IsComObject(this.m_MsInstaller) ? Marshal.FinalReleaseComObject(this.m_MsInstaller) : 0;

                    Log.Logger.Trace("FinalReleaseComObject returns {0}.", result);
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Could not release MSI database interface for msi file \"{0}\", exception: \"{1}\"", 
                        this.MsiFile != null ? this.MsiFile.FullName : "unknown", ex.Message);
                    throw new MsiAccessException(string.Format("Could not release MSI database interface for msi file \"{0}\".", 
                        this.MsiFile != null ? this.MsiFile.FullName : "unknown"), ex);
                }
                finally
                {
                    // Cleared even when the release throws, so the object reports itself
                    // uninitialized afterwards.
                    this.m_MsInstaller = null;
                }
            }
            else
            {
                Log.Logger.Trace("No need to release, because the MsInstaller is not initialized.");
            }
        }
        #endregion

        #region public properties

        /// <summary>
        /// This propertie represents an MSI file.
        /// </summary>
        public FileInfo MsiFile
        {
            get { return m_MsiFile; }
            private set { m_MsiFile = value; }
        }
        /// <summary>
        /// This propertie represtents an MSI Database.
        /// </summary>
        public Database MsInstallerDatabase
        {
            get { return m_MsInstallerDatabase; }
            private set { m_MsInstallerDatabase = value; }
        }
        /// <summary>
        /// db database open mode
        /// </summary>
        public MsiOpenDatabaseMode cnMsiDBOpenMode
        {
            get { return m_CnMsiDBOpenMode; }
            private set { m_CnMsiDBOpenMode = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// This constructor creates an instance of the MsInstallerDbConnector for reading.
        /// </summary>
        public MsInstallerConnector(FileInfo msiFile)
            : this(msiFile, false)
        {
        }

        /// <summary>
        /// This constructor creates an instance of the MsInstallerDbConnector.
        /// </summary>
        public MsInstallerConnector(FileInfo msiFile, bool readWrite)
        {
            if (null == msiFile)
            {
                throw new ArgumentNullException("msiFile", "MSI file info is empty.");
            }
            if (!msiFile.Exists)
            {
                throw new MsiAccessException("MSI file \"" + msiFile.Name + "\" doesn't exist.");
            }

            InitializeMsInstallerInterface();

            // Transact mode keeps changes pending until the Commit in Dispose. Read-only mode
            // makes ModifyTable refuse to run.
            MsiOpenDatabaseMode databaseOpenMode = readWrite
                ? MsiOpenDatabaseMode.msiOpenDatabaseModeTransact
                : MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly;

            this.cnMsiDBOpenMode = databaseOpenMode;

            try
            {
                this.MsInstallerDatabase = this.m_MsInstaller.OpenDatabase(msiFile.FullName, databaseOpenMode);
            }
            catch (Exception ex)
            {
                // The installer is released here because a throwing constructor leaves no instance
                // for Dispose to clean up.
                ReleaseMsInstallerInterface();
                this.MsInstallerDatabase = null;
                Log.Logger.Error("Could not initialize database connector on MSI file \"{0}\", exception: \"{1}\".", msiFile.FullName, ex.Message);
                throw new MsiAccessException(string.Format("Could not initialize database connector on MSI file \"{0}\".", msiFile.FullName), ex);
            }
            // Set only after the database opened, so a release failure above reports the file as
            // unknown.
            this.MsiFile = msiFile;
        }

        private MsInstallerConnector() { }
        #endregion

        public bool IsInitialized()
        {
            return (null != this.m_MsInstaller);
        }

        /// <summary>
        /// Throws MsiTableNotFoundException if the table is absent. Throws MsiAccessException if
        /// its column count, names or types differ from tableDefinition, column by column in order.
        /// </summary>
        public void VerifyTableFormat(MsInstallerDbTableDefinition tableDefinition)
        {
            string selectCmd = "SELECT * FROM `" + tableDefinition.TableName + "`";
            View selectView = null;
            View checkView = null;
            bool formatOk = true;

            if (!this.IsInitialized())
            {
                throw new InvalidOperationException("MsInstallerDbConnector is not initialized");
            }
            CheckDisposed();

            // First, check if the table is there.
            Record tableRecord = null;
            bool foundTable;
            string readTableName;
            try
            {
                // _Tables has one row per table with the name in field 1. The match is exact and
                // case-sensitive.
                selectView = MsInstallerDatabase.OpenView("SELECT * FROM `_Tables`");
                selectView.Execute(null);
                tableRecord = selectView.Fetch();
                foundTable = false;
                while (!foundTable && null != tableRecord)
                {
                    readTableName = tableRecord.get_StringData(1); // 1 => Name
                    if (tableDefinition.TableName == readTableName)
                    {
                        foundTable = true;
                        break; // ****************************************** Break
                    }
                    tableRecord = selectView.Fetch();
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Error checking MSI file \"{0}\" for table \"{1}\", exception: \"{2}\".",
                    MsiFile.FullName, tableDefinition.TableName, ex.Message);
                throw new MsiAccessException(string.Format("Error checking MSI file \"{0}\" for table \"{1}\".",
                    MsiFile.FullName, tableDefinition.TableName), ex);
            }
            finally
            {
                // Release the COM object to avoid memory leaks
                if (null != tableRecord)
                {
                    if (Marshal.IsComObject(tableRecord)) Marshal.FinalReleaseComObject(tableRecord);
                    tableRecord = null;
                }
                // close the view
                if (null != selectView)
                {
                    selectView.Close();
                    if (Marshal.IsComObject(selectView)) Marshal.FinalReleaseComObject(selectView);
                    selectView = null;
                }
            }
            // Checked outside the try, so the not-found exception is not wrapped as an access
            // error.
            if (!foundTable)
            {
                // table wasn't found => there is nothing to check.
                throw new MsiTableNotFoundException(string.Format("Table \"{0}\" could not be found in MSI file \"{1}\".", tableDefinition.TableName, MsiFile.FullName));
            }

            // Now check if the format of the table is right.

            Record columnsNamesRecord = null;
            Record columnsTypesRecord = null;
            Int32 columnIndex;
            try
            {
                checkView = MsInstallerDatabase.OpenView(selectCmd);
                checkView.Execute(null);
                // ColumnInfo records carry one field per column, so their FieldCount is the
                // table's column count.
                columnsNamesRecord = checkView.get_ColumnInfo(MsiColumnInfo.msiColumnInfoNames); // get the column names
                columnsTypesRecord = checkView.get_ColumnInfo(MsiColumnInfo.msiColumnInfoTypes); // get the column types

                if ((ulong)tableDefinition.TableNumColumns != (ulong)columnsNamesRecord.FieldCount ||
                        (ulong)tableDefinition.TableNumColumns != (ulong)columnsTypesRecord.FieldCount)
                    // wrong number of columns
                {
                    formatOk = false;
                }
                // Stops at the first mismatch, leaving columnIndex below TableNumColumns.
                for (columnIndex = 0; formatOk && (ulong)columnIndex < tableDefinition.TableNumColumns; ++columnIndex)
                {
                    // Field indices of records are 1-based.
                    if (tableDefinition.TableColumnNames[columnIndex] != columnsNamesRecord[columnIndex + 1] ||
                        tableDefinition.TableColumnTypes[columnIndex] != columnsTypesRecord[columnIndex + 1])
                    {
                        formatOk = false;
                    }
                }
            }
            catch (SystemException ex)
            {
                // COMException derives from SystemException, so failing view calls are wrapped
                // here too.
                Log.Logger.Error("Could not verify the format of the table \"{0}\" in MSI file: \"{1}\", exception: \"{2}\".",
                    tableDefinition.TableName, MsiFile.FullName, ex.Message);
                throw new MsiAccessException(string.Format("Could not verify the format of the table \"{0}\" in MSI file: \"{1}\".",
                    tableDefinition.TableName, MsiFile.FullName), ex);
            }
            finally
            {
                // Release the COM objects to avoid memory leaks
                if (null != columnsNamesRecord)
                {
                    if (Marshal.IsComObject(columnsNamesRecord)) Marshal.FinalReleaseComObject(columnsNamesRecord);
                    columnsNamesRecord = null;
                }
                if (null != columnsTypesRecord)
                {
                    if (Marshal.IsComObject(columnsTypesRecord)) Marshal.FinalReleaseComObject(columnsTypesRecord);
                    columnsTypesRecord = null;
                }
                // close the view
                if (null != checkView)
                {
                    checkView.Close();
                    if (Marshal.IsComObject(checkView)) Marshal.FinalReleaseComObject(checkView);
                    checkView = null;
                }
            }

            // columnIndex reaches TableNumColumns only when the loop ran through every column
            // without a mismatch.
            if ((ulong)tableDefinition.TableNumColumns != (ulong)columnIndex ||
                    !formatOk)
            {
                throw new MsiAccessException("Table \"" + tableDefinition.TableName + 
                    "\" in MSI file: \"" + MsiFile.FullName + "\" does not have the expected format.");
            }
        }
        /// <summary>
        /// This function reads a table from a Microsoft Installer database file.
        /// </summary>
        public void ReadTable(
                MsInstallerDbTableDefinition tableDefinition,
                string sqlSelectCommand,
                Record sqlSelectCommandParameters,
                ReadRow readRow
            )
        {
            // A null tableDefinition skips the format check and the query runs as given. readRow
            // gets each fetched record in order until it returns false or the rows run out.
            View selectView = null;
            Record tableRecord = null;

            if (!this.IsInitialized())
            {
                throw new InvalidOperationException("MsInstallerDbConnector is not initialized");
            }
            CheckDisposed();
            try
            {
                // First, check if the table is there and is in the right format.
                if (null != tableDefinition)
                {
                    VerifyTableFormat(tableDefinition);
                }

                // Read the table...
                selectView = MsInstallerDatabase.OpenView(sqlSelectCommand);
                selectView.Execute(sqlSelectCommandParameters);
                tableRecord = selectView.Fetch();
                while (null != tableRecord)
                {
                    // Returning false stops reading; the remaining rows are never fetched.
                    if (!readRow(tableRecord))
                    {
                        break; // ****************************************** Break
                    }
                    tableRecord = selectView.Fetch();
                }
            }
            catch (MsiTableNotFoundException)
            {
                // Passed on unwrapped so callers can tell a missing table from other failures.
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Could not read from MSI table in file \"{0}\", exception: \"{1}\".", MsiFile.FullName, ex.Message);
                throw new MsiAccessException(string.Format("Could not read from MSI table in file \"{0}\".", MsiFile.FullName), ex);
            }
            finally
            {
                // Release the COM object to avoid memory leaks
                if (null != tableRecord)
                {
                    if (Marshal.IsComObject(tableRecord)) Marshal.FinalReleaseComObject(tableRecord);
                    tableRecord = null;
                }
                // close the view
                if (null != selectView)
                {
                    selectView.Close();
                    if (Marshal.IsComObject(selectView)) Marshal.FinalReleaseComObject(selectView);
                    selectView = null;
                }
            }
        }

        /// <summary>
        /// This function modifies a table in a Microsoft Installer database file.
        /// </summary>
        public void ModifyTable(
                MsInstallerDbTableDefinition tableDefinition,
                string sqlSelectCommand,
                Record sqlSelectCommandParameters,
                ModifyRow modifyRow
            )
        {
            View selectView = null;
            Record tableRecord = null;

            if (!this.IsInitialized())
            {
                throw new InvalidOperationException("MsInstallerDbConnector is not initialized");
            }
            CheckDisposed();
            // Rejected before any view is opened.
            if (MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly == cnMsiDBOpenMode)
            {
                throw new InvalidOperationException("MsInstallerDbConnector is opened in read only mode. Can't modify table \"" + tableDefinition?.TableName + "\".");
            }

            try
            {
                // First, check if the table is there and is in the right format.
                if (null != tableDefinition)
                {
                    VerifyTableFormat(tableDefinition);
                }

                // Read the table...
                selectView = MsInstallerDatabase.OpenView(sqlSelectCommand);
                selectView.Execute(sqlSelectCommandParameters);
                tableRecord = selectView.Fetch();
                while (null != tableRecord)
                {
                    ViewModifyAction viewModifyAction;
                    if (!modifyRow(tableRecord, out viewModifyAction))
                    {
                        break; // ****************************************** Break
                    }
                    // msiViewModifyNone leaves the row untouched and is never passed to Modify.
                    if (ViewModifyAction.msiViewModifyNone != viewModifyAction)
                    {
                        // Acts on the record just fetched, before the next Fetch moves on. Changes
                        // persist only once Dispose commits.
                        selectView.Modify((MsiViewModify)viewModifyAction, tableRecord);
                    }
                    tableRecord = selectView.Fetch();
                }
            }
            catch (MsiTableNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Could not read from MSI table in file \"{0}\", exception: \"{1}\".", MsiFile.FullName, ex.Message);
                throw new MsiAccessException(string.Format("Could not read from MSI table in file \"{0}\".", MsiFile.FullName), ex);
            }
            finally
            {
                // Release the COM object to avoid memory leaks
                if (null != tableRecord)
                {
                    if (Marshal.IsComObject(tableRecord)) Marshal.FinalReleaseComObject(tableRecord);
                    tableRecord = null;
                }
                // close the view
                if (null != selectView)
                {
                    selectView.Close();
                    if (Marshal.IsComObject(selectView)) Marshal.FinalReleaseComObject(selectView);
                    selectView = null;
                }
            }
        }

        protected void CheckDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // A second call returns at once.
            if (this.disposed)
            {
                return;
            }
            try
            {
                // Commit runs before the database object is released. The finally releases it and
                // clears state even if Commit throws, so the object counts as disposed either way.
                this.MsInstallerDatabase.Commit();
            }
            finally
            {
                if (Marshal.IsComObject(this.m_MsInstallerDatabase)) Marshal.FinalReleaseComObject(this.m_MsInstallerDatabase);
                this.MsInstallerDatabase = null;
                // The installer goes last, after the database that was opened from it.
                ReleaseMsInstallerInterface();
                this.MsiFile = null;
                this.disposed = true;
            }
        }

        #endregion
    }
}
