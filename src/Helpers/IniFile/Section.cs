/*
 * Holds one named section of an INI-style file as a map from setting name to an ordered list of
 * values, so a name that appears several times keeps every value. AddSetting fills the map, and
 * Setting, AllSettings, Settings and the two enumerators read it back without copying, so any list
 * handed out is the one stored here. Names are compared with the dictionary's default
 * case-sensitive comparer, and a null name makes the dictionary throw.
 */
using System.Collections.Generic;

namespace torneTec.SetupGen.Helpers.IniFile
{
    public class Section
    {
        private string m_SectionName = string.Empty;
        /// <summary>
        /// Values stay in the order they were added, and a name is present only once it has at
        /// least one value.
        /// </summary>
        private Dictionary<string, IList<string>> m_Settings = new Dictionary<string, IList<string>>();

        /// <summary>
        /// name of section.
        /// </summary>
        /// <param name="name"></param>
        public Section(string name)
        {
            m_SectionName = name;
        }

        /// <summary>
        /// Returns the name of the section.
        /// </summary>
        public string Name
        {
            get
            {
                return m_SectionName;
            }
        }

        /// <summary>
        /// A duplicate name appends rather than replaces: adding "Path" with "a" and then "b"
        /// leaves ["a","b"], and Setting("Path") still returns "a".
        /// </summary>
        public void AddSetting(string name, string value)
        {
            if (ContainsSetting(name) == true)
            {
                //existing key, add value
                IList<string> values = m_Settings[name];
                values.Add(value);
            }
            else
            {
                //new key, create new value list
                IList<string> values = new List< string>();
                values.Add(value);
                m_Settings.Add(name, values);
            }
        }

        /// <summary>
        /// Returns true if the setting exists.
        /// </summary>
        /// <param name="name"></param>
        public bool ContainsSetting(string name)
        {
            return m_Settings.ContainsKey(name);
        }

        /// <summary>
        /// Provides access to a section's name-value pairs.
        /// </summary>
        public Dictionary<string, IList<string>> Settings
        {
            get
            {
                return m_Settings;
            }
        }

        /// <summary>
        /// Returns the value of the setting with the specified name or null
        /// if there is no setting with the specified name.
        /// </summary>
        /// <param name="name"></param>
        public string Setting(string name)
        {
            if (ContainsSetting(name) == true)
            {
                // Index 0 is the first value added, and every stored list has at least one entry
                // because AddSetting creates each list with one value.
                return m_Settings[name][0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns all values of the setting with the specified name or empty list
        /// if there is no setting with the specified name.
        /// </summary>
        /// <param name="name"></param>
        public IList<string> AllSettings(string name)
        {
            if (ContainsSetting(name) == true)
            {
                // Returns the stored list itself, so adding to it changes this section; the empty
                // list for a missing name is new on each call and is not stored.
                return m_Settings[name];
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns an IEnumerator instance that iterates the section's setting names
        /// for read access.
        /// </summary>
        public IEnumerator<string> GetKeyEnumerator()
        {
            // The enumerator becomes invalid if AddSetting adds a new name while it is in use.
            return m_Settings.Keys.GetEnumerator();
        }

        /// <summary>
        /// Returns an IEnumerator instance that iterates the section's setting values
        /// for read access.
        /// </summary>
        public IEnumerator<IList<string>> GetAllSettingsEnumerator()
        {
            return m_Settings.Values.GetEnumerator();
        }

    }
}
