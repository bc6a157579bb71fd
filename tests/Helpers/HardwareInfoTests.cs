/*
 * Checks HardwareInfo against the running system: the CPU bit size must match the operating
 * system's, and the temp folder's disk must report 1 ≤ available ≤ free ≤ total bytes.
 */
using System;
using System.IO;
using torneTec.SetupGen.Helpers.SystemInfo;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    public class HardwareInfoTests
    {
        [Fact]
        public void GetCPUBitSize_IsTheSystemBitness()
        {
            Assert.Equal(Environment.Is64BitOperatingSystem ? 64 : 32, HardwareInfo.GetCPUBitSize());
        }

        [Fact]
        public void GetDiskFreeSpaceEx_ReportsTheFolderFileSystem()
        {
            ulong available, total, free;
            Assert.True(HardwareInfo.GetDiskFreeSpaceEx(Path.GetTempPath().Replace('/', '\\'), out available, out total, out free));
            Assert.InRange(available, 1ul, free);
            Assert.InRange(free, available, total);
        }
    }
}
