using System;
using System.Diagnostics;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers
{
    /// <summary>
    /// Maps Environment.OSVersion major/minor numbers to integer codes; GetOSString relies on the
    /// codes matching the constants declared at the end.
    /// </summary>
    public class OsInfo
    {
        /// <summary>
        /// Get os versions interpreting the major and minor version labels.
        /// </summary>
        public static int GetOS()
        {
            //Get version
            Version ver = Environment.OSVersion.Version;

            if (ver.Major == 5 && ver.Minor == 0)
            {
                return Win2000;
            }

            if (ver.Major == 5 && ver.Minor == 1)
            {
                return WinXP;
            }

            if (ver.Major == 5 && ver.Minor == 2)
            {
                return Win2003;
            }

            if (ver.Major == 6 && ver.Minor == 0)
            {
                return WinVista;
            }

            if (ver.Major == 6 && ver.Minor == 1)
            {
                return Win7;
            }

            // Any 6.x beyond 6.1 lands here, so 6.2 and 6.3 also report Win7Server; major 10 falls
            // through to Unknown.
            if (ver.Major == 6 && ver.Minor > 1)
            {
                return Win7Server;
            }
                
            return Unknown;
        }

        /// <summary>
        /// Get operating bit size
        /// </summary>
        public static int GetOsBitSize()
        {
            int bitSize = 0;
            // This variable is set only on 64-bit Windows, for 32-bit and 64-bit processes alike,
            // so its presence signals the OS bitness rather than the process bitness.
            string x64Env = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (x64Env == null)
            {
                // 32-bit process on 32-bit OS, or 64-bit process on 64-bit OS
                bitSize = 32;
                Log.Logger.Trace("Running on 32 Bit Operating system.");
            }
            else
            {
                // 32-bit process on 64-bit OS (or a new 128-bit OS), or 64-bit process on new 128-bit OS.
                bitSize = 64;
                Log.Logger.Trace("Running on 64 Bit Operating system.");
            }

            return bitSize;
        }

        /// <summary>
        /// Get os as string.
        /// </summary>
        public static string GetOSString()
        {
            int os = GetOS();

            // The case labels are literal values that duplicate the constants below; renumbering a
            // constant without updating this switch yields the wrong string.
            switch (os)
            {
                case 1:
                    return "Windows2000";
                case 2:
                    return "WindowsXP";
                case 3:
                    return "Windows2003Server";
                case 4:
                    return "WindowsVista";
                case 5:
                    return "Windows7";
                case 6:
                    return "Windows7Server";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Get service pack as string
        /// </summary>
        public static string GetSP()
        {
            // Empty string when no service pack is installed, e.g. Windows 7 with no service pack.
            return Environment.OSVersion.ServicePack;
        }
        // constants used for comparison      
        public static readonly int Unknown = 0;
        /// <summary>
        /// These are readonly fields, not const, so they cannot serve as switch case labels, which
        /// is why GetOSString uses literals.
        /// </summary>
        public static readonly int Win2000 = 1;
        public static readonly int WinXP = 2;
        public static readonly int Win2003 = 3;
        public static readonly int WinVista = 4;
        public static readonly int Win7 = 5;
        public static readonly int Win7Server = 6;
    }
}
