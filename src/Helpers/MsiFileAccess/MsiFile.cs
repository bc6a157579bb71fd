/*
 * Wraps one MSI file opened through an MsInstallerConnector and exposes a feature store and a
 * property store, both built on that same connector. The constructor opens the connector, sets the
 * installer UI level and creates the stores. If any step fails, it releases the connector, clears
 * the fields, logs and throws MsiAccessException. GetPackageDbData reads the binary entry named
 * "CumulativePackageDB" and needs the connector to be initialized. Dispose closes the connector
 * through CloseMsiFile, clears the references and marks the object disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using torneTec.SetupGen.Helpers.Logging;
using WindowsInstaller;
using torneTec.SetupGen.Helpers.MsInstallerInterface;

namespace torneTec.SetupGen.Helpers.MsiFileAccess
{
    public class MsiFile : IDisposable
    {
        private FileInfo m_FileInfo = null;
        private MsInstallerConnector m_MsInstallerConnector = null;
        private bool disposed = false;
        private MsiFeatureStore m_MsiFeatures;
        private MsiPropertyStore m_MsiPropertyStore;

        public FileInfo FileInfo
        {
            get
            {
                return this.m_FileInfo;
            }
        }

        protected MsInstallerConnector MsInstallerConnector
        {
            get
            {
                return this.m_MsInstallerConnector;
            }
        }

        /// <summary>
        /// True only when a connector exists and reports itself initialized; false after the
        /// protected parameterless constructor or a failed construction.
        /// </summary>
        protected bool MsiDatabaseIsInitialized()
        {
            return (this.m_MsInstallerConnector != null) && this.m_MsInstallerConnector.IsInitialized();
        }

        public MsiFeatureStore MsiFeatures
        {
            get
            {
                return this.m_MsiFeatures;
            }
        }

        public MsiPropertyStore MsiPropertyStore
        {
            get
            {
                return this.m_MsiPropertyStore;
            }
        }

        /// <summary>
        /// Both stores receive the connector created here, so they depend on it staying open until
        /// CloseMsiFile or Dispose runs.
        /// </summary>
        public MsiFile(String fileName)
        {
            try
            {
                this.m_FileInfo = new FileInfo(fileName);
                this.m_MsInstallerConnector = new MsInstallerConnector(this.FileInfo);
                this.m_MsInstallerConnector.MsInstaller.UILevel = MsiUILevel.msiUILevelBasic;
                // This assignment replaces the previous one, so msiUILevelHideCancel is the level
                // in effect afterwards.
                this.m_MsInstallerConnector.MsInstaller.UILevel = MsiUILevel.msiUILevelHideCancel;
                this.m_MsiFeatures = new MsiFeatureStore(this.MsInstallerConnector);
                this.m_MsiPropertyStore = new MsiPropertyStore(this.MsInstallerConnector);
            }
            catch (Exception e)
            {
                this.m_MsiFeatures = null;
                this.m_MsiPropertyStore = null;
                try
                {
                    // The connector is disposed only if it reports initialized; errors from that
                    // Dispose are swallowed so the original exception is the one reported.
                    if (this.MsiDatabaseIsInitialized())
                    {
                        this.m_MsInstallerConnector.Dispose();
                    }
                }
                catch
                {
                }
                finally
                {
                    // The finally runs after either branch, so a failed construction always ends
                    // in MsiAccessException wrapping the original exception, with no partly built
                    // object returned.
                    this.m_MsInstallerConnector = null;
                    this.m_FileInfo = null;
                    Log.Logger.Error("Can't get the needed information from MSI file: \"{0}\", exception: \"{1}\".", fileName, e.Message);
                    throw new MsiAccessException(String.Format("Can't get the needed information from MSI file: \"{0}\".", fileName), e);
                }
            }
        }

        protected MsiFile()
        {
        }

        /// <summary>
        /// Reads the bytes through BinariesTableAccess on the shared connector; when the connector
        /// is not initialized it throws MsiAccessException rather than returning null.
        /// </summary>
        public Byte[] GetPackageDbData()
        {
            Byte[] result = null;
            if (this.MsiDatabaseIsInitialized())
            {
                result = BinariesTableAccess.GetBinaryData(this.MsInstallerConnector, "CumulativePackageDB");
            }
            else
            {
                throw new MsiAccessException(String.Format("The msi database interface is not initialized. Can't read the packageDB from file \"{0}\".", this.FileInfo != null ? this.FileInfo.FullName : "unknown"));
            }

            return result;
        }

        /// <summary>
        /// When there is no initialized connector it only logs a trace and does not throw.
        /// </summary>
        public void CloseMsiFile()
        {
            if (this.MsiDatabaseIsInitialized())
            {
                Log.Logger.Trace("Closing the msi database interface for file \"{0}\".", this.m_FileInfo != null ? this.m_FileInfo.FullName : "unknown");
                this.m_MsInstallerConnector.Dispose();
            }
            else
            {
                Log.Logger.Trace("Can't close the msi database interface for file \"{0}\". Not initialized.", this.m_FileInfo != null ? this.m_FileInfo.FullName : "unknown");
            }
        }

        /// <summary>
        /// Gives derived classes a guard that throws ObjectDisposedException once Dispose has
        /// completed.
        /// </summary>
        protected void CheckDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
        }

        /// <summary>
        /// Only the first call does work. An exception from closing is logged and rethrown, but the
        /// finally still clears the fields and sets disposed, so a later call will not try to close
        /// again.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                try
                {
                    this.CloseMsiFile();
                }
                catch (Exception e)
                {
                    Log.Logger.Error("Error disposing the MsiFile object for msi file \"{0}\". Exception: \"{1}\".", this.m_FileInfo != null ? this.m_FileInfo.FullName : "unknown", e.Message);
                    Log.Logger.Fatal("Stack trace: {0}", Log.FullStackTrace(e));
                    throw e;
                }
                finally
                {
                    this.m_MsiFeatures = null;
                    this.m_MsInstallerConnector = null;
                    this.m_FileInfo = null;

                    this.disposed = true;
                }
            }
        }
    }
}
