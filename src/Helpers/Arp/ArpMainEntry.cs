using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace torneTec.SetupGen.Helpers.Arp
{
    /// <summary>
    /// Represents an ARP entry of a main product. The main product consits of one or more MSI setup files.
    /// </summary>
    public class ArpMainEntry : ArpEntry
    {
        #region Member variables

        /// <summary>
        /// Exposes the complete list of installed MSI packages.
        /// See also <see cref="ArpPatchInstaller"/>
        /// </summary>
        public List<string> InstalledMsiProductCodes
        {
            get
            {
                return m_InstalledMsiProductCodes;
            }
        }

        private List<string> m_InstalledMsiProductCodes = new List<string>();
        #endregion

        #region public methods

        /// <summary>
        /// Creates an <see cref="ArpMainEntry"/> object filled with values and installed MSI product codes.
        /// It is intendend for the standard case, where an ARP entry already exists.
        /// See also <see cref="ArpEntry.ReadArpEntryFromRegistry"/>.
        /// Is called by <see cref="Usage.PackageRegistration.MergedSetupPackage"/>.
        /// </summary>
        /// <param name="arpMainKeyName">The ARP main product key name is the product id of the main product from which the object was read from registry using <see cref="ArpEntry.ReadArpEntryFromRegistry"/>.
        /// In the case of a merged package, this name is either the product id of the merged package itself or the product id of the instance guid.</param>
        /// <param name="values">Dictionary with the data as it is read from the ARP registry entry.</param>
        /// <param name="msiProductCodes">From the <value>torneTecCreated</value> value in the ARP entry read from the registry. This is a list of which MSI packages were installed with the original bootstrapper.</param>
        public ArpMainEntry(string arpMainKeyName, IDictionary<string, string> values, IEnumerable<string> msiProductCodes)
            : base(arpMainKeyName, values)
        {
            if (null == msiProductCodes)
            {
                Logging.Log.Logger.Fatal("Parameter productCodes must not be null.");
                throw new ArgumentNullException("productCodes", "Parameter productCodes must not be null.");
            }
            Logging.Log.Logger.Trace("Creating new main ARP entry. {0} values.", values.Count);
            // Codes are appended as given, so duplicates or nulls in msiProductCodes are kept.
            InstalledMsiProductCodes.AddRange(msiProductCodes);
        }

        /// <summary>
        /// Constructor that initializes the member variables by reading all values from the ARP entry. This
        /// constructor should not (direct or indirect) call <see cref="ArpEntry.ReadArpEntryFromRegistry"/>.
        /// </summary>
        /// <param name="arpMainKeyName">The name of the main ARP entry. This is never a guid.</param>
        public ArpMainEntry(string arpMainKeyName)
            : base(arpMainKeyName)
        {
            if (null == arpMainKeyName)
            {
                Logging.Log.Logger.Fatal("Parameter arpMainKeyName must not be null.");
                throw new ArgumentNullException("arpMainKeyName", "Parameter arpMainKeyName must not be null.");
            }

            if (string.Empty == arpMainKeyName)
            {
                Logging.Log.Logger.Fatal("Parameter arpMainKeyName must not be empty.");
                throw new ArgumentException("Parameter arpMainKeyName must not be empty.", "arpMainKeyName");
            }

            Logging.Log.Logger.Trace("Creating main ARP entry object.");

            // A missing key is not an error here: the object is still created and RegKeyExists
            // stays false, which GetAllInstalledInstances uses to skip instances that are not
            // installed.
            if (!RegKeyExists)
            {
                // There is no such ARP registry entry
                Logging.Log.Logger.Info("Can't extract the product codes of the installed MSI files from the TornetecCreatedKey, because an ARP registry key for product id \"{0}\" does not exist.", arpMainKeyName);
            }
            else
            {
                try
                {
                    // A missing or empty value on an existing key makes the object unusable, so
                    // both cases throw instead of producing an entry with no product codes.
                    if (null != TornetecCreated)
                    {
                        // Found a value "torneTecCreated"
                        if (0 == TornetecCreated.Length)
                        {
                            // The value key exists, but is empty
                            Logging.Log.Logger.Fatal("ARP registry key \"{0}\" value \"{1}\" is empty: can't get the MSI product codes of the installed MSI files.", ArpRegistryKeyName, "torneTecCreated");
                            throw new Exceptions.ArpAccessException(string.Format("ARP registry key \"{0}\" value \"{1}\" is empty: can't get the MSI product codes of the installed MSI files.", ArpRegistryKeyName, "torneTecCreated"));
                        }

                        // Search for the GUIDs of the MSI packages installed by the original bootstrapper.
                        foreach (Match match in Regex.Matches(TornetecCreated, @"\((?<ProductCode>\{[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\})\)"))
                        {
                            // Beware: duplicate picks are possible
                            InstalledMsiProductCodes.Add(match.Groups["ProductCode"].Captures[0].ToString());
                        }
                    }
                    else
                    {
                        Logging.Log.Logger.Error("ARP registry key \"{0}\" value \"{1}\" is missing: can't get the MSI product codes of the installed MSI files.", ArpRegistryKeyName, "torneTecCreated");
                        throw new Exceptions.ArpAccessException(string.Format("ARP registry key \"{0}\" value \"{1}\" is missing: can't get the MSI product codes of the installed MSI files.", ArpRegistryKeyName, "torneTecCreated"));
                    }
                }
                catch (Exceptions.ArpAccessException)
                {
                    // just rethrow this one
                    throw;
                }
                catch (Exception e)
                {
                    Logging.Log.Logger.Error("Can't get the MSI product codes of the installed MSI files from the ARP registry key {0}, exception: \"{1}\".", ArpRegistryKeyName, e.Message);
                    Logging.Log.Logger.Error("Stack trace: {0}", Logging.Log.FullStackTrace(e));
                    // Any other failure is wrapped, so callers only need to handle
                    // ArpAccessException.
                    throw new Exceptions.ArpAccessException(string.Format("Can't get the MSI product codes of the installed MSI files from the ARP registry key {0}.", ArpRegistryKeyName), e);
                }
            }
        }

        /// <summary>
        /// Protected constructor for test purposes.
        /// Only derived opjects are acceptable.
        /// </summary>
        protected ArpMainEntry()
        {
        }

        /// <summary>
        /// Writes a new ARP entry to the registry.
        /// The torneTec specific values <value>torneTecCreated</value> (sic!), <value>ModifyPath</value> and <value>UninstallString</value>
        /// are written using <see cref="bootstrapperPath"/>.
        /// </summary>
        /// <param name="bootstrapperPath">Full path to the bootstrapper executable.</param>
        /// <returns>Returns the name of the ARP registry sub key that was written.</returns>
        public string WriteArpEntryToRegistry(string bootstrapperPath)
        {
            System.IO.FileInfo file = null;

            if (null == bootstrapperPath)
            {
                Logging.Log.Logger.Fatal("Parameter bootstrapperPath must not be null.");
                throw new ArgumentNullException("bootstrapperPath", "Parameter bootstrapperPath must not be null.");
            }

            if (string.Empty == bootstrapperPath)
            {
                Logging.Log.Logger.Fatal("Parameter bootstrapperPath must not be empty.");
                throw new ArgumentException("Parameter bootstrapperPath must not be empty.", "bootstrapperPath");
            }

            try
            {
                // FileInfo throws on malformed paths or invalid characters, and this is reported
                // as an argument error rather than an ARP access error.
                file = new System.IO.FileInfo(bootstrapperPath);
            }
            catch (Exception e)
            {
                Logging.Log.Logger.Fatal("Can't get FileInfo object for file \"{0}\", exception: \"{1}\".", bootstrapperPath, e.Message);

                throw new ArgumentException(string.Format("Can't get FileInfo object for file \"{0}\".", bootstrapperPath), "bootstrapperPath", e);
            }

            // The bootstrapper must exist now, because ModifyPath and UninstallString point to it.
            if (!file.Exists)
            {
                Logging.Log.Logger.Fatal("The bootstrapper \"{0}\" must be an existing file.", bootstrapperPath);
                throw new ArgumentException(string.Format("The bootstrapper \"{0}\" must be an existing file.", bootstrapperPath), "bootstrapperPath");
            }

            Logging.Log.Logger.Trace("Writing main ARP registry key \"{0}\". Used bootstrapper: \"{1}\"", ArpRegistryKeyName, bootstrapperPath);

            try
            {
                DateTime now = DateTime.Now;
                // The value starts with a local time stamp and is followed by one "(code)" per
                // package, for example "2020-01-31 14:05 ({A…})({B…})". The constructor parses
                // this format back, so both sides must change together.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(now.ToString("yyyy-MM-dd HH:mm "));
                foreach (string pc in InstalledMsiProductCodes)
                {
                    sb.Append("(");
                    sb.Append(pc);
                    sb.Append(")");
                }
                Logging.Log.Logger.Trace("New value: \"{0}\" = \"{1}\".", "torneTecCreated", sb);
                Values["torneTecCreated"] = new RegistryData(Microsoft.Win32.RegistryValueKind.String, sb.ToString());

                // The executable path and the key name are quoted, so a path that contains spaces
                // stays one argument.
                string modify = string.Format("\"{0}\" --modify \"{1}\"", file.FullName, ArpRegistryKeyName);
                string uninstall = string.Format("\"{0}\" --uninstall \"{1}\"", file.FullName, ArpRegistryKeyName);
                Logging.Log.Logger.Trace("Write new ModifyPath value: \"{0}\": \"{1}\".", "ModifyPath", modify);
                Logging.Log.Logger.Trace("Write new UninstallString value: \"{0}\": \"{1}\".", "UninstallString", uninstall);

                Values["ModifyPath"] = new RegistryData(Microsoft.Win32.RegistryValueKind.String, modify);
                Values["UninstallString"] = new RegistryData(Microsoft.Win32.RegistryValueKind.String, uninstall);

                // All values must be set in Values before this call, because it writes the whole
                // dictionary.
                WriteArpEntryToRegistry(); // Write all values

            }
            catch (Exception e)
            {
                Logging.Log.Logger.Fatal("Error creating the registry values for ARP entry \"{0}\", exception: \"{1}\".", ArpRegistryKeyName, e.Message);
                Logging.Log.Logger.Fatal("Stack trace: {0}", Logging.Log.FullStackTrace(e));

                throw new Exceptions.ArpAccessException(string.Format("Error creating the registry values for ARP entry \"{0}\".", ArpRegistryKeyName), e);
            }

            // The returned name is the key written, not the bootstrapper path.
            return ArpRegistryKeyName;
        }

        /// <summary>
        /// Deletes the ARP registry key <member>ArpRegistryKeyName</member> that was read by the constructor.
        /// </summary>
        /// <exception cref="InvalidOperationException">The ArpRegistryKeyName field is not valid.</exception>
        /// <exception cref="Exceptions.ArpAccessException">Error accessing the ARP registry entry. For details look at the logging file.</exception>
        public override void RemoveArpEntryFromRegistry()
        {
            Logging.Log.Logger.Trace("Removing ARP entry \"{0}\".", ArpRegistryKeyName);
            if (null == ArpRegistryKeyName || string.Empty == ArpRegistryKeyName)
            {
                Logging.Log.Logger.Fatal("Can't delete ARP entry, because no valid ArpRegistryKeyName is set.");
                throw new InvalidOperationException("Can't delete ARP entry, because no valid ArpRegistryKeyName is set.");
            }

            Microsoft.Win32.RegistryKey subkey = null;
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true))
                {
                    bool arpEntryFound = false;
                    // The match ignores case: the key itself and the patch entries of this product
                    // (ArpRegistryKeyName followed by a four-part version) are candidates, so more
                    // than one can be deleted in a single call.
                    foreach ( string key_string in key.GetSubKeyNames())
                    {
                        Logging.Log.Logger.Trace("Search for part of Value {0} in key {1}", key_string, ArpRegistryKeyName);
                        // The Uninstall key is assumed to open. If it does not, key is null and
                        // the resulting exception is wrapped into ArpAccessException below.
                        if (Regex.IsMatch(key_string, "^" + Regex.Escape(ArpRegistryKeyName) + @"(\d+\.\d+\.\d+\.\d+)?$", RegexOptions.IgnoreCase))
                        {
                            Logging.Log.Logger.Trace("arpEntryFound true");
                            // The subkey is opened read-only, only to inspect its value names. It
                            // is closed before the tree delete, so no open handle remains on the
                            // key being deleted.
                            subkey = key.OpenSubKey(key_string);
                            arpEntryFound = true;
                            // Make sure that this subkey has a value called "torneTecCreated", otherwise we must not delete it!
                            bool tornetecCreatedFound = false;
                            foreach (string valueName in subkey.GetValueNames())
                            {
                                // The check is case-sensitive and exact, so only entries that
                                // carry this marker value are deleted. Foreign entries that share
                                // the prefix are left alone.
                                if (valueName == "torneTecCreated")
                                {
                                    Logging.Log.Logger.Trace("tornetecCreatedFound true");
                                    tornetecCreatedFound = true;
                                    break;
                                }
                            }
                            subkey.Close();
                            subkey = null;
                            if (!tornetecCreatedFound)
                            {
                                Logging.Log.Logger.Warn("Will not delete ARP registry key \"{0}\", because it is not created by the bootstrapper", ArpRegistryKeyName);
                            }
                            else
                            {
                                Logging.Log.Logger.Trace("Delete registry SubKeyTree {0}\\{1}.", "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", ArpRegistryKeyName);
                                key.DeleteSubKeyTree(key_string);

                                // RegKeyExists is cleared only when the exact key was deleted.
                                // Deleting other prefix matches does not change it.
                                if (string.Equals(key_string, ArpRegistryKeyName, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Now this key does not exist anymore
                                    RegKeyExists = false;
                                }
                            }
                        }
                    }

                    // When nothing matched the prefix, the key is treated as already gone and this
                    // is not an error.
                    if (!arpEntryFound)
                    {
                        // There is no such ARP registry entry
                        RegKeyExists = false;
                        Logging.Log.Logger.Trace("No ARP entry for ArpMainKeyName \"{0}\" found. Nothing to do.", ArpRegistryKeyName);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Log.Logger.Fatal("Can't delete ARP registry key \"{0}\", exception: \"{1}\".", ArpRegistryKeyName, e.Message);

                throw new Exceptions.ArpAccessException(string.Format("Can't delete ARP registry key \"{0}\".", ArpRegistryKeyName), e);
            }
            finally
            {
                if (null != subkey)
                {
                    subkey.Close();
                }
            }
        }

        /// <summary>
        /// Gets the version of the main product from the <term>MainProductVersion</term>
        /// or the <term>DisplayVersion</term> registry value.
        /// </summary>
        /// <returns>The version info data</returns>
        public override MsiVersion GetVersionInfo()
        {
            Logging.Log.Logger.Trace("Get version info for main product \"{0}\".", ArpRegistryKeyName);

            // Returns null instead of throwing when the object holds no values, for example after
            // the protected constructor.
            if (null == Values || 0 == Values.Count)
            {
                Logging.Log.Logger.Error("No values found. Object not initialized?");
                return null;
            }

            string versionString;

            RegistryData data;
            // MainProductVersion takes precedence over DisplayVersion. Each is used only if it is
            // a non-empty REG_SZ, so a DWORD or empty value falls through to the next source.
            if (Values.TryGetValue("MainProductVersion", out data) && Microsoft.Win32.RegistryValueKind.String == data.kind && null != data.data && 0 != ((string)data.data).Length)
            {
                versionString = (string)data.data;
                Logging.Log.Logger.Trace("Using version info from registry value \"{0}\": \"{1}\".", "MainProductVersion", versionString);
            }
            else if (Values.TryGetValue("DisplayVersion", out data) && Microsoft.Win32.RegistryValueKind.String == data.kind && null != data.data && 0 != ((string)data.data).Length)
            {
                versionString = (string)data.data;
                Logging.Log.Logger.Trace("Using version info from registry value \"{0}\": \"{1}\".", "DisplayVersion", versionString);
            }
            else
            {
                Logging.Log.Logger.Error("Neither value \"{0}\" nor value \"{1}\" exists or is valid. No version info available.", "MainProductVersion", "DisplayVersion");
                return null;
            }
            // MsiVersion parses whatever text was stored, so a malformed version string surfaces
            // here as that constructor's exception.
            MsiVersion ver = new MsiVersion(versionString);
            Logging.Log.Logger.Trace("Found version info: \"{0}\".", ver.ToString());
            return ver;
        }

        /// <summary>
        /// Searches for all instances of the indicated main product. For each instance of the
        /// main product that is installed an instance of <see cref="ArpMainEntry"/> is constructed and
        /// added to the return list. Instance numbers of none existing instances are skipped.
        /// Is used by <see cref="Usage.PackageRegistration.MergedSetupPackage.IsSameMergedProduct"/>.
        /// </summary>
        /// <param name="mainProductCode">The product code of the main product where the last hex digit is <value>0</value>.</param>
        /// <returns>Returns a list of <see cref="ArpMainEntry"/> objects. May be empty but not <value>null</value>.</returns>
        /// <exception cref="ArgumentException">Parameter mainProductCode is empty or does not have a zero in the last hex digit.</exception>
        /// <exception cref="ArgumentNullException">Parameter mainProductCode is null.</exception>
        public static List<ArpMainEntry> GetAllInstalledInstances(string mainProductCode)
        {
            if (null == mainProductCode)
            {
                Logging.Log.Logger.Fatal("Parameter mainProductCode must not be null.");
                throw new ArgumentNullException("mainProductCode", "Parameter mainProductCode must not be null.");
            }

            if (string.Empty == mainProductCode)
            {
                Logging.Log.Logger.Fatal("Parameter mainProductCode must not be empty.");
                throw new ArgumentException("Parameter mainProductCode must not be empty.", "mainProductCode");
            }

            // The main code must end in 0, because the other instance codes are derived from it by
            // varying that digit.
            if (!InstanceGuids.CheckLastDigitForZero(mainProductCode))
            {
                Logging.Log.Logger.Fatal("Parameter mainProductCode \"{0}\" does not have a zero in the last hex digit.", mainProductCode);
                throw new ArgumentException(string.Format("Parameter mainProductCode \"{0}\" does not have a zero in the last hex digit.", mainProductCode), "mainProductCode");
            }

            Logging.Log.Logger.Trace("Trying to create a arp main entry for all possible instances of product \"{0}\".", mainProductCode);

            // Every candidate name is probed, including ones that were never installed. The loop
            // filters out those that were not.
            string[] names = InstanceGuids.CreateInstanceProductCodes(mainProductCode);

            List<ArpMainEntry> result = new List<ArpMainEntry>();

            foreach (string name in names)
            {
                ArpMainEntry instance;
                try
                {
                    // Any construction failure, such as a missing or empty torneTecCreated value,
                    // silently excludes that instance from the result.
                    instance = new ArpMainEntry(name);
                }
                catch (Exception)
                {
                    // exception catched in constructor
                    instance = null;
                }

                // Now check whether the object is holding a valid value.
                if (null != instance && instance.RegKeyExists)
                {
                    Logging.Log.Logger.Trace("Instance \"{0}\" exists.", instance.ArpRegistryKeyName);
                    result.Add(instance);
                }
            }

            // The result can be empty but never null.
            return result;
        }
        #endregion
    }
}
