using System;

namespace torneTec.SetupGen.Helpers
{
    /// <summary>
    /// Win32 error codes returned by the Windows Installer query functions.
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>More data is available: the buffer was too small.</summary>
        public const UInt32 ERROR_MORE_DATA = 234;
    }
}
