// Stand-in for the Plossum.CommandLine library (not served by any registry here), written from
// this project's calls.
using System;
using System.Collections.ObjectModel;

namespace Plossum.CommandLine
{
    /// <summary>
    /// The messages of the errors found by CommandLineParser.Parse.
    /// </summary>
    public sealed class ParseErrorCollection : Collection<string>
    {
        /// <summary>
        /// The messages, one a line.
        /// </summary>
        public override string ToString()
        {
            return string.Join(Environment.NewLine, this);
        }
    }
}
