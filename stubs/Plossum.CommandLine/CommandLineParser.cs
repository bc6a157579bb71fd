// Stand-in for the Plossum.CommandLine library (not served by any registry here), written from
// this project's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Plossum.CommandLine
{
    /// <summary>
    /// Parses a command line into an options object whose class carries a
    /// CommandLineManagerAttribute and whose members carry CommandLineOptionAttribute.
    /// </summary>
    public class CommandLineParser
    {
        #region Fields
        private readonly object m_Options;
        private readonly CommandLineManagerAttribute m_Manager;
        private readonly List<Option> m_OptionList = new List<Option>();
        private readonly Dictionary<string, Option> m_OptionsByName;
        private readonly ParseErrorCollection m_Errors = new ParseErrorCollection();
        private readonly UsageInfo m_UsageInfo;
        #endregion

        #region Constructors
        /// <summary>
        /// Reads the options declared on the class of options; Parse writes into options.
        /// </summary>
        public CommandLineParser(object options)
        {
            if (null == options)
            {
                throw new ArgumentNullException("options");
            }
            m_Options = options;
            Type type = options.GetType();
            m_Manager = (CommandLineManagerAttribute)Attribute.GetCustomAttribute(type, typeof(CommandLineManagerAttribute))
                        ?? new CommandLineManagerAttribute();
            m_OptionsByName = new Dictionary<string, Option>(
                m_Manager.IsCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            foreach (MemberInfo member in type.GetProperties(flags).Cast<MemberInfo>().Concat(type.GetMethods(flags)))
            {
                CommandLineOptionAttribute attribute = (CommandLineOptionAttribute)Attribute.GetCustomAttribute(member, typeof(CommandLineOptionAttribute));
                if (null != attribute)
                {
                    Option option = new Option(member, attribute);
                    m_OptionList.Add(option);
                    foreach (string name in option.Names)
                    {
                        m_OptionsByName.Add(name, option);
                    }
                }
            }
            m_UsageInfo = new UsageInfo(m_Manager,
                type.GetCustomAttributes(typeof(CommandLineOptionGroupAttribute), false).Cast<CommandLineOptionGroupAttribute>(),
                m_OptionList);
        }
        #endregion

        #region Properties
        /// <summary>True when the last Parse found errors.</summary>
        public bool HasErrors
        {
            get { return 0 < m_Errors.Count; }
        }

        /// <summary>The errors the last Parse found.</summary>
        public ParseErrorCollection Errors
        {
            get { return m_Errors; }
        }

        /// <summary>The usage text built from the attributes.</summary>
        public UsageInfo UsageInfo
        {
            get { return m_UsageInfo; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sets the options given in args on the options object and collects every error in Errors.
        /// When containsExecutable is true, args[0] is the program and is skipped. Double quotes
        /// only delimit text, as on a Windows command line: "C:\a b" is the value C:\a b.
        /// </summary>
        public void Parse(string[] args, bool containsExecutable)
        {
            if (null == args)
            {
                throw new ArgumentNullException("args");
            }
            m_Errors.Clear();
            List<string> list = Expand(args.Skip(containsExecutable ? 1 : 0));
            Dictionary<Option, int> given = new Dictionary<Option, int>();

            for (int i = 0; i < list.Count; i++)
            {
                string value;
                string[] names = SplitOption(list[i], out value);
                if (null == names)
                {
                    AddError("Unexpected argument \"{0}\".", list[i]);
                    continue;
                }
                foreach (string name in names)
                {
                    Option option;
                    if (!m_OptionsByName.TryGetValue(name, out option))
                    {
                        AddError("Unknown option \"{0}\".", name);
                        continue;
                    }
                    string optionValue = value;
                    if (null == optionValue && !option.IsBoolean)
                    {
                        if (1 < names.Length || m_Manager.RequireExplicitAssignment || i + 1 == list.Count || IsOption(list[i + 1]))
                        {
                            AddError("Option \"{0}\" requires a value.", name);
                            continue;
                        }
                        optionValue = list[++i];
                    }
                    int count;
                    given.TryGetValue(option, out count);
                    given[option] = count + 1;
                    try
                    {
                        option.Assign(m_Options, optionValue);
                    }
                    catch (FormatException)
                    {
                        AddError("Invalid value \"{0}\" for option \"{1}\".", optionValue, name);
                    }
                }
            }

            foreach (KeyValuePair<Option, int> entry in given)
            {
                Option option = entry.Key;
                if (0 < option.Attribute.MaxOccurs && option.Attribute.MaxOccurs < entry.Value)
                {
                    AddError("Option \"{0}\" may be given at most {1} time(s).", option.Names[0], option.Attribute.MaxOccurs);
                }
                // A pair that prohibits itself both ways is reported once, from the option declared
                // first.
                foreach (Option other in given.Keys.Where(o => Prohibits(option, o)
                    && !(Prohibits(o, option) && m_OptionList.IndexOf(o) < m_OptionList.IndexOf(option))))
                {
                    AddError("Option \"{0}\" cannot be used together with option \"{1}\".", option.Names[0], other.Names[0]);
                }
            }
        }

        /// <summary>
        /// True when option names other in its Prohibits list.
        /// </summary>
        private bool Prohibits(Option option, Option other)
        {
            Option named;
            return option.Prohibits.Any(n => m_OptionsByName.TryGetValue(n, out named) && named == other);
        }

        /// <summary>
        /// Drops the quote characters and replaces each @file argument with the arguments the
        /// file holds.
        /// </summary>
        private List<string> Expand(IEnumerable<string> args)
        {
            List<string> list = new List<string>();
            foreach (string arg in args.Select(a => a.Replace("\"", "")))
            {
                if (IsEnabled(OptionStyles.File) && arg.StartsWith("@") && 1 < arg.Length)
                {
                    try
                    {
                        string text = File.ReadAllText(arg.Substring(1));
                        list.AddRange(Expand(Regex.Matches(text, "(?:\"[^\"]*\"?|[^\\s\"])+").Cast<Match>().Select(m => m.Value)));
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        AddError("Cannot read the option file \"{0}\": {1}", arg.Substring(1), ex.Message);
                    }
                }
                else
                {
                    list.Add(arg);
                }
            }
            return list;
        }

        /// <summary>
        /// Splits an argument written in an enabled style into its option names (several for a
        /// group like -ab) and the value assigned with '=' (null without one). Returns null when
        /// the argument is no option.
        /// </summary>
        private string[] SplitOption(string arg, out string value)
        {
            value = null;
            string body;
            bool group = false;
            if (IsEnabled(OptionStyles.LongUnix) && arg.StartsWith("--") && 2 < arg.Length)
            {
                body = arg.Substring(2);
            }
            else if (IsEnabled(OptionStyles.Windows) && arg.StartsWith("/") && 1 < arg.Length)
            {
                body = arg.Substring(1);
            }
            else if (IsEnabled(OptionStyles.Group) && arg.StartsWith("-") && !arg.StartsWith("--") && 1 < arg.Length)
            {
                body = arg.Substring(1);
                group = true;
            }
            else
            {
                return null;
            }
            int assignment = body.IndexOf('=');
            if (0 <= assignment)
            {
                value = body.Substring(assignment + 1);
                body = body.Substring(0, assignment);
            }
            return group ? body.Select(c => c.ToString()).ToArray() : new[] { body };
        }

        /// <summary>
        /// True when arg names known options, so it is not taken as the value of the one before.
        /// </summary>
        private bool IsOption(string arg)
        {
            string value;
            string[] names = SplitOption(arg, out value);
            return null != names && names.All(m_OptionsByName.ContainsKey);
        }

        private bool IsEnabled(OptionStyles style)
        {
            return 0 != (m_Manager.EnabledOptionStyles & style);
        }

        private void AddError(string format, params object[] args)
        {
            m_Errors.Add(string.Format(format, args));
        }
        #endregion
    }
}
