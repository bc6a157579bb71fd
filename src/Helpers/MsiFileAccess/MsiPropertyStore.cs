/*
 * Collects an MSI file's properties into two name-to-value maps. The constructor first reads every
 * row of the Property table into Properties. It then scans every CustomAction row and, when an
 * action name matches either of two name patterns, stores the captured property name with the
 * action's Target text in SpecialProperties. Both maps are upserted through AddProperty and
 * AddSpecialProperty, so a later row with the same name replaces the earlier value.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using torneTec.SetupGen.Helpers.MsInstallerInterface;
using torneTec.SetupGen.Helpers.Logging;
using WindowsInstaller;

namespace torneTec.SetupGen.Helpers.MsiFileAccess
{
    public class MsiPropertyStore
    {
        private Dictionary<string, string> m_Properties = new Dictionary<string, string>();

        /// <summary>
        /// public access to properties
        /// </summary>
        public IDictionary<string, string> Properties
        {
            // Hands out the backing dictionary itself, so callers can change it directly without
            // the trace logging of AddProperty.
            get { return (m_Properties); }
        }

        /// <summary>
        /// convenience method to copy properties from another container.
        /// </summary>
        /// <param name="newProperties"></param>
        public void AddProperties(IDictionary<string, string> newProperties)
        {
            // Entries are applied in the source's enumeration order and replace existing values,
            // so on a shared name the incoming value wins. A null argument throws when it is
            // enumerated.
            foreach (KeyValuePair<string, string> property in newProperties)
            {
                AddProperty(property.Key, property.Value);
            }
        }

        /// <summary>
        /// Adds a property to the properties collection, sets a property to a new value, if it is already present.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddProperty(string name, string value)
        {
            // Upsert: a name already present keeps its key and gets the new value, so adding
            // ("A","1") and then ("A","2") leaves A=2. A null name throws ArgumentNullException
            // from the dictionary.
            if (Properties.ContainsKey(name))
            {
                Properties[name] = value;
                Log.Logger.Trace("Overwrite property: \"{0}\"=\"{1}\"", name, value);
            }
            else
            {
                Properties.Add(name, value);
                Log.Logger.Trace("New property: \"{0}\"=\"{1}\"", name, value);
            }
        }

        private Dictionary<string, string> m_SpecialProperties = new Dictionary<string, string>();

        /// <summary>
        /// public access to special/hidden properties
        /// </summary>
        public IDictionary<string, string> SpecialProperties
        {
            get { return (m_SpecialProperties); }
        }

        /// <summary>
        /// Adds a property to the special properties collection, sets a property to a new value, if it is already present.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddSpecialProperty(string name, string value)
        {
            // Same upsert rule as AddProperty, but on the separate special map, so one name can
            // hold different values in Properties and SpecialProperties.
            if (SpecialProperties.ContainsKey(name))
            {
                SpecialProperties[name] = value;
                Log.Logger.Trace("Overwrite special property: \"{0}\"=\"{1}\"", name, value);
            }
            else
            {
                SpecialProperties.Add(name, value);
                Log.Logger.Trace("New special property: \"{0}\"=\"{1}\"", name, value);
            }
        }
        public MsiPropertyStore(MsInstallerConnector cnMsiDB)
        {
            MsInstallerConnector.ReadRow recordHandler_Property = null;
            MsInstallerConnector.ReadRow recordHandler_CustomAction = null;

            if (null == cnMsiDB)
            {
                throw new ArgumentNullException("msiDB", "msiDB must not be null.");
            }

                Log.Logger.Trace("Reading properties from the property table of Msi file {0}:", cnMsiDB.MsiFile.FullName);
                recordHandler_Property = new MsInstallerConnector.ReadRow(
                    delegate(Record rowRecord)
                    {
                        // In the Property table, column 1 is the name and column 2 the value. Rows
                        // are added in the order ReadTable delivers them.
                        string propertyName = rowRecord[1];
                        string propertyValue = rowRecord[2];
                        AddProperty(propertyName, propertyValue);

                        return (true);
                    });
                try
                {
                    // Property reading must finish before the custom action scan. A failure here
                    // ends construction with MsiAccessException, and the custom action table is
                    // not read.
                    cnMsiDB.ReadTable(MsiContainerConstants.PropertyTableFormat, MsiContainerConstants.PropertyTableSqlSelectAll, null, recordHandler_Property);
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Could not get the Property list from the MSI file \"{0}\", exception: \"{1}\".", cnMsiDB.MsiFile.FullName, ex.Message);
                    throw new MsiAccessException(string.Format("Could not get the Property list from the MSI file \"{0}\".", cnMsiDB.MsiFile.FullName), ex);
                }
                Log.Logger.Trace("Finished reading property table.");

                Log.Logger.Trace("Extracting properties from the custom action table of Msi file {0}:", cnMsiDB.MsiFile.FullName);
                recordHandler_CustomAction = new MsInstallerConnector.ReadRow(
                    delegate(Record rowRecord)
                    {
                        string action_Name = rowRecord[1];
                        // Column 1 is the action name and column 4 its Target, which is stored as
                        // raw text without any property substitution.
                        string action_Target = rowRecord[4];

                        Match m = null;

                        // Group 1 of each pattern supplies the property name. The two patterns are
                        // tested independently, so one action name can add an entry from each. If
                        // both capture the same name, the second overwrites the first with the
                        // same Target.
                        m = Regex.Match(action_Name, MsiContainerConstants.CustomActionNameToSetDirPropertyNameRegex);
                        if (m.Success)
                        {
                            string specialProperty = m.Groups[1].ToString();
                            string specialValue = action_Target;
                            Log.Logger.Trace("Found \"SetDirProperty\": \"{0}\"=\"{1}\".", specialProperty, specialValue);
                            AddSpecialProperty(specialProperty, specialValue);
                        }

                        m = Regex.Match(action_Name, MsiContainerConstants.CustomActionNameToSetGuiPropPropertyNameRegex);
                        if (m.Success)
                        {
                            string specialProperty = m.Groups[1].ToString();
                            string specialValue = action_Target;
                            Log.Logger.Trace("Found \"SetGuiProperty\": \"{0}\"=\"{1}\".", specialProperty, specialValue);
                            AddSpecialProperty(specialProperty, specialValue);
                        }

                        return (true);
                    });

                try
                {
                    // A failure while reading custom actions discards the partly built store,
                    // because the constructor throws MsiAccessException.
                    cnMsiDB.ReadTable(MsiContainerConstants.CustomActionTableFormat, MsiContainerConstants.CustomActionTableSqlSelectAll, null, recordHandler_CustomAction);
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Error reading custom action table from MSI file \"{0}\", exception: \"{1}\".", cnMsiDB.MsiFile.FullName, ex.Message);
                    throw new MsiAccessException(string.Format("Error reading custom action table from MSI file \"{0}\".", cnMsiDB.MsiFile.FullName), ex);
                }

                Log.Logger.Trace("Finished reading directory properties from the custom action table.");
        }

        /// <summary>
        /// private default constructor.
        /// </summary>
        private MsiPropertyStore()
        { }
    }
}
