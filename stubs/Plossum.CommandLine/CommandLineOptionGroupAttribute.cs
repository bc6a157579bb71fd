// Stand-in for the Plossum.CommandLine library (not served by any registry here), written from
// this project's calls.
using System;

namespace Plossum.CommandLine
{
    /// <summary>
    /// Declares a group of options on an options class; the usage text lists the groups in the
    /// order they are declared.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandLineOptionGroupAttribute : Attribute
    {
        /// <summary>
        /// Creates a group that options join through their GroupId.
        /// </summary>
        public CommandLineOptionGroupAttribute(string id)
        {
            Id = id;
        }

        /// <summary>The id that CommandLineOptionAttribute.GroupId refers to.</summary>
        public string Id { get; private set; }

        /// <summary>Heading of the group in the usage text.</summary>
        public string Name { get; set; }
    }
}
