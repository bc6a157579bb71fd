using System;
using System.IO;
using System.Linq;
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

        [Fact]
        public void PatchCommittedInTransaction_StaysApplied_AndIsLogged()
        {
            using (StandInScratch scratch = new StandInScratch())
            {
                string patchCode = Guid.NewGuid().ToString("B").ToUpperInvariant();
                Msi.SetLogModePatch();
                string product = scratch.InstallProduct();
                bool rebootNeeded;
                uint transaction;
                Assert.Equal(0u, Msi.BeginTransaction("commit", out transaction));
                Assert.Equal(0u, Msi.InstallPatch(scratch.Patch(patchCode), product, "", out rebootNeeded));
                Assert.Equal(0u, Msi.EndTransaction(true, out rebootNeeded));
                Assert.Equal(0u, Msi.UninstallPatch(patchCode, product, out rebootNeeded));

                string logFolder = Path.Combine(Path.GetTempPath(), "torneTecInstallerUpdate");
                Assert.Contains(Directory.GetFiles(logFolder, "MSI_*.log"), log => File.ReadAllText(log).Contains(patchCode));
            }
        }

        [Fact]
        public void PatchRolledBack_IsNotApplied()
        {
            using (StandInScratch scratch = new StandInScratch())
            {
                string patchCode = Guid.NewGuid().ToString("B").ToUpperInvariant();
                string product = scratch.InstallProduct();
                bool rebootNeeded;
                uint transaction;
                Assert.Equal(0u, Msi.BeginTransaction("rollback", out transaction));
                Assert.Equal(0u, Msi.InstallPatch(scratch.Patch(patchCode), product, "", out rebootNeeded));
                Assert.Equal(0u, Msi.EndTransaction(false, out rebootNeeded));
                // 1647: the update is not applied to this product
                Assert.Equal(1647u, Msi.UninstallPatch(patchCode, product, out rebootNeeded));
            }
        }

        [Fact]
        public void InstallPatch_RebootRequired_IsSuccessWithRebootNeeded()
        {
            using (StandInScratch scratch = new StandInScratch())
            {
                bool rebootNeeded;
                FileInfo patch = scratch.Patch(Guid.NewGuid().ToString("B").ToUpperInvariant());
                Assert.Equal(0u, Msi.InstallPatch(patch, scratch.InstallProduct(), "REBOOT=Force", out rebootNeeded));
                Assert.True(rebootNeeded);
            }
        }
    }
}
