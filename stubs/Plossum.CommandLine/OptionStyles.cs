// Stand-in for the Plossum.CommandLine library (not served by any registry here), written from
// this project's calls.
using System;

namespace Plossum.CommandLine
{
    /// <summary>
    /// The ways an option may be written on the command line.
    /// </summary>
    [Flags]
    public enum OptionStyles
    {
        /// <summary>Windows style: <c>/name</c>, <c>/name value</c>, <c>/name=value</c>.</summary>
        Windows = 0x01,
        /// <summary>Long Unix style: <c>--name</c>, <c>--name value</c>, <c>--name=value</c>.</summary>
        LongUnix = 0x02,
        /// <summary>Short options after a single dash (<c>-h</c>); one-letter switches may be grouped (<c>-ab</c>).</summary>
        Group = 0x04,
        /// <summary><c>@file</c> reads further arguments from the file.</summary>
        File = 0x08
    }
}
