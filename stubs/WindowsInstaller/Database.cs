// Stands in for the Windows Installer automation (COM) type library WindowsInstaller: the Database
// object, over a libmsi database.
using System;

namespace WindowsInstaller
{
    public class Database
    {
        #region Fields
        internal readonly GObjectHandle m_Handle;
        private readonly bool m_ReadOnly;
        #endregion

        /// <summary>
        /// Opens the file read-only, or in transact mode, where changes reach the file on Commit.
        /// </summary>
        internal Database(string path, MsiOpenDatabaseMode openMode)
        {
            IntPtr error;
            m_ReadOnly = (MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly == openMode);
            m_Handle = Native.Handle(Native.libmsi_database_new(path,
                m_ReadOnly ? Native.LIBMSI_DB_FLAGS_READONLY : Native.LIBMSI_DB_FLAGS_TRANSACT,
                m_ReadOnly ? null : path, out error), error, "Installer.OpenDatabase \"" + path + "\"");
        }

        public View OpenView(string sql)
        {
            return new View(this, sql);
        }

        /// <summary>
        /// Writes the pending changes to the file; nothing to do for a read-only database.
        /// </summary>
        public void Commit()
        {
            if (!m_ReadOnly)
            {
                IntPtr error;
                bool done = Native.libmsi_database_commit(m_Handle, out error);
                Native.Check(error, "Database.Commit");
                if (!done)
                {
                    throw new System.Runtime.InteropServices.COMException("Database.Commit failed.");
                }
            }
        }
    }
}
