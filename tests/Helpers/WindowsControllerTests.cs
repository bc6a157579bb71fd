/*
 * Checks that a reboot request without force reaches the system as EWX_REBOOT alone, read from the
 * exitwindows.log file in the scratch folder.
 */
using System.IO;
using torneTec.SetupGen.Helpers.SystemRestart;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    [Collection("Stand-in state")]
    public class WindowsControllerTests
    {
        [Fact]
        public void ExitWindows_Reboot_RequestsARestartWithoutForce()
        {
            using (StandInScratch scratch = new StandInScratch())
            {
                WindowsController.ExitWindows(WindowsController.RestartOptions.Reboot, false);
                Assert.EndsWith(": EWX_REBOOT\n", File.ReadAllText(Path.Combine(scratch.Folder, "exitwindows.log")));
            }
        }
    }
}
