// Stand-in for C5.TestedAttribute (C5 collection library): marks members that have tests.
using System;

namespace C5
{
    /// <summary>
    /// Marks a member as covered by tests.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class TestedAttribute : Attribute
    {
    }
}
