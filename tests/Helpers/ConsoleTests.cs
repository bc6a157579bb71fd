/*
 * Checks that ConnectToParentConsole writes the parent process ID and a successful attach to the
 * log. The expected ID comes from /proc/self/stat, and only the text appended to the log during
 * the call is read.
 */
using System.IO;
using torneTec.SetupGen.Helpers.Logging;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    [Collection("Stand-in state")]
    public class ConsoleTests
    {
        [Fact]
        public void ConnectToParentConsole_FindsTheParentAndAttaches()
        {
            string stat = File.ReadAllText("/proc/self/stat");
            // The command name in parentheses may contain spaces, so the fields are split after
            // the last ')': the first is the process state, the second the parent ID.
            string parentId = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1];
            string logFile = Log.LogFileName;
            long start = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;

            torneTec.SetupGen.Helpers.Console.ConnectToParentConsole();

            // ReadWrite sharing lets the file be read while the logger still holds it open.
            using (FileStream log = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(start, SeekOrigin.Begin);
                string written = new StreamReader(log).ReadToEnd();
                Assert.Contains("ParentProcess.Id: " + parentId, written);
                Assert.Contains("Console output attached successfully to process " + parentId, written);
            }
        }
    }
}
