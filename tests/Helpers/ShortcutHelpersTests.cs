/*
 * Checks that the all-users program folder resolves to the system menu folder
 * /usr/share/applications.
 */
using torneTec.SetupGen.Helpers;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    public class ShortcutHelpersTests
    {
        [Fact]
        public void GetAllUsersProgramFolder_IsTheSystemMenuFolder()
        {
            Assert.Equal("/usr/share/applications", ShortcutHelpers.GetAllUsersProgramFolder());
        }
    }
}
