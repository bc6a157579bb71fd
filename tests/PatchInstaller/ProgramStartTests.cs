/*
 * Tests for the patch installer's startup. Some tests run the executable and check its exit code
 * and console text; others pass a helper to Isolated.Run, which reads its input from Isolated.Args
 * and hands its result back through Isolated.Return for the test to assert on. User answers to the
 * message box and the internal error dialog are registered with UserAnswers before the code that
 * shows them runs, so no dialog waits on a person.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using torneTec.SetupGen.PatchInstaller.CommandLine;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms;
using Xunit;
using Program = torneTec.SetupGen.PatchInstaller.PatchInstaller;
using ProgramConstants = torneTec.SetupGen.PatchInstaller.Constants;

namespace torneTec.SetupGen.Tests.PatchInstaller
{
    public class ProgramStartTests
    {
        [Fact]
        public void HelpPrintsTheUsageOfEveryOptionAndSucceeds()
        {
            string output;
            // Asking for help with /? must exit with 0 and list every option, without printing the
            // command-line error line.
            Assert.Equal(0, ProgramRun.Run(ProgramRun.Exe, out output, "/?"));
            foreach (string option in new[] { "--install", "--uninstall", "--version", "--nogui", "--noreboot", "--ignorependingreboot", "--help" })
            {
                Assert.Contains(option, output);
            }
            Assert.DoesNotContain("CommandLine error:", output);
        }

        [Fact]
        public void WrongCommandLinePrintsUsageAndFails()
        {
            string output;
            // An unknown option must exit with code 2 and print both the usage text and the
            // command-line error.
            Assert.Equal(2, ProgramRun.Run(ProgramRun.Exe, out output, "--bogus"));
            Assert.Contains("Usage:", output);
            Assert.Contains("CommandLine error:", output);
        }

        /// <summary>
        /// Both accepted rows include --nogui, while install with uninstall, install with version,
        /// and any option on its own are all rejected.
        /// </summary>
        [Theory]
        [InlineData(true, "--install", "X", "--nogui", "--noreboot")]
        [InlineData(true, "--uninstall", "X", "--version", "1.0", "--nogui")]
        [InlineData(false, "--install", "X", "--uninstall", "Y")]
        [InlineData(false, "--install", "X", "--version", "1.0")]
        [InlineData(false, "--version", "1.0")]
        [InlineData(false, "--uninstall", "X")]
        [InlineData(false, "--nogui")]
        [InlineData(false, "--noreboot")]
        public void OptionsAreCheckedInCombination(bool expected, params string[] args)
        {
            // Casting args to object passes the whole array as one argument instead of spreading
            // it over the params list.
            Assert.Equal(expected, (bool)Isolated.Run(ParseInDomain, (object)args));
        }

        private static void ParseInDomain()
        {
            Isolated.Return(Options.ParseCommandLine((string[])Isolated.Args[0], false));
        }

        [Fact]
        public void ValueWithSpacesIsTakenWhole()
        {
            // The path with a space is one array element, so the test checks that the parsed
            // Install value keeps it whole.
            Assert.Equal(@"C:\Program Files\x", (string)Isolated.Run(ParseInstallInDomain, @"C:\Program Files\x"));
        }

        private static void ParseInstallInDomain()
        {
            Options.ParseCommandLine(new[] { "--install", (string)Isolated.Args[0], "--nogui" }, false);
            Isolated.Return(Options.ClOptions.Install);
        }

        [Fact]
        public void SecondInstanceIsRefused()
        {
            // Holding a mutex with this name makes the installer's Main find a running instance.
            using (new Mutex(true, "nameMutexPatchInstaller"))
            {
                // The expected string joins Main's return code -1 with the box answer, which must
                // equal the title resource.
                Assert.Equal("-1|" + torneTec.SetupGen.PatchInstaller.UserInterface.Forms.Properties.Resources.Title_TornetecPatch,
                    (string)Isolated.Run(SecondMainInDomain));
            }
        }

        private static void SecondMainInDomain()
        {
            // The cultures are saved here and restored after Main, so any change Main makes does
            // not reach later code on this thread.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture, uiCulture = Thread.CurrentThread.CurrentUICulture;
            var box = UserAnswers.When("MessageBoxForm", UserAnswers.Button(DialogResult.OK));
            // Main is non-public and static, so it is found and called through reflection.
            object rc = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--help" } });
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = uiCulture;
            Isolated.Return(rc + "|" + box.Result);
        }

        [Fact]
        public void UnhandledErrorIsReportedInTheInternalErrorDialog()
        {
            string[] shown = (string[])Isolated.Run(ReportInDomain);
            Assert.Equal(ProgramConstants.UnhandledExceptionShortMsg, shown[0]);
            Assert.StartsWith(ProgramConstants.UnhandledErrorLongMsg, shown[1]);
            Assert.EndsWith("disk on fire", shown[1]);
            Assert.Equal("True", shown[2]);
        }

        private static void ReportInDomain()
        {
            // The registered answer reads both labels, then closes the dialog so that the handler
            // call below can return.
            var answer = UserAnswers.When("InternalErrorDialog", form =>
            {
                InternalErrorDialog dialog = (InternalErrorDialog)form;
                string shownTexts = dialog.lblShortError.Text + "\n" + dialog.lblLongError.Text;
                dialog.Close();
                return shownTexts;
            });
            Program.OnUnhandledThreadException(null, new ThreadExceptionEventArgs(new InvalidOperationException("disk on fire")));
            // Only the first newline divides the two labels, so the rest is joined back because
            // the long text may contain newlines of its own.
            string[] texts = answer.Result.Split('\n');
            Isolated.Return(new[] { texts[0], string.Join("\n", texts, 1, texts.Length - 1), Program.MainResultError.ToString() });
        }
    }
}
