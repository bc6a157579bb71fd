/*
 * Keeps named sections in the order they are added and sends each setting to the section added
 * most recently, so callers add a section and then its settings.
 */
namespace torneTec.SetupGen.Helpers.IniFile
{
    public class Sections : System.Collections.Specialized.NameObjectCollectionBase
    {
        private Section m_Section;

        public Sections()
        {
        }

        public void AddSection(string name)
        {
            m_Section = new Section(name);
            BaseAdd(name, m_Section);
        }

        /// <summary>
        /// Needs an earlier AddSection call, or m_Section is still null here.
        /// </summary>
        public void AddSetting(string name, string value)
        {
            m_Section.AddSetting(name, value);
        }

        public Section GetSection(string name)
        {
            return (Section)BaseGet(name);
        }

        public Section GetSection(int index)
        {
            return (Section)BaseGet(index);
        }
    }
}
