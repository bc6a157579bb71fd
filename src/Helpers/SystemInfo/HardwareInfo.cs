/*
 * Uses native kernel32 calls to report the machine's processor bit width as 32, 64 or 0. It also
 * declares GetDiskFreeSpaceEx for querying free space on a volume.
 */
using System;
using System.Runtime.InteropServices;
using torneTec.SetupGen.Helpers.Logging;


namespace torneTec.SetupGen.Helpers.SystemInfo
{
    public class HardwareInfo
    {

        /// <summary>
        /// Field order and types must match the native SYSTEM_INFO layout, because GetNativeSystemInfo
        /// fills it by position.
        /// </summary>
        private struct SYSTEM_INFO
        {
            /// <summary>
            /// C# structs default to sequential layout, so this struct needs no StructLayout
            /// attribute to match the native field order.
            /// </summary>
            internal _PROCESSOR_INFO_UNION uProcessorInfo;
            public uint dwPageSize;
            public  IntPtr lpMinimumApplicationAddress;
            public  IntPtr lpMaximumApplicationAddress;
            public  IntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort dwProcessorLevel;
            public ushort dwProcessorRevision;
        }

        /// <summary>
        /// The explicit offsets overlay dwOemId with the architecture word at offset 0 and the
        /// reserved word at offset 2, reproducing the native union.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct _PROCESSOR_INFO_UNION
        {
            [FieldOffset(0)]
            internal uint dwOemId;
            [FieldOffset(0)]
            internal ushort wProcessorArchitecture;
            [FieldOffset(2)]
            internal ushort wReserved;
        }

        [DllImport("kernel32.dll")]
        static extern void GetNativeSystemInfo([MarshalAs(UnmanagedType.Struct)] ref SYSTEM_INFO lpSystemInfo);


        /// <summary>
        /// Fills the bytes free to the caller, the volume's total size and its total free bytes for
        /// the volume holding the given directory. Returns false on failure, with the error then
        /// available from Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Maps the native architecture code: 0 (x86) gives 32 and 9 (x64) gives 64. Any other
        /// code, such as ARM64, gives 0, so callers must handle 0 as unknown.
        /// </summary>
        public static int GetCPUBitSize()
        {
            SYSTEM_INFO sysInfo;
            try
            {
                sysInfo = new SYSTEM_INFO();
                // The native call reports the machine's processor, also to a 32-bit process on a
                // 64-bit Windows, where GetSystemInfo reports the emulated x86.
                GetNativeSystemInfo(ref sysInfo);
            }
            catch (Exception)
            {
                throw;
            }

            int cpubitsize;

            if (0 == sysInfo.uProcessorInfo.wProcessorArchitecture)
            {
                cpubitsize = 32;
            }
            else if (9 == sysInfo.uProcessorInfo.wProcessorArchitecture)
            {
                cpubitsize = 64;
            }
            else
            {
                cpubitsize = 0;
            }
            return cpubitsize;
        }

    }
}
