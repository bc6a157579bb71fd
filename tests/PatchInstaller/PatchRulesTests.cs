/*
 * Calls the patch installer's rule methods directly, the non-public ones through reflection,
 * against ARP entries written to the Uninstall key of Mono's registry. Each test instance takes
 * its own main product code. Dispose removes every Uninstall subkey whose name starts with that
 * code, so entries written for one test do not leak into another. Scenarios that show dialogs, set
 * static options or change the static result flags run through Isolated.Run, with their inputs
 * passed in as Isolated.Args. The class shares an xunit collection with the other tests that use
 * the scratch and registry state, so none of them run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using torneTec.SetupGen.Helpers;
using torneTec.SetupGen.Helpers.Arp;
using torneTec.SetupGen.PatchInstaller.CommandLine;
using torneTec.SetupGen.PatchInstaller.torneTecPatch;
using torneTec.SetupGen.Tests.Helpers;
using Xunit;
using Program = torneTec.SetupGen.PatchInstaller.PatchInstaller;

namespace torneTec.SetupGen.Tests.PatchInstaller
{
    /// <summary>
    /// The rules the update jobs rest on, through the program's own methods: which product and
    /// sub-patch an update applies to, forbidden updates, the MSI transaction, the patch codes kept
    /// for the uninstall and the exit code. Every test uses product codes of its own.
    /// </summary>
    [Collection("Stand-in state")]
    public class PatchRulesTests : IDisposable
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        readonly string main = NewCode();

        public PatchRulesTests()
        {
            // The constructor makes sure the Uninstall key exists, so that Dispose can always open
            // it for writing.
            Registry.LocalMachine.CreateSubKey(Uninstall).Close();
        }

        public void Dispose()
        {
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(Uninstall, true))
                foreach (string name in root.GetSubKeyNames().Where(n => n.StartsWith(main, StringComparison.OrdinalIgnoreCase)))
                    root.DeleteSubKeyTree(name);
        }

        static string NewCode() => Guid.NewGuid().ToString("B").ToUpperInvariant();

        static object Call(string method, params object[] args)
        {
            // Looks up a non-public static method of the program by name and invokes it. An
            // unknown name makes GetMethod return null and the call fail with
            // NullReferenceException. An exception thrown by the invoked method arrives wrapped in
            // TargetInvocationException.
            return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        static PatchDescriptionPatch SubPatch(string min, string max, params string[] mainProductCodes)
        {
            // Builds a sub-patch that applies to the given main product codes within the version
            // range from min to max.
            return new PatchDescriptionPatch
            {
                MainProductCode = mainProductCodes.Select(c => new PatchDescriptionPatchMainProductCode { MainProductCode = c }).ToArray(),
                MainProductVersion = new PatchDescriptionPatchMainProductVersion { MinVersion = min, MaxVersion = max },
            };
        }

        static PatchDescription Update(string version, params PatchDescriptionPatch[] subPatches)
        {
            return new PatchDescription
            {
                PatchVersion = new PatchDescriptionPatchVersion { MainPatchGuid = NewCode(), MainPatchVersion = version },
                Arp = new PatchDescriptionArp { Visible = true, DisplayName = "Update " + version },
                Patch = subPatches,
                Forbidden = new PatchDescriptionForbiddenExclusive[0],
            };
        }

        static ArpMainEntry Product(string code, string version, string installLocation = "/nowhere", params string[] msiProductCodes)
        {
            // Besides the display values, InstallProperties carries DSTARGETDIR set to the install
            // location, so both places name the same folder.
            var values = new Dictionary<string, string> { { "DisplayName", "Product" }, { "DisplayVersion", version }, { "InstallLocation", installLocation }, { "InstallProperties", "DSTARGETDIR=" + installLocation } };
            return new ArpMainEntry(code, values, msiProductCodes);
        }

        [Fact]
        public void VersionRangeHoldsItsMinimumButNotItsMaximum()
        {
            MsiVersion min = new MsiVersion("1.2"), max = new MsiVersion("1.3");
            Func<string, bool> inRange = v => (bool)Call("VersionIsInRange", new MsiVersion(v), min, max);
            Assert.False(inRange("1.1.99"));
            Assert.True(inRange("1.2.0.0"));
            Assert.True(inRange("1.2.99"));
            Assert.False(inRange("1.3"));
        }

        [Fact]
        public void FirstSubPatchForTheProductWhoseRangeFitsIsChosen()
        {
            // For version 1.2.3, the first sub-patch is for another product and the second has the
            // right code but ends at 1.2. The third is therefore chosen, although its list holds
            // the main code in lower case, so the code match ignores case. For 2.5 only the fourth
            // fits, and 3.0 is the fourth's own maximum, so no sub-patch fits.
            PatchDescription update = Update("1.0.0.1",
                SubPatch("1.0", "9.0", NewCode()),
                SubPatch("1.0", "1.2", main),
                SubPatch("1.2", "2.0", NewCode(), main.ToLowerInvariant()),
                SubPatch("1.0", "3.0", main));
            Assert.Same(update.Patch[2], Call("FindPatchToInstall", update, Product(main, "1.2.3")));
            Assert.Same(update.Patch[3], Call("FindPatchToInstall", update, Product(main, "2.5")));
            Assert.Null(Call("FindPatchToInstall", update, Product(main, "3.0")));
        }

        [Fact]
        public void ProductIsFoundByItsCodeOrItsInstallFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "product-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The ARP entry is written with the temporary folder as its install location, so
                // the product can be found either by code or by folder.
                Product(main, "1.2.3", folder, NewCode()).WriteArpEntryToRegistry(typeof(Program).Assembly.Location);
                PatchDescription update = Update("1.0.0.1", SubPatch("1.0", "2.0", main));
                // The code is passed in lower case and without braces, and the lookup must still
                // find the key written in upper case with braces.
                Assert.Equal(main, ((ArpMainEntry)Call("FindInstalledProduct", main.ToLowerInvariant().Trim('{', '}'), update)).ArpRegistryKeyName);
                Assert.Equal(main, ((ArpMainEntry)Call("FindInstalledProduct", folder, update)).ArpRegistryKeyName);
                Assert.Null(Call("FindInstalledProduct", NewCode(), update));
                // The temp folder is the parent of the install folder and must not match; only the
                // folder itself does, just as an unknown code finds nothing.
                Assert.Null(Call("FindInstalledProduct", Path.GetTempPath(), update));
            }
            finally
            {
                Directory.Delete(folder);
            }
        }

        [Fact]
        public void InstalledForbiddenUpdateIsReportedInAMessageBox()
        {
            string[] found = (string[])Isolated.Run(FindForbiddenInDomain, main);
            Assert.Equal("True", found[0]);
            Assert.Contains("Exclusive Update 2.0.0.0", found[1]);
            Assert.Equal("False", found[2]);
        }

        private static void FindForbiddenInDomain()
        {
            string code = (string)Isolated.Args[0];
            // The installed product also gets an ARP patch entry for version 2.0 whose display
            // name is "Exclusive Update".
            Product(code, "1.2.3", "/nowhere", NewCode()).WriteArpEntryToRegistry(typeof(Program).Assembly.Location);
            var pair = new MsiProductCodePatchGuidPair(NewCode(), NewCode());
            new ArpPatchEntry(code, "2.0", new Dictionary<string, string> { { "DisplayName", "Exclusive Update" } }, new[] { pair }).WriteArpEntryToRegistry(typeof(Program).Assembly.Location);
            PatchDescription update = Update("3.0.0.0");
            update.Forbidden = new[] {
                new PatchDescriptionForbiddenExclusive { MainProductCode = code, MainPatchVersion = "1.0.0.0", DisplayName = "Other Update" },
                new PatchDescriptionForbiddenExclusive { MainProductCode = code.ToLowerInvariant(), MainPatchVersion = "2.0.0.0", DisplayName = "Exclusive Update" } };
            // Mono's message box keeps its text in the field msgbox_text.
            var answer = UserAnswers.When("MessageBoxForm", form => { form.Close(); return (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); });
            // FindForbiddenPatches reports the installed forbidden update in a message box, which
            // the handler closes after reading its text.
            bool forbidden = Program.FindForbiddenPatches(update, "/nowhere");
            update.Forbidden = update.Forbidden.Take(1).ToArray();
            Isolated.Return(new[] { forbidden.ToString(), answer.Result, Program.FindForbiddenPatches(update, "/nowhere").ToString() });
        }

        [Fact]
        public void OneFailingMsiPatchRollsBackTheWholeSet()
        {
            using (StandInScratch scratch = new StandInScratch())
            {
                string product = scratch.InstallProduct(), applied = NewCode();
                string broken = Path.Combine(scratch.Folder, "broken.msp");
                // The second file is plain text rather than a patch package, so its install fails
                // after the first patch in the same set. InstallPatch then returns null, and the
                // 1647 below shows that the first patch was rolled back too.
                File.WriteAllText(broken, "no patch package");
                Assert.Equal("null", Isolated.Run(InstallPatchInDomain, main, product, scratch.Patch(applied).FullName, broken));
                bool rebootNeeded;
                // 1647: the first patch is not applied, the transaction was rolled back
                Assert.Equal(1647u, Msi.UninstallPatch(applied, product, out rebootNeeded));
            }
        }

        private static void InstallPatchInDomain()
        {
            object[] args = Isolated.Args;
            ArpMainEntry product = Product((string)args[0], "1.2.3", "/nowhere", (string)args[1]);
            // RegKeyExists is set by hand because this ARP entry is built in memory and never
            // written to the registry.
            product.RegKeyExists = true;
            var files = new PatchInfoMsiPatchFileList();
            foreach (string msp in new[] { (string)args[2], (string)args[3] })
            {
                // Each patch file is tied to the scratch product's MSI product code from args[1]
                // and gets a fresh patch GUID.
                var file = new PatchDescriptionPatchFilesMsiPatchFile { FileName = Path.GetFileName(msp), PatchGuid = NewCode(),
                    ProductCode = new[] { new PatchDescriptionPatchFilesMsiPatchFileProductCode { ProductCode = (string)args[1] } } };
                files.Add(file, new FileInfo(msp));
            }
            PatchDescriptionPatch subPatch = SubPatch("1.0", "2.0", product.ArpRegistryKeyName);
            subPatch.Files = new PatchDescriptionPatchFiles { MsiPatchFile = files.Keys.ToArray() };
            // InstallPatch returns null when the set fails; the scenario reports only whether it
            // got null or a list of pairs.
            Isolated.Return(Call("InstallPatch", subPatch, files, product) == null ? "null" : "pairs");
        }

        [Fact]
        public void PatchCodePairsComeBackFromTheArpEntryForTheUninstall()
        {
            ArpMainEntry product = Product(main, "1.2.3", "/nowhere", NewCode());
            string exe = typeof(Program).Assembly.Location;
            product.WriteArpEntryToRegistry(exe);
            var pairs = new List<MsiProductCodePatchGuidPair> { new MsiProductCodePatchGuidPair(NewCode(), NewCode()), new MsiProductCodePatchGuidPair(NewCode(), NewCode()) };
            PatchDescription update = Update("2.1", SubPatch("1.0", "2.0", main));
            // CreateArpPatchEntry records the two random product-code and patch-code pairs in the
            // new patch entry for the product.
            Assert.True((bool)Call("CreateArpPatchEntry", update, product, new FileInfo(exe), pairs));

            // The last two slots are out parameters. Reflection writes their values back into this
            // array, so args[4] holds the found patch entry after the call.
            object[] args = { main, "2.1.0", update, null, null };
            // Asking for version 2.1.0 finds the update stored as 2.1, while 2.2 below finds
            // nothing.
            Assert.True((bool)Call("FindInstalledProductAndPatch", args));
            ArpPatchEntry patch = (ArpPatchEntry)args[4];
            // TornetecCreated holds the pairs as text, and GetListFromString must return them in
            // the order they were stored.
            Assert.Equal(pairs.Select(p => p.ToString()), MsiProductCodePatchGuidPair.GetListFromString(patch.TornetecCreated).Select(p => p.ToString()));
            args = new object[] { main, "2.2", update, null, null };
            Assert.False((bool)Call("FindInstalledProductAndPatch", args));
        }

        [Fact]
        public void NoRebootDeclinesTheRebootAlsoWithTheGui()
        {
            using (StandInScratch scratch = new StandInScratch())
            {
                try
                {
                    // With --noreboot the method returns false and never reaches ExitWindows,
                    // which would have written exitwindows.log into the scratch folder.
                    Assert.False((bool)Isolated.Run(RebootInDomain));
                    Assert.False(File.Exists(Path.Combine(scratch.Folder, "exitwindows.log")));
                }
                finally
                {
                    // Removes the pending-reboot marker in case the method set it before declining
                    // the reboot.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\torneTec\_PendingReboot", false);
                }
            }
        }

        private static void RebootInDomain()
        {
            Options.ParseCommandLine(new[] { "--install", "X", "--noreboot" }, false);
            Isolated.Return(Call("AskForAndInitiateSystemRebootNow"));
        }

        [Fact]
        public void ExitCodeIsTwoAfterAnErrorOnly()
        {
            Assert.Equal(new[] { 0, 0, 2 }, (int[])Isolated.Run(ExitCodesInDomain));
        }

        private static void ExitCodesInDomain()
        {
            // With neither flag set the code is 0, and MainResultRebootNeeded alone still gives 0.
            // Setting MainResultError on top of it makes the code 2.
            int clean = (int)Call("ComputeMainResultCode");
            Program.MainResultRebootNeeded = true;
            int reboot = (int)Call("ComputeMainResultCode");
            Program.MainResultError = true;
            Isolated.Return(new[] { clean, reboot, (int)Call("ComputeMainResultCode") });
        }
    }
}
