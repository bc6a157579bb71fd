// Stand-in for the Plossum.CommandLine library (not served by any registry here), written from
// this project's calls.
using System;

namespace Plossum.CommandLine
{
    /// <summary>
    /// Describes the application on an options class and sets how its command line is parsed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandLineManagerAttribute : Attribute
    {
        /// <summary>Application name shown in the usage header.</summary>
        public string ApplicationName { get; set; }

        /// <summary>Copyright line shown in the usage header.</summary>
        public string Copyright { get; set; }

        /// <summary>Description shown in the usage header.</summary>
        public string Description { get; set; }

        /// <summary>Version shown in the usage header.</summary>
        public string Version { get; set; }

        /// <summary>The option styles the parser accepts.</summary>
        public OptionStyles EnabledOptionStyles { get; set; } = OptionStyles.Windows | OptionStyles.LongUnix;

        /// <summary>Whether option names are compared case sensitively.</summary>
        public bool IsCaseSensitive { get; set; }

        /// <summary>When true a value must be assigned with '='; otherwise the next argument may be the value.</summary>
        public bool RequireExplicitAssignment { get; set; }
    }
}
