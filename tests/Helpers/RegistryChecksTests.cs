/*
 * Tests the registry-based checks on Mono's registry: writing a RunOnce entry, detecting a pending
 * reboot through a marker key or a PendingFileRenameOperations value, and polling whether another
 * MSI operation is in progress. Each test sets up the keys it depends on and removes the values
 * and marker keys it adds.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using torneTec.SetupGen.Helpers;
using torneTec.SetupGen.Helpers.RunOnce;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    /// <summary>H4: RunOnce, RebootRequired and MsiInProgress on Mono's registry.</summary>
    public class RegistryChecksTests
    {
        [Fact]
        public void RunOnceEntryIsWrittenIntoAnExistingKeyOnly()
        {
            const string runOnce = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
            string name = "t" + Guid.NewGuid().ToString("N");
            // Deleting the RunOnce key first shows that MakeOneRunceEntry does not create it: it
            // writes only into a key that already exists, and it refuses an empty command even
            // then.
            Registry.LocalMachine.DeleteSubKeyTree(runOnce, false);
            Assert.False(RunOnce.MakeOneRunceEntry(name, "setup.exe"));
            Registry.LocalMachine.CreateSubKey(runOnce).Close();
            Assert.False(RunOnce.MakeOneRunceEntry(name, ""));
            Assert.True(RunOnce.MakeOneRunceEntry(name, "setup.exe --resume"));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(runOnce, true))
            {
                Assert.Equal("setup.exe --resume", key.GetValue(name));
                key.DeleteValue(name);
            }
        }

        [Fact]
        public void PreviousRebootIsRequiredWhileTheMarkerKeyExists()
        {
            const string marker = @"SOFTWARE\torneTec\_PendingReboot";
            Registry.LocalMachine.DeleteSubKeyTree(marker, false);
            Assert.False(RebootRequired.CheckIsPreviousRebootRequired());
            // An empty volatile key with no values is enough to turn the check true.
            Registry.LocalMachine.CreateSubKey(marker, RegistryKeyPermissionCheck.Default, RegistryOptions.Volatile).Close();
            Assert.True(RebootRequired.CheckIsPreviousRebootRequired());
            Registry.LocalMachine.DeleteSubKeyTree(marker);
        }

        [Fact]
        public void PendingFileRenameOperationsAreFoundInAnySpelling()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Control\Session Manager"))
            {
                // The lookup ignores the case of the value name but needs the whole name; a value
                // whose name merely starts with it does not count.
                key.SetValue("PendingFileRenameOperations2", 1);
                Assert.False(RebootRequired.FindPendingFileRenameOperationsKeyValue());
                key.SetValue("pendingFileRenameOperations", new[] { @"\??\C:\a.tmp", "" }, RegistryValueKind.MultiString);
                Assert.True(RebootRequired.FindPendingFileRenameOperationsKeyValue());
                key.DeleteValue("pendingFileRenameOperations");
                key.DeleteValue("PendingFileRenameOperations2");
            }
        }

        [Fact]
        public void PollingWaitsForAnotherMsiOperationToFinish()
        {
            const string inProgress = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\InProgress";
            Registry.LocalMachine.DeleteSubKeyTree(inProgress, false);
            Assert.False(MsiInProgress.PollIsNoMsiInProgress(1, 30));
            Registry.LocalMachine.CreateSubKey(inProgress).Close();
            Assert.True(MsiInProgress.PollIsNoMsiInProgress(-1, 30));
            // Another thread deletes the InProgress key after 500 ms while PollIsNoMsiInProgress
            // is still polling every 30. Join makes sure the deletion has finished before the test
            // ends.
            var finish = new Thread(() => { Thread.Sleep(500); Registry.LocalMachine.DeleteSubKeyTree(inProgress); });
            finish.Start();
            Assert.False(MsiInProgress.PollIsNoMsiInProgress(1, 30));
            finish.Join();
        }
    }
}
