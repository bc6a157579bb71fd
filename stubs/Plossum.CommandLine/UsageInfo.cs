// Stand-in for the Plossum.CommandLine library (not served by any registry here), written from
// this project's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Plossum.CommandLine
{
    /// <summary>
    /// The usage text of a command line, built from the attributes of its options class.
    /// </summary>
    public class UsageInfo
    {
        #region Fields
        private readonly CommandLineManagerAttribute m_Manager;
        private readonly List<CommandLineOptionGroupAttribute> m_Groups;
        private readonly List<Option> m_Options;
        #endregion

        #region Constructors
        internal UsageInfo(CommandLineManagerAttribute manager, IEnumerable<CommandLineOptionGroupAttribute> groups, List<Option> options)
        {
            m_Manager = manager;
            m_Groups = groups.ToList();
            m_Options = options;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Application name and version, copyright and description, wrapped at width columns.
        /// </summary>
        public string GetHeaderAsString(int width)
        {
            string title = string.IsNullOrEmpty(m_Manager.Version) ? m_Manager.ApplicationName
                : string.Format("{0} version {1}", m_Manager.ApplicationName, m_Manager.Version);
            IEnumerable<string> lines = new[] { title, m_Manager.Copyright, m_Manager.Description }
                .Where(s => !string.IsNullOrEmpty(s)).SelectMany(s => Wrap(s, 0, width));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The options under their group headings, in the order the groups are declared: the
        /// names in the enabled styles in a left column, the description beside them, wrapped at
        /// width columns. Options of no declared group follow without a heading.
        /// </summary>
        public string GetOptionsAsString(int width)
        {
            int column = width / 3;
            StringBuilder text = new StringBuilder();
            foreach (CommandLineOptionGroupAttribute group in m_Groups.Concat(new CommandLineOptionGroupAttribute[] { null }))
            {
                List<Option> options = m_Options.Where(o => null == group ? !m_Groups.Any(g => g.Id == o.Attribute.GroupId)
                                                                          : group.Id == o.Attribute.GroupId).ToList();
                if (0 == options.Count)
                {
                    continue;
                }
                if (0 < text.Length)
                {
                    text.AppendLine();
                }
                if (null != group)
                {
                    text.AppendLine(group.Name + ":");
                }
                foreach (Option option in options)
                {
                    List<string> names = Wrap(string.Join(", ", option.StyledNames(m_Manager.EnabledOptionStyles)), 2, column).ToList();
                    List<string> description = Wrap(option.Attribute.Description ?? "", 0, width - column - 2).ToList();
                    for (int i = 0; i < Math.Max(names.Count, description.Count); i++)
                    {
                        string left = i < names.Count ? names[i] : "";
                        string right = i < description.Count ? description[i] : "";
                        text.AppendLine((left.PadRight(column + 2) + right).TrimEnd());
                    }
                }
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Splits text at its own line breaks and wraps each line at word boundaries so that no
        /// line, indent included, is longer than width; a longer word is cut.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int indent, int width)
        {
            string pad = new string(' ', indent);
            int room = Math.Max(1, width - indent);
            foreach (string paragraph in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                StringBuilder line = new StringBuilder();
                foreach (string word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string rest = word;
                    while (line.Length + (0 < line.Length ? 1 : 0) + rest.Length > room)
                    {
                        if (0 < line.Length)
                        {
                            yield return pad + line;
                            line.Clear();
                        }
                        else
                        {
                            yield return pad + rest.Substring(0, room);
                            rest = rest.Substring(room);
                        }
                    }
                    line.Append(0 < line.Length ? " " : "").Append(rest);
                }
                yield return (pad + line).TrimEnd();
            }
        }
        #endregion
    }
}
