/*
 * Tests of IniFileHandler reading and writing, of RunningPrograms finding and killing the
 * processes an ini file lists, and of Execute running a program and collecting its output. Each
 * test gets a new temp folder; Dispose first kills every process the test started that is still
 * running and then deletes the folder with everything in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using torneTec.SetupGen.Helpers;
using torneTec.SetupGen.Helpers.IniFile;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    /// <summary>H4: IniFileHandler, RunningPrograms (its program list is an ini file) and Execute.</summary>
    [Collection("Stand-in state")]
    public class IniFileAndProgramsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates the class anew for every test, so no two tests share this folder.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        readonly List<Process> started = new List<Process>();

        public void Dispose()
        {
            foreach (Process process in started)
                if (!process.HasExited) process.Kill();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ReadsAndWritesSectionsAndSettings()
        {
            string file = Path.Combine(dir, "a.ini"), copy = Path.Combine(dir, "b.ini");
            // The text mixes \r\n, \n and a lone \r as line ends, and holds a comment, spaces
            // around a key and an empty line; a value keeps every '=' after the first, and a
            // repeated key keeps both values in order.
            File.WriteAllText(file, "; comment\r\n[Version]\r\n ImportVersion = 1.0\n\n[Log]\rError=C:\\a=b\r\nError=second\n");
            var ini = new IniFileHandler();
            Assert.True(ini.ReadFile(file));
            Assert.Equal(2, ini.Sections.Count);
            Assert.Equal("1.0", ini.GetSection("Version").Setting("ImportVersion"));
            // Sections are also reachable by index, in file order.
            Section log = ini.GetSection(1);
            Assert.Equal("Log", log.Name);
            Assert.Equal(new[] { "C:\\a=b", "second" }, log.AllSettings("Error"));
            Assert.Null(log.Setting("Warning"));

            ini.WriteFile(copy);
            // Written back, comments and spaces are gone, every line ends in \r\n and each section
            // is followed by an empty line.
            Assert.Equal("[Version]\r\nImportVersion=1.0\r\n\r\n[Log]\r\nError=C:\\a=b\r\nError=second\r\n\r\n", File.ReadAllText(copy));
            var again = new IniFileHandler();
            Assert.True(again.ReadFile(copy));
            Assert.Equal(ini.ToString(), again.ToString());
            // A missing file gives false, not an exception.
            Assert.False(again.ReadFile(file + ".missing"));
        }

        /// <summary>
        /// Each case holds a bad line before [B]: a blank section name, a line without '=', an
        /// empty key, or a setting before any section; parsing stops there, so B is never read.
        /// </summary>
        [Theory]
        [InlineData("[A]\nx=1\n[ ]\n[B]")]
        [InlineData("[A]\nx=1\nno equal sign\n[B]")]
        [InlineData("[A]\nx=1\n = no name\n[B]")]
        [InlineData("x=1\n[B]")]
        public void StopsAtTheFirstBadLine(string text)
        {
            var ini = new IniFileHandler();
            Assert.False(ini.FromString(text));
            Assert.Null(ini.GetSection("B"));
        }

        Process StartProgram(string name)
        {
            string path = Path.Combine(dir, name);
            // A copy of sleep under a random name gives a process that only this test runs, and 60
            // seconds keeps it alive during the test.
            File.Copy("/bin/sleep", path);
            Process process = Process.Start(path, "60");
            started.Add(process);
            return process;
        }

        [Fact]
        public void RunningProgramsAreFoundAndGuiLessOnesKilled()
        {
            string guiLess = "t" + Guid.NewGuid().ToString("N").Substring(0, 11), gui = "t" + Guid.NewGuid().ToString("N").Substring(0, 11);
            Process guiLessProcess = StartProgram(guiLess);
            string file = Path.Combine(dir, "programs.ini");
            File.WriteAllText(file, "[GUI]\nA=" + gui + ".exe\n[GUIless]\nB=" + guiLess + ".exe\nC=" + gui + ".exe\n");
            IList<string> guiList, guiLessList;
            Assert.True(RunningPrograms.CheckRunningPrograms(file, out guiList, out guiLessList));
            Assert.Empty(guiList);
            // The running process's name has no .exe, yet the file's guiLess.exe matches it, so
            // the comparison leaves the extension out.
            Assert.Equal(new[] { guiLess + ".exe" }, guiLessList);

            RunningPrograms.KillProceses(guiLessList);
            Assert.True(guiLessProcess.WaitForExit(10000));

            // While a GUI program runs, the GUI-less list comes back unchecked.
            StartProgram(gui);
            Assert.True(RunningPrograms.CheckRunningPrograms(file, out guiList, out guiLessList));
            Assert.Equal(new[] { gui + ".exe" }, guiList);
            // guiLess was killed above, yet it is listed along with gui, since every GUI-less
            // entry comes back once a GUI program runs.
            Assert.Equal(new[] { guiLess + ".exe", gui + ".exe" }, guiLessList);
        }

        [Fact]
        public void ExecuteRunsAProgramInItsFolderAndCollectsItsOutput()
        {
            string script = Path.Combine(dir, "run.sh"), output;
            // The script prints its working folder, an empty line and its first argument, writes
            // err to stderr and exits with 3.
            File.WriteAllText(script, "#!/bin/sh\npwd\necho\necho \"$1\"\necho err >&2\nexit 3\n");
            Assert.Equal(0, Execute.ExecuteCommandEx(new FileInfo("/bin/chmod"), "+x " + script, true, out output));
            Assert.Equal(3, Execute.ExecuteCommand(new FileInfo(script), "\"a b\"", out output));
            // The folder shows the program runs in its own folder, the empty line is dropped, "a
            // b" arrives as one argument, and stderr follows a separator line.
            Assert.Equal(dir + "\na b\n---- error output ----\nerr\n", output);
            // A program that does not exist gives -1 and empty output instead of throwing.
            Assert.Equal(-1, Execute.ExecuteCommand(new FileInfo(script + ".missing"), "", out output));
            Assert.Equal("", output);
        }
    }
}
