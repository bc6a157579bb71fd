/*
 * Builds an in-memory index of an MSI file's features together with the package tree stored inside
 * it. The constructor first deserializes the package tree from the ReducedPackageDB binary stream
 * and then reads every Feature table row into FeaturesById through a ReadTable callback. Next it
 * calls GetFeatureSizes, which opens an installer session, runs the costing actions and stores
 * each feature's local size. Finally it indexes features whose IDs convert to a Guid in
 * FeaturesByGuid and checks each one against the package tree. Lookups by ID or Guid return null
 * when nothing matches.
 */
using torneTec.SetupGen.Helpers.MsInstallerInterface;
using torneTec.SetupGen.Helpers.Logging;
using torneTec.SetupGen.PackageDB;
using System;
using System.Collections.Generic;
using System.Linq;
using WindowsInstaller;

namespace torneTec.SetupGen.Helpers.MsiFileAccess
{
    /// <summary>
    /// Extract features from MsiDatabase and store them in package.xml compatible data structure.
    /// </summary>
    public class MsiFeatureStore
    {
        /// <summary>
        /// name of the table in MSI db that defines msi features
        /// </summary>
        private const string FeatureTableName = "Feature";

        /// <summary>
        /// number of columns expected in feature table, additional columns are currently ignored
        /// </summary>
        private const int FeatureTableNumColumns = 8;

        /// <summary>
        /// This is the container
        /// </summary>
        private PackageTree m_PackageTree = null;

        /// <summary>
        /// Keyed by the Feature column with the default case-sensitive string comparer. When the
        /// table holds the same ID twice, the first row is kept and later ones are only logged.
        /// </summary>
        private Dictionary<string, MsiFeature> m_FeaturesById = new Dictionary<string, MsiFeature>();

        /// <summary>
        /// Holds only features whose ID FeatureIdToGuid accepts. If two IDs give the same Guid, the
        /// one met first while enumerating Features is kept.
        /// </summary>
        private Dictionary<Guid, MsiFeature> m_FeaturesByGuid = new Dictionary<Guid, MsiFeature>();

        /// <summary>
        /// private dictionary used for faster access to the list of all features
        /// </summary>
        private Dictionary<string, MsiFeature> FeaturesById
        {
            get { return m_FeaturesById; }
        }

        /// <summary>
        /// private dictionary used for faster access to the list of all features
        /// </summary>
        private Dictionary<Guid, MsiFeature> FeaturesByGuid
        {
            get { return m_FeaturesByGuid; }
        }

        /// <summary>
        /// public collection to access all features
        /// </summary>
        public System.Collections.Generic.ICollection<MsiFeature> Features
        {
            // Returns the dictionary's live value view, not a copy. Its enumeration order is not
            // guaranteed to follow the table's row order.
            get { return (m_FeaturesById.Values); }
        }

        public System.Collections.Generic.ICollection<Guid> FeatureGuids
        {
            get { return (FeaturesByGuid.Keys); }
        }

        /// <summary>
        /// A null featureID makes TryGetValue throw ArgumentNullException; an unknown ID returns
        /// null.
        /// </summary>
        public MsiFeature GetFeatureByID(string featureID)
        {
            MsiFeature _feature = null;
            FeaturesById.TryGetValue(featureID, out _feature);
            return _feature;
        }

        public MsiFeature GetFeatureByGuid(Guid featureGuid)
        {
            MsiFeature _feature = null;
            FeaturesByGuid.TryGetValue(featureGuid, out _feature);
            return _feature;
        }

        public PackageTree PackageTree 
        {
            get { return m_PackageTree; }
            private set { m_PackageTree = value; }
        }
        /// <summary>
        /// Constructor, extracts the features from MsiDatabase.
        /// </summary>
        /// <param name="cnMsiDB">MsiDatabase connector.</param>
        public MsiFeatureStore(MsInstallerConnector cnMsiDB)
        {
            if (null == cnMsiDB)
            {
                throw new ArgumentNullException("msiDB", "msiDB must not be empty.");
            }

            try
            {
                // The whole package tree comes from the MSI's Binary table. A missing stream or
                // data that cannot be deserialized ends construction with MsiAccessException. The
                // tree is then renamed from the file name, so Setup.msi gives
                // "FeatureStore_Setup.msi".
                byte[] serializedPackageTree = BinariesTableAccess.GetBinaryData(cnMsiDB, "ReducedPackageDB");
                PackageTree = PackageTree.DeSerializePackageTree(serializedPackageTree);
                PackageTree.Name = "FeatureStore_" + cnMsiDB.MsiFile.Name;
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Could not get the package DB from MSI file \"{0}\", exception: \"{1}\".", cnMsiDB.MsiFile.FullName, ex.Message);
                throw new MsiAccessException(string.Format("Could not get the package DB from MSI file \"{0}\".", cnMsiDB.MsiFile.FullName), ex);
            }

            Log.Logger.Trace("Reading features from Msi file {0}:", cnMsiDB.MsiFile.FullName);
            MsInstallerConnector.ReadRow recordHandler = new MsInstallerConnector.ReadRow(
            delegate(Record featureRecord)
            {
                // Record fields are read by 1-based column: 1 ID, 2 parent, 3 title, 4
                // description, 5 display, 6 level, 7 directory and 8 attributes, matching the
                // eight columns FeatureTableNumColumns names.
                string featureID = featureRecord[1];
                string featureTitle = featureRecord[3];
                if (FeaturesById.ContainsKey(featureID))
                {
                    Log.Logger.Error("new MsiFeatureStore: ignoring duplicate feature ID:\"{0}\", title:\"{1}\" in MSI file \"{2}\"",
                            featureID, featureTitle, cnMsiDB.MsiFile.FullName);
                    return (true);
                }
                else
                {
                    MsiFeature msiFeature = new MsiFeature();
                    msiFeature.FeatureID = featureID;
                    msiFeature.Feature_Parent = featureRecord[2];
                    msiFeature.Title = featureTitle;
                    msiFeature.Description = featureRecord[4];
                    msiFeature.Display = featureRecord.IntegerData[5];
                    msiFeature.Level = featureRecord.IntegerData[6];
                    msiFeature.Directory_ = featureRecord[7];
                    try
                    {
                        // The integer column is narrowed to Int16 before it becomes the attributes
                        // enum. A rejected value is reported in hex, so 24 shows as 0x0018.
                        msiFeature.Attributes = (MsiFeature.MsiFeatureAttributes)(Int16)featureRecord.IntegerData[8];
                    }
                    catch (ArgumentException ex)
                    {
                        Log.Logger.Error("Features table \"{0}\" in MSI file \"{1}\": unknown attribute 0x{2:x4} for msiFeature.Attributes, exception: \"{3}\".",
                        new object[] { FeatureTableName, cnMsiDB.MsiFile.FullName, featureRecord.IntegerData[8], ex.Message });
                        throw new MsiAccessException(string.Format("Features table \"{0}\" in MSI file \"{1}\": unknown attribute 0x{2:x4} for msiFeature.Attributes.",
                        FeatureTableName, cnMsiDB.MsiFile.FullName, featureRecord.IntegerData[8]), ex);
                    }
                    FeaturesById.Add(msiFeature.FeatureID, msiFeature);

                    Log.Logger.Trace("    FeatureId; \"{0}\", Title: \"{1}\"", featureID, featureTitle);

                    return (true);
                }
            });

            try
            {
                // Any exception that escapes ReadTable, including a read failure, is logged and
                // rethrown as MsiAccessException with the original exception inside.
                cnMsiDB.ReadTable(FeatureTableFormat, MsiContainerConstants.FeaturesTableSqlSelectAll, null, recordHandler);
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Could not get the list of features from MSI file \"{0}\", exception: \"{1}\".", cnMsiDB.MsiFile.FullName, ex.Message);
                throw new MsiAccessException(string.Format("Could not get the list of features from MSI file \"{0}\".", cnMsiDB.MsiFile.FullName), ex);
            }
            Log.Logger.Trace("Finished reading features from Msi file.");
            // Sizes are read only after all rows are in FeaturesById, because GetFeatureSizes
            // walks that dictionary. It does not throw when the package cannot be opened; it sets
            // every size to 0 instead.
            GetFeatureSizes(cnMsiDB, FeaturesById);

            Log.Logger.Trace("Adding package information to the features:");
            foreach(MsiFeature msiFeature in this.Features)
            {
                Guid featureGuid;
                // A feature whose ID does not convert to a Guid stays in Features but is only
                // traced. A feature whose ID converts is kept even if the package tree has no
                // package with that Guid; that case is logged as an error.
                if (MsiFeature.FeatureIdToGuid(msiFeature.FeatureID, out featureGuid))
                {
                    if (!FeaturesByGuid.ContainsKey(featureGuid))
                    {
                        FeaturesByGuid.Add(featureGuid, msiFeature);
                    }
                    else
                    {
                        Log.Logger.Info("'Guid'-feature \"{0}\" with this guid already added (MSI file \"{1}\")", msiFeature.FeatureID, cnMsiDB.MsiFile.FullName);
                    }
                    Package package = PackageTree.GetPackageByGuid(featureGuid);
                    if (null == package)
                    {
                        Log.Logger.Error("Found 'Guid'-feature without corresponding package: \"{0}\" in MSI file \"{1}\"", msiFeature.FeatureID, cnMsiDB.MsiFile.FullName);
                    }
                    else
                    {
                        Log.Logger.Trace("    feature: \"{0}\" package name: \"{1}\"", msiFeature.FeatureID, package.Name);
                    }
                }
                else
                {
                    Log.Logger.Trace("Found feature without corresponding package: \"{0}\" in MSI file \"{1}\"", msiFeature.FeatureID, cnMsiDB.MsiFile.FullName);
                }
            }
            Log.Logger.Trace("Finished adding package information to the features.");
        }

        /// <summary>
        /// private default constructor.
        /// </summary>
        private MsiFeatureStore()
        {
        }

        /// <summary>
        /// This is not a "real" table definition used to access an MSI db. This is to determine the primary key for our feature table containing
        /// all features.
        /// </summary>
        private static MsInstallerDbTableDefinition FeatureTableFormat = MsiContainerConstants.FeatureTableFormat;


        /// <summary>
        /// Open the MSI package, run the costing actions and store the local install size of each feature.
        /// </summary>
        /// <param name="msInstallerConnector"></param>
        public static void GetFeatureSizes(MsInstallerConnector msInstallerConnector, Dictionary<string, MsiFeature> featuresById)
        {
            Log.Logger.Trace("Read the feature size for each feature.");
            Session session = null;
            try
            {
                // Turning the UI off before OpenPackage keeps the session from showing installer
                // dialogs. The normal path and the open-failure path both set the level to
                // msiUILevelHideCancel afterwards.
                msInstallerConnector.MsInstaller.UILevel = MsiUILevel.msiUILevelNone;
                session = msInstallerConnector.MsInstaller.OpenPackage(msInstallerConnector.MsiFile.FullName, 0);
                Log.Logger.Trace("DoAction CostInitialize");
                // The costing actions run in the order CostInitialize, FileCost, CostFinalize,
                // which Windows Installer requires before feature costs can be queried. The
                // install level 32767 is the highest allowed, so every feature with a nonzero
                // level is selected before InstallValidate.
                session.DoAction("CostInitialize");
                Log.Logger.Trace("DoAction FileCost");
                session.DoAction("FileCost");
                Log.Logger.Trace("DoAction CostFinalize");
                session.DoAction("CostFinalize");
                Log.Logger.Trace("SetInstallLevel 32767");
                session.SetInstallLevel(32767);
                Log.Logger.Trace("DoAction InstallValidate");
                session.DoAction("InstallValidate");
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Can't open msi Package \"{0}\" to read the feature sizes. Exception: \"{1}\".", msInstallerConnector.MsiFile.FullName, ex.Message);
                Log.Logger.Error("Feature sizes will be set to 0.");
                Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(ex));
                // A failure anywhere in opening or costing is not passed on. Every feature gets
                // Size 0 and the method returns normally, so the constructor completes with zero
                // sizes.
                foreach (MsiFeature msiFeature in featuresById.Values)
                {
                    msiFeature.Size = 0;
                }
                // An opened session is released and the UI level set back, as at the end.
                if (null != session && System.Runtime.InteropServices.Marshal.IsComObject(session)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(session);
                msInstallerConnector.MsInstaller.UILevel = MsiUILevel.msiUILevelHideCancel;
                return;
            }
            foreach (MsiFeature msiFeature in featuresById.Values)
            {
                int featureSize = 0;
                try
                {
                    Log.Logger.Trace("get_FeatureCost {0}", msiFeature.FeatureID);
                    // msiCostTreeSelfOnly counts only this feature's own components for a local
                    // install, not those of its children. A failure here sets only this feature to
                    // 0, and the loop goes on with the rest.
                    featureSize = session.get_FeatureCost(msiFeature.FeatureID, MsiCostTree.msiCostTreeSelfOnly, MsiInstallState.msiInstallStateLocal);
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Can't get feature cost of feature \"{0}\". Exception: \"{1}\".", msiFeature.FeatureID, ex.Message);
                    Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(ex));
                    Log.Logger.Error("Setting size to 0.");
                    featureSize = 0;
                }
                Log.Logger.Trace("Feature \"{0}\" size: \"{1}\".", msiFeature.FeatureID, featureSize);
                msiFeature.Size = featureSize;
            }
			Log.Logger.Trace("DoAction InstallFinalize");
            // An exception here goes on to the caller after the session is released.
            try
            {
                // The constructor calls this method outside its try blocks, so an exception from
                // here leaves the MsiFeatureStore constructor as it is, not wrapped in
                // MsiAccessException.
                session.DoAction("InstallFinalize");
            }
            catch (Exception)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(session)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(session);
                throw;
            }

            Log.Logger.Debug("Sleeping to let MSI finish.");
            // Every successful call waits a fixed two seconds after InstallFinalize before the
            // session is released.
            System.Threading.Thread.Sleep(2000);

            Log.Logger.Trace("Release the Msi Session object.");
            try
            {
                // FinalReleaseComObject returns the remaining reference count, expected to be 0. A
                // failure here is only logged, and the session variable is cleared either way.
                int cnt = System.Runtime.InteropServices.Marshal.IsComObject(session) ? System.Runtime.InteropServices.Marshal.FinalReleaseComObject(session) : 0;
                Log.Logger.Trace("FinalReleaseComObject returns {0}.", cnt);
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Could not release MSI session object, exception: \"{0}\"", ex.Message);
            }
            finally
            {
                session = null;
            }

            // The UI level passes through msiUILevelBasic and ends at msiUILevelHideCancel, the
            // same final level as the open-failure path.
            msInstallerConnector.MsInstaller.UILevel = MsiUILevel.msiUILevelBasic;
            msInstallerConnector.MsInstaller.UILevel = MsiUILevel.msiUILevelHideCancel;
            Log.Logger.Trace("Finished reading the feature size for each feature.");
        }
    }
}
