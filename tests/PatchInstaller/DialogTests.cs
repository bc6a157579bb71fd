/*
 * Drives the patch installer's dialogs as a user would. UserAnswers registers handlers by form
 * name that read the shown form and press its buttons, while the program's Show method for that
 * dialog waits for the user. Each scenario runs through Isolated.Run and hands its findings back
 * as strings or flags via Isolated.Return, where the assertions check them. The scenarios cover
 * product selection, asking again when nothing is checked, a readme in plain and rich text,
 * closing the background window twice and confirming a cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using torneTec.SetupGen.Bootstrapper.UserInterface.Forms;
using torneTec.SetupGen.Helpers.Arp;
using torneTec.SetupGen.PatchInstaller.CommandLine;
using torneTec.SetupGen.PatchInstaller.torneTecPatch;
using torneTec.SetupGen.PatchInstaller.UserInterface;
using torneTec.SetupGen.PatchInstaller.UserInterface.Forms;
using Xunit;
using Program = torneTec.SetupGen.PatchInstaller.PatchInstaller;

namespace torneTec.SetupGen.Tests.PatchInstaller
{
    /// <summary>
    /// P5: the dialogs of the GUI run, answered as a user would.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void SelectionListsTheProductsAndHandsBackTheCheckedOnes()
        {
            string[] result = (string[])Isolated.Run(SelectInDomain);
            Assert.Equal("/opt/first|/opt/second", result[0]);
            Assert.Equal("/opt/first", result[1]);
        }

        private static void SelectInDomain()
        {
            // Parsing an empty command line sets the options to their defaults before the dialog
            // is shown.
            Options.ParseCommandLine(new string[0], false);
            var products = new Dictionary<ArpMainEntry, PatchDescriptionPatch>();
            foreach (string location in new[] { "/opt/first", "/opt/second" })
            {
                // The product codes differ by the location's length, here 10 and 11, so each
                // product gets its own ARP key name.
                products.Add(new ArpMainEntry("{00000000-0000-0000-0000-0000000000" + location.Length + "0}",
                    new Dictionary<string, string> { { "DisplayName", "Product" }, { "InstallLocation", location } }, new[] { "{11111111-1111-1111-1111-111111111111}" }), new PatchDescriptionPatch());
            }
            var listed = UserAnswers.When("SelectProductInstancesToPatchDialog", form =>
            {
                var list = ((SelectProductInstancesToPatchDialog)form).dxtclbInstanceList;
                string shown = string.Join("|", list.Items.Select(item => item.ToString()));
                // The handler records the listed items, unchecks the second and accepts, so only
                // /opt/first should come back from the dialog.
                list.SetItemChecked(1, false);
                form.AcceptButton.PerformClick();
                return shown;
            });
            Dictionary<ArpMainEntry, PatchDescriptionPatch> selected = Program.ShowSelectProductInstancesToPatchDialog(null, products);
            Isolated.Return(new[] { listed.Result, string.Join("|", selected.Keys.Select(entry => entry.InstallLocation)) });
        }

        [Fact]
        public void NothingCheckedAsksAgainUntilTheUserAccepts()
        {
            Assert.Equal("0|1", (string)Isolated.Run(SelectNothingInDomain));
        }

        private static void SelectNothingInDomain()
        {
            Options.ParseCommandLine(new string[0], false);
            var products = new Dictionary<ArpMainEntry, PatchDescriptionPatch>
            {
                { new ArpMainEntry("{00000000-0000-0000-0000-000000000010}", new Dictionary<string, string> { { "DisplayName", "Product" } }, new[] { "{11111111-1111-1111-1111-111111111111}" }), new PatchDescriptionPatch() }
            };
            Func<Form, string> acceptNothing = form =>
            {
                ((SelectProductInstancesToPatchDialog)form).dxtclbInstanceList.SetItemChecked(0, false);
                form.AcceptButton.PerformClick();
                return "";
            };
            // Answers are used in order. The first accept with nothing checked brings up a message
            // box that is answered No, which shows the list again. The second accept gets Yes,
            // which ends the dialog with an empty selection.
            var answers = UserAnswers.InTurn("SelectProductInstancesToPatchDialog", acceptNothing, "MessageBoxForm", UserAnswers.Button(DialogResult.No),
                "SelectProductInstancesToPatchDialog", acceptNothing, "MessageBoxForm", UserAnswers.Button(DialogResult.Yes));
            int count = Program.ShowSelectProductInstancesToPatchDialog(null, products).Count;
            answers.Wait();
            Isolated.Return(count + "|" + answers.Result.Split('|').Length / 4);
        }

        [Theory]
        [InlineData("readme.txt", "Plain readme text")]
        [InlineData("readme.rtf", @"{\rtf1\ansi Rich readme text\par}")]
        public void ReadmeDialogShowsTheFile(string name, string content)
        {
            string file = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + name);
            File.WriteAllText(file, content);
            string[] result = (string[])Isolated.Run(ReadmeInDomain, file);
            Assert.Equal("OK", result[0]);
            Assert.Contains("readme text", result[1]);
            // For the .rtf file the dialog must show the rendered text, not the RTF source.
            Assert.DoesNotContain(@"\rtf1", result[1]);
        }

        private static void ReadmeInDomain()
        {
            var shown = UserAnswers.When("TornetecLastMinuteInfoDialog", form =>
            {
                string text = ((TornetecLastMinuteInfoDialog)form).richTextBoxInfo.Text;
                form.AcceptButton.PerformClick();
                return text;
            });
            // The dialog returns what its accept button produces, so the expected result is OK.
            DialogResult result = Program.ShowLastMinuteInformationDialog((string)Isolated.Args[0]);
            Isolated.Return(new[] { result.ToString(), shown.Result });
        }

        [Fact]
        public void BackgroundWindowIsClosedOnce()
        {
            Assert.True((bool)Isolated.Run(CloseBackgroundInDomain));
        }

        private static void CloseBackgroundInDomain()
        {
            BackgroundWindow.ShowBackgroundWindow();
            // The second CloseForm must not fail once the form is already closed and the field
            // cleared.
            BackgroundWindow.CloseForm();
            BackgroundWindow.CloseForm();
            Isolated.Return(null == BackgroundWindow.backgroundForm);
        }

        [Fact]
        public void CancelIsConfirmedFirst()
        {
            Assert.Equal("Cancel|2", (string)Isolated.Run(CancelWelcomeInDomain));
        }

        private static void CancelWelcomeInDomain()
        {
            Func<Form, string> cancel = form =>
            {
                form.CancelButton.PerformClick();
                return "";
            };
            // Cancel on the welcome dialog asks for confirmation first. No returns to the welcome
            // dialog, Yes ends it with Cancel, so two rounds of the welcome dialog are expected.
            var answers = UserAnswers.InTurn("TornetecWelcomeDialog", cancel, "MessageBoxForm", UserAnswers.Button(DialogResult.No),
                "TornetecWelcomeDialog", cancel, "MessageBoxForm", UserAnswers.Button(DialogResult.Yes));
            DialogResult result = Program.ShowPatchInstallerWelcomeDialog();
            answers.Wait();
            Isolated.Return(result + "|" + answers.Result.Split('|').Length / 2);
        }
    }
}
