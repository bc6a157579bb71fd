/*
 * Models one Add/Remove Programs entry as a set of typed registry values held in `Values`, keyed
 * by a subkey name under HKLM `Software\Microsoft\Windows\CurrentVersion\Uninstall`. An entry is
 * built either from a `<name, text>` dictionary, which assigns each known name a registry type, or
 * by reading an existing subkey. `RegKeyExists` records whether that subkey is present.
 * `WriteArpEntryToRegistry`, `RemoveArpEntryFromRegistry` and `ChangeStringValue` then create,
 * delete or patch the subkey. Writing and removing an existing subkey are refused unless it
 * carries a "torneTecCreated" value. Registry and parse failures are logged and surface as
 * `ArpAccessException`; argument and state checks throw the standard argument or
 * `InvalidOperationException` types.
 */
using System;
using System.Collections.Generic;

using torneTec.SetupGen.Helpers.Arp.Exceptions;

namespace torneTec.SetupGen.Helpers.Arp
{
    /// <summary>
    /// Class ArpEntry represents an Add/Remove Programs entry.
    /// </summary>
    public class ArpEntry
    {
        /// <summary>
        /// Returns the live dictionary, not a copy, so callers can add or change values and a later
        /// `WriteArpEntryToRegistry` writes whatever it then holds.
        /// </summary>
        public RegistryDataDictionary Values
        {
            get
            {
                return m_Values;
            }
        }


        /// <summary>
        /// The key name in the root key that uniquely identifies the ARP entry.
        /// </summary>
        public string ArpRegistryKeyName
        {
            get
            {
                // Uppercased on both set and get, so the name always reads back in upper case. For
                // example "{abc-1}" comes back as "{ABC-1}", and that is also the name returned by
                // `WriteArpEntryToRegistry`.
                return m_ArpRegistryKeyName.ToUpper();
            }
            protected set
            {
                // Calling `ToUpper` here makes a null name throw, so the backing field only ever
                // holds a string.
                m_ArpRegistryKeyName = value.ToUpper();
            }
        }

        /// <summary>
        /// Parsed anew on each access through `GetVersionInfo`; may be null when there is no usable
        /// "DisplayVersion".
        /// </summary>
        public virtual MsiVersion Version
        {
            get
            {
                return GetVersionInfo();
            }
        }

        /// <summary>
        /// This ARP entry has an Inactive Instance entry.
        /// </summary>
        public virtual bool IsActiveInstance
        {
            get
            {
                // Only the presence of the "InactiveInstance" name counts; its data and type are
                // ignored, so a value of "0" still makes the entry inactive.
                return !Values.ContainsKey("InactiveInstance");
            }
        }

        public virtual String InstallLocation
        {
            get
            {
                // Returns null unless the value is stored as `RegistryValueKind.String`. An
                // InstallLocation read from the registry as `ExpandString` therefore yields null,
                // not its text.
                bool hasStringData = Values.ContainsKey("InstallLocation") &&                         // if key exists
                                Microsoft.Win32.RegistryValueKind.String == Values["InstallLocation"].kind &&    // and value type is string
                                null != Values["InstallLocation"].data;                                          // and data is not null
                if (!hasStringData)
                {
                    return null;
                }
                else
                {
                    return (string)Values["InstallLocation"].data;
                }
            }
        }

        public virtual String TornetecCreated
        {
            get
            {
                // Same rule as `InstallLocation`: the marker's text is returned only when it is a
                // non-null String value, otherwise null.
                bool hasStringData = Values.ContainsKey("torneTecCreated") &&                         // if key exists
                                Microsoft.Win32.RegistryValueKind.String == Values["torneTecCreated"].kind &&    // and value type is string
                                null != Values["torneTecCreated"].data;                                          // and data is not null
                if (!hasStringData)
                {
                    return null;
                }
                else
                {
                    return (string)Values["torneTecCreated"].data;
                }
            }
        }

        /// <summary>
        /// Set by the registry-reading constructor and by write/remove. `ChangeStringValue` uses it
        /// to decide whether to touch the registry at all.
        /// </summary>
        public bool RegKeyExists { get; set; }

        /// <summary>
        /// Initialized here and never reassigned, so `Values` is never null, even after the
        /// protected constructor.
        /// </summary>
        RegistryDataDictionary m_Values = new RegistryDataDictionary();
        /// <summary>
        /// Starts empty, so an instance from the protected constructor has an empty key name until
        /// a derived type sets one. `WriteArpEntryToRegistry` then returns an empty string and
        /// `RemoveArpEntryFromRegistry` throws.
        /// </summary>
        string m_ArpRegistryKeyName = string.Empty;

        /// <summary>
        /// Builds the entry purely in memory from text pairs; nothing is read from or written to
        /// the registry, and `RegKeyExists` stays false. Known names get a fixed registry type,
        /// unknown ones become String values. "DisplayName" must end up as a non-empty String, or
        /// construction fails.
        /// </summary>
        public ArpEntry(String arpMainKeyName, IDictionary<string, string> values)
        {
            if (null == arpMainKeyName || 0 == arpMainKeyName.Length)
            {
                Helpers.Logging.Log.Logger.Fatal("Parameter arpMainKeyName must not be empty.");
                throw new ArgumentNullException("arpMainKeyName", "Parameter arpMainKeyName must not be empty.");
            }
            if (null == values)
            {
                Helpers.Logging.Log.Logger.Fatal("Parameter values must not be null.");
                throw new ArgumentNullException("values", "Parameter values must not be null.");
            }
            if (0 == values.Count)
            {
                Helpers.Logging.Log.Logger.Fatal("Parameter values must not be empty.");
                throw new ArgumentException("Parameter values must not be empty.", "values");
            }

            Helpers.Logging.Log.Logger.Trace("Creating ArpEntry object from dictionary.");
            Helpers.Logging.Log.Logger.Trace("Number of entries: {0}.", values.Count);

            Dictionary<string, string> copyOfValues = new Dictionary<string, string>(values); // need local copy of values as we are going to remove values from the dictionary

            // Read values from dictionary
            try
            {
                // The names are matched against the copy with the default, case-sensitive string
                // comparer. A key spelled "displayname" is not taken here; it falls through to the
                // leftover loop and keeps its own spelling.
                ReadStringProperty(copyOfValues, "torneTecCreated");
                ReadStringProperty(copyOfValues, "MainProductCode");
                ReadStringProperty(copyOfValues, "MainProductVersion");
                ReadStringProperty(copyOfValues, "DSTARGETDIR");

                // accept REG_SZ
                ReadStringProperty(copyOfValues, "DisplayName");
                ReadStringProperty(copyOfValues, "InstallLocation");
                ReadStringProperty(copyOfValues, "DisplayVersion");
                ReadStringProperty(copyOfValues, "UninstallString");
                ReadStringProperty(copyOfValues, "ModifyPath");
                ReadStringProperty(copyOfValues, "ReleaseVersion");
                ReadStringProperty(copyOfValues, "DisplayIcon");
                ReadStringProperty(copyOfValues, "INSTANCE");
                ReadStringProperty(copyOfValues, "InactiveInstance");

                // These repeated names were already moved out of the copy by the first call, so
                // these reads find nothing and add nothing.
                ReadStringProperty(copyOfValues, "INSTANCE");
                ReadStringProperty(copyOfValues, "DisplayIcon");

                ReadStringProperty(copyOfValues, "IconFileName");
                ReadStringProperty(copyOfValues, "Publisher");
                ReadStringProperty(copyOfValues, "Comments");

                ReadStringProperty(copyOfValues, "Contact");

                // HelpLink is the only name stored as `ExpandString`, so any `%VAR%` in it stays
                // unexpanded in the registry until read.
                ReadExpandStringProperty(copyOfValues, "HelpLink");
                ReadStringProperty(copyOfValues, "HelpTelephone");
                ReadStringProperty(copyOfValues, "UrlInfoAbout");
                ReadStringProperty(copyOfValues, "UrlUpdateInfo");
                ReadStringProperty(copyOfValues, "Readme");
                ReadStringProperty(copyOfValues, "InstallDate");

                ReadStringProperty(copyOfValues, "DisplayName");

                // DWORD names accept numbers and yes/no/true/false. A value that does not parse
                // stays in the copy and is stored as a String by the leftover loop below.
                ReadDWordProperty(copyOfValues, "NoModify");
                ReadDWordProperty(copyOfValues, "NoRepair");
                ReadStringProperty(copyOfValues, "ProductId");
                ReadStringProperty(copyOfValues, "AuthorizedCDFPrefix");

                ReadStringProperty(copyOfValues, "InstallSource");
                ReadStringProperty(copyOfValues, "RegOwner");
                ReadStringProperty(copyOfValues, "RegCompany");
                ReadStringProperty(copyOfValues, "LocalPackage");
                // Size is kept as text; the numeric size goes under "EstimatedSize" as a DWORD.
                ReadStringProperty(copyOfValues, "Size");

                ReadDWordProperty(copyOfValues, "EstimatedSize");

                ReadDWordProperty(copyOfValues, "SystemComponent");
                ReadDWordProperty(copyOfValues, "Language");
                ReadDWordProperty(copyOfValues, "Version");
                ReadDWordProperty(copyOfValues, "VersionMajor");
                ReadDWordProperty(copyOfValues, "VersionMinor");
                ReadDWordProperty(copyOfValues, "WindowsInstaller");

                ReadStringProperty(copyOfValues, "ParentDisplayName");
                ReadStringProperty(copyOfValues, "ParentKeyName");
                
                // push everything left to Values
                if (0 != copyOfValues.Count)
                {
                    // The key names are snapshotted first because `ReadStringProperty` removes
                    // each entry, and removing from the dictionary while enumerating its `Keys`
                    // would invalidate the enumerator.
                    List<string> keys = new List<string>();
                    foreach (string entry in copyOfValues.Keys)
                    {
                        keys.Add(entry);
                    }
                    foreach(string key in keys)
                    {
                        // Every remaining pair, including DWORD names whose text failed to parse,
                        // is stored as a String value under its own name.
                        ReadStringProperty(copyOfValues, key);                        
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while filling `Values`, such as a duplicate name rejected by
                // `Values.Add` or an overflowing DWORD, is reported as an `ArpAccessException`
                // with the original as inner exception.
                Helpers.Logging.Log.Logger.Fatal("Error reading values for ARP entry from the <name,data> dictionary, exception: \"{0}\".", e.Message);
                throw new ArpAccessException("Error reading values for ARP entry from the <name,data> dictionary.", e);
            }

            // Checked only after all pairs are stored, so a DisplayName that was given but empty
            // still fails here. For example `{"DisplayName": ""}` passes the count check but
            // throws at this point.
            if (!Values.ContainsKey("DisplayName") ||                                 // if key exists
                Microsoft.Win32.RegistryValueKind.String != Values["DisplayName"].kind || // and value type is string
                null == Values["DisplayName"].data ||                                     // and data is not null
                0 == ((string)Values["DisplayName"].data).Length)                         // and data is not an empty string
            {
                Helpers.Logging.Log.Logger.Fatal("Missing or wrong typed mandatory value \"{0}\" in the ARP values <name,data> dictionary.", "DisplayName");
                throw new ArpAccessException(string.Format("Missing mandatory value \"{0}\" in the ARP values <name,data> dictionary.", "DisplayName")); // mandatory value must exit
            }

            // The name is assigned last; on any earlier failure the constructor throws and no
            // object is returned.
            this.ArpRegistryKeyName = arpMainKeyName; // entry creation successfully completed: set ARP key name property
        }

        /// <summary>
        /// Moves one pair from the caller's dictionary into `Values` as a String. Removing it is
        /// what keeps the leftover loop from storing it a second time.
        /// </summary>
        private void ReadStringProperty(IDictionary<string, string> values, string name)
        {
            if (values.ContainsKey(name))
            {
                Values.Add(name, new RegistryData(Microsoft.Win32.RegistryValueKind.String, values[name]));
                values.Remove(name);
            }
        }

        /// <summary>
        /// Same move as `ReadStringProperty`, but tags the data as `ExpandString`.
        /// </summary>
        private void ReadExpandStringProperty(IDictionary<string, string> values, string name)
        {
            if (values.ContainsKey(name))
            {
                Values.Add(name, new RegistryData(Microsoft.Win32.RegistryValueKind.ExpandString, values[name]));
                values.Remove(name);
            }
        }

        /// <summary>
        /// Converts the text to an int DWORD after lowercasing it. "Yes" and "TRUE" become 1, and
        /// "no" and "False" become 0. Anything else must be plain integer text such as "42".
        /// </summary>
        private void ReadDWordProperty(IDictionary<string, string> values, string name)
        {
            if (values.ContainsKey(name))
            {
                // accept yes/no and true/false as DWORD
                string trueFalseOrNumber = values[name].ToLower();
                // The words are compared exactly, so surrounding spaces (" yes") skip the mapping
                // and then fail to parse.
                if ("no"== trueFalseOrNumber || "false" == trueFalseOrNumber)
                {
                    trueFalseOrNumber = "0";
                }
                else if ("yes" == trueFalseOrNumber || "true" == trueFalseOrNumber)
                {
                    trueFalseOrNumber = "1";
                }

                try
                {
                    // The catch relies on int.Parse throwing FormatException for non-numeric
                    // DWORD text. The name is removed only after Add succeeds, so
                    // a failed value stays for the string fallback.
                    Values.Add(name, new RegistryData(Microsoft.Win32.RegistryValueKind.DWord, int.Parse(trueFalseOrNumber)));
                    values.Remove(name);
                }
                catch (FormatException)
                {
                    // Only `FormatException` is caught. Text outside the int range, such as
                    // "4294967295", raises `OverflowException`, which reaches the constructor's
                    // catch and aborts construction.
                    Helpers.Logging.Log.Logger.Error("Parse error adding a dword value to the ArpEntry object. Name: \"{0}\", data: \"{1}\".", name, trueFalseOrNumber);
                }
            }
        }

        /// <summary>
        /// Creates an ArpEntry objects from a subkey of the ARP registry path
        /// that contains all ARP registry values (name-data-pairs with the explicit
        /// registry data type)
        /// </summary>
        /// <param name="arpRegistryKeyName">
        /// Registry subkey to an ARP registry key.
        /// </param>
        public ArpEntry(string arpRegistryKeyName)
        {

            // Loads the entry from the registry. A missing product subkey is not an error: it
            // leaves `Values` empty with `RegKeyExists` false. Only a missing or inaccessible
            // Uninstall root, or a failure while enumerating, throws.
            if (null == arpRegistryKeyName)
            {
                Helpers.Logging.Log.Logger.Fatal("Parameter arpMainKeyName must not be null.");
                throw new ArgumentNullException("arpMainKeyName", "arpMainKeyName must not be null.");
            }
            
            if (0 == arpRegistryKeyName.Length)
            {
                Helpers.Logging.Log.Logger.Fatal("Parameter arpMainKeyName must not be empty.");
                throw new ArgumentException("arpMainKeyName must not be empty.", "arpMainKeyName");
            }

            Helpers.Logging.Log.Logger.Trace("Reading ARP entry from registry key \"{0}\".", arpRegistryKeyName);
            
            // Set before any registry access, so even an entry for a product that is not installed
            // carries its name for a later write.
            this.ArpRegistryKeyName = arpRegistryKeyName;

            // Read the ARP registry 
            Microsoft.Win32.RegistryKey arpRootRegistryKey = null;
            Microsoft.Win32.RegistryKey arpRegistryKey = null;
            
            try
            {
                try
                {
                    // Opened read-only (`false`); this constructor never modifies the registry.
                    arpRootRegistryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", false);
                }
                catch (Exception re)
                {
                    Helpers.Logging.Log.Logger.Fatal("Error accessing ARP registry while checking for existing product key \"{0}\", exception: \"{1}\".", arpRegistryKeyName, re.Message);
                    Helpers.Logging.Log.Logger.Fatal("Stack trace: {0}", Helpers.Logging.Log.FullStackTrace(re));
                    throw new ArpAccessException(string.Format("Error accessing ARP registry while checking for existing product key \"{0}\".", arpRegistryKeyName), re);
                }

                // `OpenSubKey` returns null rather than throwing when the path is absent, so this
                // explicit check is what turns a missing root into an exception.
                if (null == arpRootRegistryKey)
                {
                    string msg = string.Format("Can't open ARP root registry key \"{0}\"", "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                    Helpers.Logging.Log.Logger.Warn(msg);
                    throw new ArpAccessException(msg);
                }

                try
                {
                    // Windows registry key names are case-insensitive, so the uppercased name
                    // still finds a subkey stored in mixed case.
                    arpRegistryKey = arpRootRegistryKey.OpenSubKey(arpRegistryKeyName);
                }
                catch (Exception re)
                {
                    // if we dive in here, product is not installed, so log it silently
                    Helpers.Logging.Log.Logger.Info("Error accessing ARP registry while accessing product key \"{0}\", exception: \"{1}\".", arpRegistryKeyName, re.Message);
                    Helpers.Logging.Log.Logger.Info("Stack trace: {0}", Helpers.Logging.Log.FullStackTrace(re));
                    
                    // a non-existing ARP key is not an error, because we want to be able to install a new product!
                    Helpers.Logging.Log.Logger.Info("Product \"{0}\" is not installed.", arpRegistryKeyName);
                    
                    this.RegKeyExists = false;
                    return;
                }

                // The usual not-installed path: `OpenSubKey` returned null. The object stays
                // usable with empty `Values`.
                if (null == arpRegistryKey)
                {
                    Helpers.Logging.Log.Logger.Info("Can't initialize ARP properties, because an ARP registry key for product id \"{0}\" does not exist.", arpRegistryKeyName);
                    
                    this.RegKeyExists = false;
                    return;
                }
                // Set as soon as the subkey is open, before any values are read, so it is true
                // even if individual values later fail to load.
                this.RegKeyExists = true;
                // push all registry values in a dictionary object
                String[] valueNames = arpRegistryKey.GetValueNames();
                for (int index = 0; index < valueNames.Length; ++index)
                {
                    String valueName = valueNames[index];

                    // overwrite this ARP entry (name/data pairs) with the entry from the Windows registry
                    Microsoft.Win32.RegistryValueKind kind;
                    object value;
                    try
                    {
                        kind = arpRegistryKey.GetValueKind(valueName);
                        // `DoNotExpandEnvironmentNames` keeps `%VAR%` placeholders in
                        // `ExpandString` data, so writing the entry back preserves the original
                        // text rather than this machine's expansion.
                        value = arpRegistryKey.GetValue(valueName, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                    }
                    catch (Exception e)
                    {
                        Helpers.Logging.Log.Logger.Error("Error reading registry while accessing ARP key \"{0}\". Exception: \"{1}\".", arpRegistryKeyName, e.Message);
                        Helpers.Logging.Log.Logger.Error("Stack trace: {0}", Helpers.Logging.Log.FullStackTrace(e));
                        // A single unreadable value is logged and skipped, since null is not added
                        // below; the remaining values are still read.
                        kind = Microsoft.Win32.RegistryValueKind.Unknown;
                        value = null;
                    }

                    // Values whose data comes back null are left out of `Values` entirely.
                    if (null != value)
                    {
                        Values.Add(valueName, new RegistryData(kind, value));
                    }
                } // loop end for all registry values
            }
            catch (ArpAccessException)
            {
                // Exceptions already of this type pass through unchanged, so the wrapping below
                // applies only to other failures and never nests an `ArpAccessException` inside
                // another.
                throw;
            }
            catch (Exception e)
            {
                Helpers.Logging.Log.Logger.Error("Error reading ARP key for product id \"{0}\", exception: \"{1}\".", arpRegistryKeyName, e.Message);
                throw new ArpAccessException(string.Format("Error reading ARP key for product id \"{0}\".", arpRegistryKeyName), e);
            }
            finally
            {
                // Both handles are closed on every exit, including the early not-installed returns
                // inside the try.
                if (null != arpRegistryKey)
                {
                    arpRegistryKey.Close();
                }
            
                if (null != arpRootRegistryKey)
                {
                    arpRootRegistryKey.Close();
                }
            
            }
        }
        /// <summary>
        /// Performs no validation and leaves the key name empty and `Values` empty; derived types
        /// fill them through the protected setter and the `Values` dictionary.
        /// </summary>
        protected ArpEntry()
        {
        }

        /// <summary>
        /// Creates the ARP entry in the Windows registry from a populated member (Values).
        /// </summary>
        /// <returns>
        /// String object which is the name of the subkey where the ARP entry has been created.
        /// </returns>
        public string WriteArpEntryToRegistry()
        {
            // Replaces the subkey with exactly the contents of `Values`. An existing subkey is
            // deleted as a whole tree first, so values present in the registry but absent from
            // `Values` are lost. The subkey is recreated and every entry is written with its
            // stored kind. Returns the uppercased key name, or an empty string when no name is
            // set.
            Helpers.Logging.Log.Logger.Trace("Write ARP entry to registry key \"{0}\".", this.ArpRegistryKeyName);

            // The getter never returns null, so in practice only the empty name from the protected
            // constructor takes this path, and it returns without throwing.
            if (null == this.ArpRegistryKeyName || 0 == this.ArpRegistryKeyName.Length)
            {
                Helpers.Logging.Log.Logger.Error("No valid ArpMainKeyName for the ARP entry found: can't create the ARP registry key!");
                return string.Empty;
            }

            // This check runs before the try blocks, so it surfaces as a plain
            // `InvalidOperationException`, not wrapped as `ArpAccessException`.
            if (!Values.ContainsKey("DisplayName") ||                                 // if key exists
                Microsoft.Win32.RegistryValueKind.String != Values["DisplayName"].kind || // and value type is string
                null == Values["DisplayName"].data ||                                     // and data is not null
                0 == ((string)Values["DisplayName"].data).Length)                         // and data is not an empty string
            {                
                Helpers.Logging.Log.Logger.Fatal("Missing or wrong typed mandatory value \"{0}\" in the ARP values <name,data> dictionary.", "DisplayName");
                throw new System.InvalidOperationException("Missing or wrong typed mandatory value in the <name,value> dictionary.");
            }

            Microsoft.Win32.RegistryKey arpRootRegistryKey = null;
            Microsoft.Win32.RegistryKey arpRegistryKey = null;

            try
            {
                try
                {
                    // Opened writable (`true`) because subkeys will be deleted and created under
                    // it.
                    arpRootRegistryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true);
                    arpRegistryKey = arpRootRegistryKey.OpenSubKey(this.ArpRegistryKeyName);
                    // Only an already existing subkey needs the ownership check; when `OpenSubKey`
                    // returns null, control goes straight to creation.
                    if (null != arpRegistryKey)
                    {
                        bool createdByTornetecSetup = false;

                        string[] valueNames = arpRegistryKey.GetValueNames();
                        for(int index = 0; index < valueNames.Length; ++index)
                        {
                            string valueName = valueNames[index];

                            // The check is on the name only and is case-sensitive. The data of
                            // "torneTecCreated" does not matter.
                            if ("torneTecCreated" == valueName)
                            {
                                // The name match is exact and case-sensitive; a value named
                                // "tornetecCreated" does not count as the marker.
                                createdByTornetecSetup = true;
                                break;
                            }
                        } // loop end

                        // A subkey without the marker is left untouched, and the method throws
                        // before anything is deleted or written.
                        if (!createdByTornetecSetup)
                        {
                            Helpers.Logging.Log.Logger.Fatal("Arp entry with ArpMainKeyName \"{0}\" already exists, but has no reg-key \"{1}\".", this.ArpRegistryKeyName, "torneTecCreated");
                            Helpers.Logging.Log.Logger.Fatal("Will not overwrite this ARP entry for ArpMainKeyName \"{0}\", because it is not created by the bootstrapper.", this.ArpRegistryKeyName);
                            throw new ArpAccessException(string.Format("Will not overwrite existing ARP entry for ArpMainKeyName \"{0}\", because it is not created by the bootstrapper.", this.ArpRegistryKeyName));
                        }

                        Helpers.Logging.Log.Logger.Trace("Delete existing ARP entry with ArpMainKeyName \"{0}\".", this.ArpRegistryKeyName);
                        try
                        {
                            // The open handle is closed and nulled before deleting the tree. This
                            // releases the handle and stops the finally block from closing it a
                            // second time.
                            arpRegistryKey.Close();
                            arpRegistryKey = null;
                            arpRootRegistryKey.DeleteSubKeyTree(this.ArpRegistryKeyName);
                        }
                        catch (Exception e)
                        {
                            Helpers.Logging.Log.Logger.Fatal("Can't delete existing ARP registry key \"{0}\". Exception \"{1}\"", this.ArpRegistryKeyName, e.Message);
                            throw new ArpAccessException(string.Format("Can't delete existing ARP registry key \"{0}\".", this.ArpRegistryKeyName), e);
                        }
                    }
                }
                catch (ArpAccessException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Helpers.Logging.Log.Logger.Error("Error accessing registry while checking for existing ARP entry \"{0}\", exception: \"{1}\".", this.ArpRegistryKeyName, e.Message);
                    throw new ArpAccessException(string.Format("Error accessing registry while checking for existing ARP entry \"{0}\".", this.ArpRegistryKeyName), e);
                }

                try
                {
                    Helpers.Logging.Log.Logger.Trace("Write new ARP registry key \"{0}\".", this.ArpRegistryKeyName);
                    // try to create the product ARP key in the ARP main key
                    arpRegistryKey = arpRootRegistryKey.CreateSubKey(this.ArpRegistryKeyName);
                    // Values are written in the dictionary's enumeration order. The first failing
                    // `SetValue` aborts the loop and leads to the rollback below.
                    foreach (string key in Values.Keys)
                    {
                        Helpers.Logging.Log.Logger.Trace("Write value: \"{0}\" = \"{1}\" (type: {2}).", key, Values[key].data.ToString(), Values[key].kind.ToString());
                        // Each value keeps the kind chosen when it was read or parsed, so DWORD
                        // entries hold boxed ints and String and `ExpandString` entries hold text.
                        arpRegistryKey.SetValue(key, Values[key].data, Values[key].kind);
                    }
                }
                catch (Exception e)
                {
                    Helpers.Logging.Log.Logger.Fatal("Can't create registry values for ARP entry \"{0}\", exception: \"{1}\".", this.ArpRegistryKeyName, e.Message);
                    Helpers.Logging.Log.Logger.Fatal("Stack trace: {0}", Helpers.Logging.Log.FullStackTrace(e));
                    // try to delete the incomplete entry in the Windows registry
                    try
                    {
                        // Removes the half-written subkey. Since a marked predecessor was already
                        // deleted above, a failed write leaves no entry at all under this name.
                        if (null != arpRootRegistryKey)
                        {
                            arpRootRegistryKey.DeleteSubKeyTree(this.ArpRegistryKeyName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Helpers.Logging.Log.Logger.Fatal("Can't delete ARP registry key \"{0}\". Exception \"{1}\"", this.ArpRegistryKeyName, ex.Message);
                    }
                    // A failing rollback is only logged; the exception thrown is always the one
                    // describing the original write failure.
                    throw new ArpAccessException(string.Format("Can't create registry values for ARP entry \"{0}\".", this.ArpRegistryKeyName), e);
                }

                // Reached only when creation and all value writes succeeded.
                RegKeyExists = true;
            }
            catch (ArpAccessException)
            {
                throw;
            }
            catch (Exception e)
            {
                Helpers.Logging.Log.Logger.Fatal("Can't create ARP registry key \"{0}\", exception: \"{1}\".", this.ArpRegistryKeyName, e.Message);
                Helpers.Logging.Log.Logger.Fatal("Stack trace: {0}", Helpers.Logging.Log.FullStackTrace(e));
                throw new ArpAccessException(string.Format("Can't create ARP registry key \"{0}\".", this.ArpRegistryKeyName), e);
            }
            finally
            {
                if(null != arpRegistryKey )
                {
                    arpRegistryKey.Close();
                }

                if(null != arpRootRegistryKey )
                {
                    arpRootRegistryKey.Close();
                }
            }

            // Returns the uppercased form, which can differ from the spelling passed to the
            // constructor.
            return this.ArpRegistryKeyName;
        }


        /// <summary>
        /// Deletes the products Add/Remove Programs entry in the registry.
        /// </summary>
        public virtual void RemoveArpEntryFromRegistry()
        {
            // Deletes the subkey tree, but only if it exists and carries the "torneTecCreated"
            // marker. A missing subkey is a silent no-op that sets `RegKeyExists` to false. Every
            // failure, including the refusal for an unmarked subkey, is rethrown as an
            // `ArpAccessException`.
            Helpers.Logging.Log.Logger.Trace("Removing ARP entry \"{0}\". V",this.ArpRegistryKeyName);

            // Delete the registry subkey containing all registry properties of this product BEGIN
            if (null == this.ArpRegistryKeyName || string.Empty == this.ArpRegistryKeyName)
            {
                // Unlike the write method, an empty name here is an error. This throw is outside
                // the try, so it stays an `InvalidOperationException`.
                Helpers.Logging.Log.Logger.Fatal("Can't delete ARP entry, because no valid ArpRegistryKeyName is set.");
                throw new System.InvalidOperationException("Can't delete ARP entry, because no valid ArpRegistryKeyName is set.");
            }

            Microsoft.Win32.RegistryKey arpRegistryKey = null;
            try
            {
                // The `using` disposes the writable Uninstall key on every path, including the
                // early return and exceptions.
                using (Microsoft.Win32.RegistryKey uninstallRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true))
                {
                    // deliberate array instead of subkey count - we have no modifier in the array names, but maybe this changes..
                    bool isInstalled = false;
                    // Existence is decided by scanning all subkey names instead of opening the
                    // subkey directly.
                    string[] installedInstances = uninstallRegKey.GetSubKeyNames();
                    for (int i = 0; i < installedInstances.Length; i++)
                    {
                        string subKeyName = installedInstances[i];
                        Helpers.Logging.Log.Logger.Trace("Compare subKeyName: {0} with ArpRegistryKeyName: {1}", ArpRegistryKeyName, subKeyName);
                        // Both sides are uppercased, so the comparison ignores case. For example a
                        // stored "{abc}" matches the name "{ABC}".
                        if (subKeyName.ToUpper().Equals(ArpRegistryKeyName.ToUpper()))
                        {
                            // Opened read-only, since it is used only to list value names before
                            // the tree is deleted through the parent.
                            arpRegistryKey = uninstallRegKey.OpenSubKey(ArpRegistryKeyName);
                            isInstalled = true;
                            break;
                        }
                    }
                    
                    // should be handled before RemoveArpEntryFromRegistry is called, but to make it save do check again...
                    if (!isInstalled)
                    {
                        // a non-existing ARP key is not an error, nothing to do, RegKeyExists = false
                        RegKeyExists = false;
                        // Returning inside the `using` still disposes the Uninstall key, and the
                        // finally sees a null handle and skips the close.
                        Helpers.Logging.Log.Logger.Trace("No ARP entry for ArpMainKeyName \"{0}\" found. Nothing to do.", ArpRegistryKeyName);
                        return;
                    }
                    
                    //Check for key torneTecCreated (if not it is no bootstrapper-product)
                    bool createdByTornetecSetup = false;
                    // The same exact, case-sensitive name check as in `WriteArpEntryToRegistry`.
                    string[] valueNames = arpRegistryKey.GetValueNames();
                    for (int index = 0; index < valueNames.Length; ++index)
                    {
                        string valueName = valueNames[index];

                        if ("torneTecCreated" == valueName)
                        {
                            createdByTornetecSetup = true;
                            break;
                        }
                    } // loop end

                    // As with writing, only keys that carry the "torneTecCreated" marker are
                    // deleted. Any other key makes the method throw.
                    if (!createdByTornetecSetup)
                    {
                        Helpers.Logging.Log.Logger.Fatal("Will not delete ARP registry key \"{0}\", because it is not created by the bootstrapper", ArpRegistryKeyName);
                        throw new
                            ArpAccessException(string.Format("Will not delete ARP registry key \"{0}\", because it is not created by the bootstrapper", ArpRegistryKeyName));
                    }
                     
                     // The child handle is closed and nulled before `DeleteSubKeyTree`, so the
                     // finally does not close it again.
                     arpRegistryKey.Close();
                     arpRegistryKey = null;

                    //now finally delete the subtree
                    Helpers.Logging.Log.Logger.Trace("Delete registry SubKeyTree {0}\\{1}.", "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", this.ArpRegistryKeyName);
                    // Deletes the subkey and everything beneath it.
                    uninstallRegKey.DeleteSubKeyTree(ArpRegistryKeyName);

                    // `Values` is left as it was, so the same object can write the entry again
                    // afterwards.
                    RegKeyExists = false;
                    
                } // remove reg key "uninstallRegKey" object reference and dispose the object
            }
            catch (Exception e)
            {
                // There is no separate rethrow clause here, so even the `ArpAccessException` for
                // an unmarked subkey ends up as the inner exception of a new one.
                Helpers.Logging.Log.Logger.Fatal("Can't delete ARP registry key \"{0}\", exception: \"{1}\".", ArpRegistryKeyName, e.Message);
                throw new ArpAccessException(string.Format("Can't delete ARP registry key \"{0}\".", ArpRegistryKeyName), e);
            }
            finally
            {
                if(null != arpRegistryKey )
                {
                    arpRegistryKey.Close();
                }
            }
            // Delete the registry subkey containing all registry properties of this product END                
        }

        /// <summary>
        /// Changes the value of a ARP value in the registry.
        /// </summary>
        /// <param name="valueName">
        /// Name of the ARP entry to set.
        /// </param>
        /// <param name="valueData">
        /// New value for the ARP entry to set.
        /// </param>
        /// <remarks>
        /// This method changes a ARP entry. The <param>valueData</param> must be a string. The entry is changed in
        /// Values and in the registry.
        /// </remarks>
        public void ChangeStringValue(string valueName, string valueData)
        {
            // Updates `Values` and, when `RegKeyExists` is true, the live subkey as well. Any
            // existing kind for that name is replaced by String.
            Helpers.Logging.Log.Logger.Trace("Change ARP value \"{0}\" to \"{1}\".", valueName, valueData);

            // Rejects both null and empty names, although the exception type is
            // `ArgumentNullException` in both cases.
            if (string.IsNullOrEmpty(valueName))
            {
                Helpers.Logging.Log.Logger.Fatal("Parameter valueName must not be null.");
                throw new ArgumentNullException("valueName", "Parameter valueName must not be null.");
            }
            // An empty string is rejected too, so this method cannot clear a value to "".
            if (string.IsNullOrEmpty(valueData))
            {
                Helpers.Logging.Log.Logger.Fatal("Parameter valueData must not be null.");
                throw new ArgumentNullException("valueData", "Parameter valueData must not be null.");
            }

            // The in-memory change happens first. If the registry write below fails, `Values`
            // already holds the new data.
            Values[valueName] = new RegistryData(Microsoft.Win32.RegistryValueKind.String, valueData);
            // When the subkey is not known to exist, only `Values` changes; the change reaches the
            // registry only through a later `WriteArpEntryToRegistry`.
            if (RegKeyExists)
            {
                try
                {
                    // Both the root and the product subkey are opened writable, and each `using`
                    // closes its handle even when the method throws.
                    using (Microsoft.Win32.RegistryKey ARPRoot = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true))
                    {
                        // Unlike writing and removing, this method does not check for the
                        // "torneTecCreated" marker before changing the value.
                        using (Microsoft.Win32.RegistryKey arpKey = ARPRoot.OpenSubKey(this.ArpRegistryKeyName, true))
                        {
                            // The subkey may have vanished since `RegKeyExists` was set; that case
                            // throws rather than recreating the subkey.
                            if (null != arpKey)
                            {
                                arpKey.SetValue(valueName, valueData, Microsoft.Win32.RegistryValueKind.String);
                            }
                            else
                            {
                                Helpers.Logging.Log.Logger.Fatal("Can't change string value in the registry: registry key \"{0}\" does not exist.", this.ArpRegistryKeyName);
                                throw new ArpAccessException(string.Format("Can't change string value in the registry: registry key \"{0}\" does not exist.", this.ArpRegistryKeyName));
                            }
                        }
                    }
                }
                catch (ArpAccessException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Helpers.Logging.Log.Logger.Fatal("Got exception setting registry value \"{0}\" to \"{1}\". Exception: \"{2}\"", valueName, valueData, e.Message);
                    Helpers.Logging.Log.Logger.Fatal("Stack trace: {0}", Helpers.Logging.Log.FullStackTrace(e));
                    throw new ArpAccessException(string.Format("Got exception setting registry value \"{0}\" to \"{1}\".", valueName, valueData), e);
                }
            }
        }


        /// <summary>
        /// Derives the version only from "DisplayVersion", and only when it is a non-empty String
        /// value. Any other case returns null after logging, instead of throwing. For example
        /// DisplayVersion "2.1.0" stored as String gives `new MsiVersion("2.1.0")`, while the same
        /// text stored as `ExpandString` gives null.
        /// </summary>
        public virtual MsiVersion GetVersionInfo()
        {
            Helpers.Logging.Log.Logger.Trace("Get version info for product \"{0}\".", ArpRegistryKeyName);
            
            // An entry for a product that is not installed has empty `Values` and returns null
            // here.
            if (null == Values || 0 == Values.Count)
            {
                Helpers.Logging.Log.Logger.Error("No values found. Object not initialized?");
                return null;
            }

            string versionString;

            RegistryData data;
            // `TryGetValue` avoids a second lookup; all four conditions must hold, or the method
            // returns null.
            if (Values.TryGetValue("DisplayVersion", out data) &&
                Microsoft.Win32.RegistryValueKind.String == data.kind &&
                null != data.data &&
                0 != ((string)data.data).Length)
            {
                versionString = (string)data.data;

                Helpers.Logging.Log.Logger.Trace("Using version info from registry value \"{0}\": \"{1}\".", "DisplayVersion", versionString);
            }
            else
            {
                Helpers.Logging.Log.Logger.Error("Value \"{0}\" does not exists or is invalid. No version info available.", "DisplayVersion");
                return null;
            }
            
            // The text is handed to `MsiVersion` unchanged.
            MsiVersion version = new MsiVersion(versionString);

            Helpers.Logging.Log.Logger.Trace("Found version info: \"{0}\".", version.ToString());
            
            return version;
        }
    }
}
