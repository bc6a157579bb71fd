/*
 * Exercises the Msi helper's version query, a patch install inside an MSI transaction and a patch
 * install that forces a reboot, each against a scratch product that StandInScratch sets up and
 * removes on dispose. The class joins a shared xunit collection, so its tests never run in
 * parallel with other tests in that collection that touch the same scratch and registry state.
 */
using System;
using System.IO;
using torneTec.SetupGen.Helpers;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    [Collection("Stand-in state")]
    public class MsiTests
    {
        [Fact]
        public void GetMsiVersion_IsFive()
        {
            MsiVersion version = Msi.GetMsiVersion();
            Assert.Equal(5, version.MajorVersion);
            Assert.Equal(0, version.MinorVersion);
        }

        [Theory]
        [InlineData(true, 0u)]
        [InlineData(false, 1647u)] // ERROR_UNKNOWN_PATCH: not applied to the product
        public void PatchInTransaction_StaysOnlyWhenCommitted_AndIsLogged(bool commit, uint removalResult)
        {
            using (StandInScratch scratch = new StandInScratch())
            {
                string patchCode = Guid.NewGuid().ToString("B").ToUpperInvariant();
                // Patch logging is switched on before anything installs, so the patch operation
                // lands in an MSI_*.log file that the end of the test searches for the patch code.
                Msi.SetLogModePatch();
                string product = scratch.InstallProduct();
                bool rebootNeeded;
                uint transaction;
                Assert.Equal(0u, Msi.BeginTransaction("test", out transaction));
                Assert.Equal(0u, Msi.InstallPatch(scratch.Patch(patchCode), product, "", out rebootNeeded));
                Assert.Equal(0u, Msi.EndTransaction(commit, out rebootNeeded));
                // A committed transaction leaves the patch applied, so removal returns 0. A
                // rolled-back one never applied it, so removal reports 1647.
                Assert.Equal(removalResult, Msi.UninstallPatch(patchCode, product, out rebootNeeded));

                string logFolder = Path.Combine(Path.GetTempPath(), "torneTecInstallerUpdate");
                Assert.Contains(Directory.GetFiles(logFolder, "MSI_*.log"), log => File.ReadAllText(log).Contains(patchCode));
            }
        }

        [Fact]
        public void InstallPatch_RebootRequired_IsSuccessWithRebootNeeded()
        {
            using (StandInScratch scratch = new StandInScratch())
            {
                bool rebootNeeded;
                FileInfo patch = scratch.Patch(Guid.NewGuid().ToString("B").ToUpperInvariant());
                // REBOOT=Force makes the install ask for a restart; the helper still returns 0 and
                // reports the restart only through rebootNeeded.
                Assert.Equal(0u, Msi.InstallPatch(patch, scratch.InstallProduct(), "REBOOT=Force", out rebootNeeded));
                Assert.True(rebootNeeded);
            }
        }
    }
}
