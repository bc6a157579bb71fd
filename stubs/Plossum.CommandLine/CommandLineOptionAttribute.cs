// Stand-in for the Plossum.CommandLine library (not served by any registry here), written from
// this project's calls.
using System;

namespace Plossum.CommandLine
{
    /// <summary>
    /// Makes a property, or a method taking one value, an option of the command line.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class CommandLineOptionAttribute : Attribute
    {
        /// <summary>Option name; the member name when not set.</summary>
        public string Name { get; set; }

        /// <summary>Further names, comma-separated.</summary>
        public string Aliases { get; set; }

        /// <summary>Text of the option in the usage; "\r\n" starts a new line.</summary>
        public string Description { get; set; }

        /// <summary>Id of the CommandLineOptionGroupAttribute the option is listed under.</summary>
        public string GroupId { get; set; }

        /// <summary>Names of options that must not be given together with this one, comma-separated.</summary>
        public string Prohibits { get; set; }

        /// <summary>How often the option may be given; 0 means without limit.</summary>
        public int MaxOccurs { get; set; } = 1;
    }
}
