/*
 * Models an uninstall (ARP) registry entry for one patch, stored under a key named after the main
 * product key with the patch version appended. One constructor builds a new entry from supplied
 * values and MSI product code and patch code pairs. The other loads an existing entry and parses
 * those pairs back out of the torneTecCreated value. WriteArpEntryToRegistry fills in
 * torneTecCreated, UninstallString and PatchVersion before handing over to the base class write.
 * GetAllPatches scans the machine-wide uninstall key and loads every patch key that belongs to a
 * main entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using torneTec.SetupGen.Helpers.Logging;
using Microsoft.Win32;
using System.IO;
using torneTec.SetupGen.Helpers.Arp.Exceptions;

namespace torneTec.SetupGen.Helpers.Arp
{
    /// <summary>
    /// Uninstall list entry for one patch: the key name is the main product key name followed by
    /// the patch version, and the value torneTecCreated holds a timestamp and the MSI product code
    /// and patch code pairs.
    /// </summary>
    public class ArpPatchEntry : ArpEntry
    {
        #region Properties

        /// <summary>
        /// Main product key name as passed to the constructor, without the patch version that
        /// ArpRegistryKeyName carries; the uninstall command line is built from it.
        /// </summary>
        private string m_MainKeyName = null;
        public string MainKeyName
        {
            get
            {
                return m_MainKeyName;
            }
            private set
            {
                m_MainKeyName = value;
            }
        }

        /// <summary>
        /// Pairs that end up in torneTecCreated. The list starts empty, so the constructors can
        /// Clear and AddRange without a null check. The getter hands out the list itself, so
        /// callers can change its contents even though the setter is private.
        /// </summary>
        private List<MsiProductCodePatchGuidPair> m_PatchedMsiProductCodes = new List<MsiProductCodePatchGuidPair>();
        public List<MsiProductCodePatchGuidPair> PatchedMsiProductCodes
        {
            get
            {
                return m_PatchedMsiProductCodes;
            }
            private set
            {
                m_PatchedMsiProductCodes = value;
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Builds a new entry that is not yet written. The base class gets the plain concatenation,
        /// e.g. main key "MAIN" and version "1.2.3" give "MAIN1.2.3". patchVersion is validated
        /// only after that base call has run.
        /// </summary>
        public ArpPatchEntry(string arpMainKeyName, string patchVersion, IDictionary<string, string> values, IEnumerable<MsiProductCodePatchGuidPair> patchCodes)
            : base(arpMainKeyName + patchVersion, values)
        {
            if (string.IsNullOrEmpty(patchVersion))
            {
                Log.Logger.Fatal("Parameter patchVersion must not be empty.");
                throw new ArgumentNullException("patchVersion", "Parameter patchVersion must not be empty.");
            }
            // MsiVersion's string form is taken as the canonical one. When it differs from the
            // input, both the version string and the key name are rebuilt from it, and on this
            // path the key name is upper-cased, unlike the name given to the base constructor.
            MsiVersion ver = new MsiVersion(patchVersion);
            if (ver.ToString() != patchVersion)
            {
                Log.Logger.Warn("Normalizing supplied version string \"{0}\" to \"{1}\".", patchVersion, ver.ToString());
                patchVersion = ver.ToString();
                ArpRegistryKeyName = arpMainKeyName.ToUpper() + patchVersion.ToUpper();
            }
            // Checked before anything is stored, so a null list leaves no PatchVersion value
            // behind in Values.
            if (null == patchCodes)
            {
                Log.Logger.Fatal("Parameter patchCodes must not be null.");
                throw new ArgumentNullException("patchCodes", "Parameter patchCodes must not be null.");
            }
            Log.Logger.Trace("Creating patch ARP entry object. ARP registry key: \"{0}\", patch version: \"{1}\", {2} values.",
                arpMainKeyName, patchVersion, values.Count);
            MainKeyName = arpMainKeyName;
            // Records the normalized version; WriteArpEntryToRegistry later overwrites it with the
            // string form of Version.
            Values.Add("PatchVersion", new RegistryData(RegistryValueKind.String, patchVersion));

            // AddRange copies the pairs into this entry's own list, so later changes to the
            // caller's collection are not seen here.
            PatchedMsiProductCodes.Clear();
            PatchedMsiProductCodes.AddRange(patchCodes);
        }

        /// <summary>
        /// Loads an existing entry; throws ArpAccessException if torneTecCreated is missing or
        /// cannot be parsed.
        /// </summary>
        public ArpPatchEntry(string arpMainKeyName, string patchVersion)
            : base(arpMainKeyName + patchVersion)
        {
            // As in the other constructor, the base call has already run with the raw concatenated
            // key name before this check.
            if (string.IsNullOrEmpty(patchVersion))
            {
                Log.Logger.Fatal("Parameter patchVersion must not be empty.");
                throw new ArgumentNullException("patchVersion", "Parameter patchVersion must not be empty.");
            }
            // Normalizing here leaves ArpRegistryKeyName unchanged; only the PatchVersion value
            // receives the canonical string.
            MsiVersion ver = new MsiVersion(patchVersion);
            if (! ver.ToString().Equals(patchVersion))
            {
                Log.Logger.Warn("Normalizing supplied version string \"{0}\" to \"{1}\".", patchVersion, ver.ToString());
                patchVersion = ver.ToString();
            }
            MainKeyName = arpMainKeyName;
            // The indexer replaces any PatchVersion value already in Values, so the normalized
            // input version wins over a stored one.
            Values["PatchVersion"] = new RegistryData(RegistryValueKind.String, patchVersion);

            try
            {
                // A key without torneTecCreated is rejected here, and GetAllPatches relies on this
                // exception to skip such keys.
                if (string.IsNullOrEmpty(TornetecCreated))
                {
                    Log.Logger.Fatal("The registry value \"{0}\" with the MSI patch codes of the installed MSI patch files is missing.", "torneTecCreated");
                    throw new ArpAccessException(string.Format("The registry value \"{0}\" with the MSI patch codes of the installed MSI patch files is missing.", "torneTecCreated"));
                }
                // The string has the layout that WriteArpEntryToRegistry writes: a timestamp
                // followed by the concatenated pair strings. Splitting it is left to
                // GetListFromString.
                IList<MsiProductCodePatchGuidPair> patchProductCodeList = MsiProductCodePatchGuidPair.GetListFromString(TornetecCreated);
                PatchedMsiProductCodes.Clear();
                PatchedMsiProductCodes.AddRange(patchProductCodeList);
            }
            catch (ArpAccessException)
            {
                // Rethrown unchanged, so the missing-value error is not wrapped a second time by
                // the general handler below.
                throw;
            }
            catch(Exception ex)
            {
                // Any other failure, such as a parse error, is wrapped in ArpAccessException with
                // the original as inner exception, so callers only need to catch one type.
                Log.Logger.Error("Can't read the MSI product codes - patch guid pairs from the ARP key {0}, exception: \"{1}\".", ArpRegistryKeyName, ex.Message);
                throw new ArpAccessException(string.Format("Can't read the MSI product codes - patch guid pairs from the ARP key {0}.", ArpRegistryKeyName), ex);
            }
        }

        /// <summary>
        /// Reachable only from derived classes. It sets no MainKeyName, so that property stays
        /// null.
        /// </summary>
        protected ArpPatchEntry() { /* prevent instantiation without parameters */ }
        #endregion

        /// <summary>
        /// Write the values in Values to the target registry key defined in ArpRegistryKeyName, overwriting existing values.
        /// </summary>
        /// <returns>the registry key name of the updated ARP registry key.</returns>
        public string WriteArpEntryToRegistry(string patchInstallerPath)
        {
            // The path is checked in stages: null, empty, FileInfo construction, then existence.
            // Each stage throws an argument exception before any value in Values is changed.
            FileInfo patchInstaller = null;
            if (null == patchInstallerPath)
            {
                Log.Logger.Fatal("Parameter patchInstallerPath must not be null.");
                throw new ArgumentNullException("patchInstallerPath", "Parameter patchInstallerPath must not be null.");
            }
            if (string.Empty == patchInstallerPath)
            {
                Log.Logger.Fatal("Parameter patchInstallerPath must not be empty.");
                throw new ArgumentException("Parameter patchInstallerPath must not be empty.", "patchInstallerPath");
            }
            try
            {
                patchInstaller = new FileInfo(patchInstallerPath);
            }
            catch(Exception ex)
            {
                Log.Logger.Fatal("Can't get FileInfo object for file \"{0}\", exception: \"{1}\".", patchInstallerPath, ex.Message);
                // A path that FileInfo cannot represent is reported as an argument error, with the
                // original exception kept as inner exception.
                throw new ArgumentException(string.Format("Can't get FileInfo object for file \"{0}\".", patchInstallerPath), "patchInstaller", ex);
            }
            // The file must exist because its full path becomes the program in UninstallString.
            if (!patchInstaller.Exists)
            {
                Log.Logger.Fatal("The patchInstaller \"{0}\" must be an existing file.", patchInstaller);
                throw new ArgumentException(string.Format("The torneTec Setup \"{0}\" must be an existing file.", patchInstaller), "patchInstaller");
            }
            Log.Logger.Trace("Writing update ARP registry key \"{0}\". Used torneTec Setup: \"{1}\"", ArpRegistryKeyName, patchInstaller.FullName);
            string ret = null;
            try
            {
                // Local time, formatted as year-month-day hour:minute. The trailing space in the
                // pattern separates it from the first pair, and the pairs themselves are appended
                // with no separator between them.
                DateTime now = DateTime.Now;
                StringBuilder productCodes = new StringBuilder(now.ToString("yyyy-MM-dd HH:mm "));
                foreach(MsiProductCodePatchGuidPair mpcGuid in PatchedMsiProductCodes)
                {
                    productCodes.Append(mpcGuid.ToString());
                }
                Log.Logger.Trace("New value: \"{0}\" = \"{1}\".", 
                    "torneTecCreated", productCodes);
                // Replaced on each write, so the timestamp shows the latest write.
                Values["torneTecCreated"] = new RegistryData(RegistryValueKind.String, productCodes.ToString());

                {
                    // For example "setup.exe" --uninstall "MAIN" --version "1.2.3"; the main key
                    // name is passed, not the patch key name.
                    String uninst = String.Format("\"{0}\" --uninstall \"{1}\" --version \"{2}\"", 
                        patchInstaller.FullName, MainKeyName, Version.ToString());
                    Log.Logger.Trace("Write new UninstallString value: \"UninstallString\": \"{0}\".", uninst);
                    // Version comes from the base class. It goes into the command line and, on the
                    // next line, into PatchVersion, so the two agree even if PatchVersion held a
                    // different string before.
                    Values["UninstallString"] = new RegistryData(RegistryValueKind.String, uninst);
                    Values["PatchVersion"] = new RegistryData(RegistryValueKind.String, Version.ToString());
                    // The parameterless overload writes all of Values to the registry and supplies
                    // the key name that is returned.
                    ret = WriteArpEntryToRegistry();
                }
            }
            catch(Exception ex)
            {
                // Every failure after validation, including one in the base write, surfaces as
                // ArpAccessException. The validation errors above are thrown outside this try and
                // keep their argument exception types.
                Log.Logger.Fatal("Error creating the registry values for ARP entry \"{0}\", exception: \"{1}\".", ArpRegistryKeyName, ex.Message);
                Log.Logger.Fatal("Stack trace: {0}", Log.FullStackTrace(ex));
                throw new ArpAccessException(string.Format("Error creating the registry values for ARP entry \"{0}\".", ArpRegistryKeyName), ex);
            }
            return ret;
        }

        /// <summary>
        /// Prefers PatchVersion and falls back to DisplayVersion; it returns null when neither
        /// holds a non-empty string. The kind check comes before each cast, so only String values
        /// are cast.
        /// </summary>
        public override MsiVersion GetVersionInfo()
        {
            Log.Logger.Trace("Get version info for patch \"{0}\".", ArpRegistryKeyName);
            if (null == Values || 0 == Values.Count)
            {
                Log.Logger.Error("No values found. Object not initialized?");
                return null;
            }
            RegistryData data;
            string version;
            if (Values.TryGetValue("PatchVersion", out data) && RegistryValueKind.String == data.kind
                && null != data.data && 0 < ((string)data.data).Length)
            {
                version = (string)data.data;
                Log.Logger.Trace("Using version info from registry value \"{0}\": \"{1}\".", "PatchVersion", version);
            }
            else
            {
                if (Values.TryGetValue("DisplayVersion", out data) && RegistryValueKind.String == data.kind
                    && null != data.data && 0 < ((string)data.data).Length)
                {
                    version = (string)data.data;
                    Log.Logger.Trace("Using version info from registry value \"{0}\": \"{1}\".", "DisplayVersion", version);
                }
                else
                {
                    Log.Logger.Error("Neither value \"{0}\" nor value \"{1}\" exists or is valid. No version info available.", "PatchVersion", "DisplayVersion");
                    return null;
                }
            }
            // MsiVersion parses the chosen string; any exception it throws is not caught here.
            MsiVersion ver = new MsiVersion(version);
            Log.Logger.Trace("Found version info: \"{0}\".", ver.ToString());
            return ver;
        }

        /// <summary>
        /// Finds every uninstall key whose name starts with the main key name, and returns the
        /// patches that have both torneTecCreated and PatchVersion, or null instead of an empty
        /// list.
        /// </summary>
        public static List<ArpPatchEntry> GetAllPatches(ArpMainEntry mainProductArpEntry)
        {
            if (null == mainProductArpEntry)
            {
                Log.Logger.Fatal("Parameter mainProductArpEntry must not be null.");
                throw new ArgumentNullException("mainProductArpEntry", "mainProductArpEntry must not be null.");
            }
            Log.Logger.Trace("Collecting all patches for product \"{0}\".", mainProductArpEntry.ArpRegistryKeyName);
            List<ArpPatchEntry> foundPatches = new List<ArpPatchEntry>();
            try
            {
                // Opened read-only under HKEY_LOCAL_MACHINE. If the key is missing, OpenSubKey
                // returns null and the call on the next line throws; that exception, like any
                // other open failure, is turned into ArpAccessException by the outer handler.
                using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", false))
                {
                    string[] subkeys = uninstallKey.GetSubKeyNames();
                    for (int idx = 0; idx < subkeys.Length; ++idx)
                    {
                        string subkey = subkeys[idx];
                        try
                        {
                            // The prefix test ignores case, as the registry does; the rest of the key
                            // name is taken as the patch version.
                            if (subkey.StartsWith(mainProductArpEntry.ArpRegistryKeyName, StringComparison.OrdinalIgnoreCase) && !string.Equals(subkey, mainProductArpEntry.ArpRegistryKeyName, StringComparison.OrdinalIgnoreCase))
                            {
                                // The part after the prefix is taken as the patch version, e.g.
                                // main "MAIN" and subkey "main1.2.3" give "1.2.3". The loading
                                // constructor then normalizes it.
                                string patchVersion = subkey.Substring(mainProductArpEntry.ArpRegistryKeyName.Length);
                                // A key that shares the prefix but lacks torneTecCreated fails
                                // inside this constructor and ends in the per-key handler below.
                                ArpPatchEntry patch = new ArpPatchEntry(mainProductArpEntry.ArpRegistryKeyName, patchVersion);
                                if (null != patch)
                                {
                                    if (null != patch.TornetecCreated && patch.Values.ContainsKey("PatchVersion"))
                                    {
                                        string patchVersionStr = patch.Version.ToString();
                                        Log.Logger.Trace("Found patch \"{0}\" with version \"{1}\".", patch.ArpRegistryKeyName, patchVersionStr);
                                        foundPatches.Add(patch);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures are logged per subkey and that key is skipped, so one
                            // unreadable or unrelated key with the same prefix does not stop the
                            // scan.
                            Log.Logger.Error("Error accessing registry key \"{0}\\{1}\". Exception: \"{2}\".", uninstallKey.Name, subkey, ex.Message);
                            Log.Logger.Error("Stack trace: {0}", Log.FullStackTrace(ex));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Logger.Error("Error collecting the installed patches for the product \"{0}\". Exception: \"{1}\".", mainProductArpEntry.ArpRegistryKeyName, ex.Message);
                throw new ArpAccessException(string.Format("Error collecting the installed patches for the product \"{0}\".", mainProductArpEntry.ArpRegistryKeyName), ex);
            }
            if (0 < foundPatches.Count)
            {
                Log.Logger.Trace("Found \"{0}\" patches.", foundPatches.Count);
                return foundPatches;
            }
            else
            {
                Log.Logger.Trace("Found no patches.");
                return null;
            }
        }
    }
}
