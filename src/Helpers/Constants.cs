using System;

namespace torneTec.SetupGen.Helpers
{
    /// <summary>
    /// Win32 result codes returned by the Windows Installer functions.
    /// </summary>
    public static class Constants
    {
        /// <summary>The action completed successfully.</summary>
        public const UInt32 ERROR_SUCCESS = 0;
        /// <summary>The installer has initiated a restart.</summary>
        public const UInt32 ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        /// <summary>A restart is required to complete the install.</summary>
        public const UInt32 ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
    }
}
