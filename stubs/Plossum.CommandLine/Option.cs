// Stand-in for the Plossum.CommandLine library (not served by any registry here), written from
// this project's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Plossum.CommandLine
{
    /// <summary>
    /// One option of an options class: its names and the member that receives its value.
    /// </summary>
    internal sealed class Option
    {
        #region Fields
        private readonly MemberInfo m_Member;
        private readonly Type m_ValueType;
        #endregion

        #region Constructors
        /// <summary>
        /// Reads the option from a property or from a method taking one value.
        /// </summary>
        public Option(MemberInfo member, CommandLineOptionAttribute attribute)
        {
            m_Member = member;
            Attribute = attribute;
            PropertyInfo property = member as PropertyInfo;
            m_ValueType = null != property ? property.PropertyType : ((MethodInfo)member).GetParameters().Single().ParameterType;
            Names = new[] { attribute.Name ?? member.Name }.Concat(Split(attribute.Aliases)).ToArray();
            Prohibits = Split(attribute.Prohibits);
        }
        #endregion

        #region Properties
        /// <summary>The attribute that declares the option.</summary>
        public CommandLineOptionAttribute Attribute { get; private set; }

        /// <summary>Name first, then the aliases.</summary>
        public string[] Names { get; private set; }

        /// <summary>Names of the options this one must not be given with.</summary>
        public string[] Prohibits { get; private set; }

        /// <summary>A boolean option is a switch: given without a value it is set to true.</summary>
        public bool IsBoolean
        {
            get { return typeof(bool) == m_ValueType; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Converts value to the member's type and sets the property or calls the method; a switch
        /// given without a value gets true. Throws FormatException on a value of the wrong form.
        /// </summary>
        public void Assign(object target, string value)
        {
            object converted = (null == value && IsBoolean) ? true
                : Convert.ChangeType(value, m_ValueType, CultureInfo.InvariantCulture);
            PropertyInfo property = m_Member as PropertyInfo;
            if (null != property)
            {
                property.SetValue(target, converted, null);
            }
            else
            {
                ((MethodInfo)m_Member).Invoke(target, new[] { converted });
            }
        }

        /// <summary>
        /// The names as they are written in the enabled styles, e.g. "--install", "/install", "-h".
        /// </summary>
        public IEnumerable<string> StyledNames(OptionStyles styles)
        {
            foreach (string name in Names)
            {
                if (1 == name.Length && 0 != (styles & OptionStyles.Group)) yield return "-" + name;
                if (1 < name.Length && 0 != (styles & OptionStyles.LongUnix)) yield return "--" + name;
                if (0 != (styles & OptionStyles.Windows)) yield return "/" + name;
            }
        }

        private static string[] Split(string list)
        {
            return (list ?? "").Split(',').Select(s => s.Trim()).Where(s => 0 < s.Length).ToArray();
        }
        #endregion
    }
}
