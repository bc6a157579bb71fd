/*
 * Integration tests of the ARP classes against
 * HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall: main and patch entries are written,
 * read back, listed and removed, keys the library did not create are refused, and InstanceGuids
 * builds codes that differ only in the last hex digit. The constructor makes sure the Uninstall
 * key exists; Dispose deletes every subkey whose name starts with the first 36 characters of main,
 * which covers main itself, its instance codes, its patch keys and names with a suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using torneTec.SetupGen.Helpers;
using torneTec.SetupGen.Helpers.Arp;
using torneTec.SetupGen.Helpers.Arp.Exceptions;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    /// <summary>
    /// H3: ARP entries in Mono's registry. Every test uses its own main product code and removes
    /// all keys that start with it.
    /// </summary>
    public class ArpTests : IDisposable
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        static readonly string Exe = typeof(ArpEntry).Assembly.Location;
        /// <summary>
        /// The first 35 characters of a 36-character GUID drop its last hex digit, and "0}" puts
        /// back a zero, giving a braced 38-character code ending in 0, the form the instance
        /// helpers start from.
        /// </summary>
        readonly string main = "{" + Guid.NewGuid().ToString().ToUpper().Substring(0, 35) + "0}";

        public ArpTests()
        {
            Registry.LocalMachine.CreateSubKey(Uninstall).Close();
        }

        public void Dispose()
        {
            // Matching ignores case because entries may be looked up, and their keys named, in
            // lower case.
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(Uninstall, true))
                foreach (string name in root.GetSubKeyNames().Where(n => n.StartsWith(main.Substring(0, 36), StringComparison.OrdinalIgnoreCase)))
                    root.DeleteSubKeyTree(name);
        }

        /// <summary>
        /// The "B" format puts braces around the GUID, so product codes look like main.
        /// </summary>
        static string NewCode() => Guid.NewGuid().ToString("B").ToUpper();

        static Dictionary<string, string> Values(params string[] nameData)
        {
            var values = new Dictionary<string, string>();
            // Arguments come as name, value pairs; an odd count makes nameData[i + 1] throw
            // IndexOutOfRangeException.
            for (int i = 0; i < nameData.Length; i += 2) values.Add(nameData[i], nameData[i + 1]);
            return values;
        }

        static ArpMainEntry WriteMain(string code, params string[] productCodes)
        {
            var entry = new ArpMainEntry(code, Values("DisplayName", "Product", "DisplayVersion", "5.2.1"), productCodes);
            // Exe is given as the uninstaller, so the written UninstallString points at the test
            // assembly.
            entry.WriteArpEntryToRegistry(Exe);
            return entry;
        }

        static void WriteForeignKey(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Uninstall + "\\" + name)) key.SetValue("DisplayName", "foreign");
        }

        [Fact]
        public void MainEntryIsWrittenReadListedAndRemoved()
        {
            string pc1 = NewCode(), pc2 = NewCode();
            var entry = new ArpMainEntry(main, Values("DisplayName", "Product", "DisplayVersion", "5.2.1", "NoModify", "yes",
                "HelpLink", @"%ProgramFiles%\help", "Custom", "x"), new[] { pc1, pc2 });
            Assert.Equal(main, entry.WriteArpEntryToRegistry(Exe));
            // An instance of the same product, its last digit 0 changed to 'a'.
            string instance = InstanceGuids.ReplaceLastDigit(main, 'a');
            WriteMain(instance, pc1);

            // A lower-case code still finds the key, so lookups ignore case.
            var read = new ArpMainEntry(main.ToLower());
            Assert.True(read.RegKeyExists);
            Assert.Equal(new[] { pc1, pc2 }, read.InstalledMsiProductCodes);
            Assert.Equal(new MsiVersion("5.2.1"), read.Version);
            Assert.Equal(RegistryValueKind.DWord, read.Values["NoModify"].kind);
            // The string "yes" under NoModify is stored as DWord 1; the later "maybe" under
            // NoRepair stays a string.
            Assert.Equal(1, read.Values["NoModify"].data);
            Assert.Equal(RegistryValueKind.ExpandString, read.Values["HelpLink"].kind);
            // A value holding %...% is written as ExpandString and read back unexpanded.
            Assert.Equal(@"%ProgramFiles%\help", read.Values["HelpLink"].data);
            Assert.Equal("x", read.Values["Custom"].data);
            // UninstallString is built from the full path of the exe in quotes, then --uninstall
            // and the key name in quotes.
            Assert.Equal("\"" + new FileInfo(Exe).FullName + "\" --uninstall \"" + main + "\"", read.Values["UninstallString"].data);

            // Both instances are listed, main first, because their names differ only in the last
            // digit.
            Assert.Equal(new[] { main, instance }, ArpMainEntry.GetAllInstalledInstances(main).Select(e => e.ArpRegistryKeyName));

            read.RemoveArpEntryFromRegistry();
            Assert.False(read.RegKeyExists);
            Assert.False(new ArpMainEntry(main).RegKeyExists);
            // Removing main leaves the 'a' instance in place, so one entry remains listed.
            Assert.Single(ArpMainEntry.GetAllInstalledInstances(main));
        }

        [Fact]
        public void PatchEntryIsWrittenListedAndRemoved()
        {
            ArpMainEntry mainEntry = WriteMain(main, NewCode());
            var pair = new MsiProductCodePatchGuidPair(NewCode(), NewCode());
            var patch = new ArpPatchEntry(main, "2.1", Values("DisplayName", "Update"), new[] { pair });
            Assert.Equal(main + "2.1.0.0", patch.WriteArpEntryToRegistry(Exe));

            ArpPatchEntry found = Assert.Single(ArpPatchEntry.GetAllPatches(new ArpMainEntry(main)));
            Assert.Equal(new MsiVersion("2.1"), found.Version);
            // The pairs are compared through ToString.
            Assert.Equal(pair.ToString(), Assert.Single(found.PatchedMsiProductCodes).ToString());
            Assert.Equal("\"" + new FileInfo(Exe).FullName + "\" --uninstall \"" + main + "\" --version \"2.1.0.0\"", (string)found.Values["UninstallString"].data);

            found.RemoveArpEntryFromRegistry();
            // With no patch left, GetAllPatches gives null, not an empty list.
            Assert.Null(ArpPatchEntry.GetAllPatches(mainEntry));
        }

        [Fact]
        public void ForeignKeysAreNeitherOverwrittenNorRemovedNorListed()
        {
            WriteForeignKey(main);
            // A key without the library's marker is foreign: writing, opening as a main entry and
            // removing all throw ArpAccessException, while a plain ArpEntry can still read it and
            // listing skips it.
            Assert.Throws<ArpAccessException>(() => WriteMain(main));
            Assert.Equal("foreign", new ArpEntry(main).Values["DisplayName"].data);
            Assert.Throws<ArpAccessException>(() => new ArpMainEntry(main));
            Assert.Empty(ArpMainEntry.GetAllInstalledInstances(main));
            Assert.Throws<ArpAccessException>(() => new ArpEntry(main).RemoveArpEntryFromRegistry());
            Assert.True(new ArpEntry(main).RegKeyExists);

            // Removing a main entry takes its own patch entries, foreign ones and other entries
            // whose names start with its name stay.
            string other = InstanceGuids.ReplaceLastDigit(main, '1');
            ArpMainEntry otherEntry = WriteMain(other, NewCode());
            WriteMain(other + "Tools", NewCode());
            new ArpPatchEntry(other, "3.0", Values("DisplayName", "Update"), new MsiProductCodePatchGuidPair[0]).WriteArpEntryToRegistry(Exe);
            WriteForeignKey(other + "9.0.0.0");
            Assert.Equal("3.0.0.0", Assert.Single(ArpPatchEntry.GetAllPatches(otherEntry)).Version.ToString());
            otherEntry.RemoveArpEntryFromRegistry();
            Assert.False(otherEntry.RegKeyExists);
            Assert.False(new ArpEntry(other + "3.0.0.0").RegKeyExists);
            Assert.True(new ArpEntry(other + "9.0.0.0").RegKeyExists);
            Assert.True(new ArpMainEntry(other + "Tools").RegKeyExists);
        }

        [Fact]
        public void WritingReplacesOwnEntryAndChecksItsInput()
        {
            WriteMain(main, NewCode());
            var entry = new ArpMainEntry(main, Values("DisplayName", "Second", "NoRepair", "maybe", "MainProductVersion", "7.0"), new string[0]);
            entry.WriteArpEntryToRegistry(Exe);
            var read = new ArpMainEntry(main);
            // Writing again replaces the whole entry, so DisplayVersion from the first write is
            // gone; with it gone, Version comes from MainProductVersion.
            Assert.False(read.Values.ContainsKey("DisplayVersion"));
            Assert.Equal(RegistryValueKind.String, read.Values["NoRepair"].kind);
            Assert.Equal(new MsiVersion("7.0"), read.Version);
            read.ChangeStringValue("DisplayName", "Changed");
            Assert.Equal("Changed", new ArpEntry(main).Values["DisplayName"].data);

            // Unlike the entry above, this one has no DisplayName, and the constructor rejects it.
            Assert.Throws<ArpAccessException>(() => new ArpMainEntry(main, Values("DisplayVersion", "1.0"), new string[0]));
            // An uninstaller path that does not exist gives ArgumentException.
            Assert.Throws<ArgumentException>(() => entry.WriteArpEntryToRegistry(Exe + ".missing"));
            // Listing instances needs a code whose last digit is 0.
            Assert.Throws<ArgumentException>(() => ArpMainEntry.GetAllInstalledInstances(InstanceGuids.ReplaceLastDigit(main, '1')));
            // Removing a key that does not exist passes without an exception.
            new ArpEntry(InstanceGuids.ReplaceLastDigit(main, '2')).RemoveArpEntryFromRegistry();
            // Opening a patch entry that was never written throws ArpAccessException.
            Assert.Throws<ArpAccessException>(() => new ArpPatchEntry(main, "1.0"));

            // Overwriting the torneTecCreated marker with another value is enough to make the
            // library treat its own entry as foreign.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Uninstall + "\\" + main, true)) key.SetValue("torneTecCreated", "");
            Assert.Throws<ArpAccessException>(() => new ArpMainEntry(main));
        }

        [Fact]
        public void InstanceGuidsVaryTheLastDigit()
        {
            string[] codes = InstanceGuids.CreateInstanceProductCodes(main.ToLower());
            // The base code comes first, followed by MaxNumberOfInstances variants, and the result
            // is upper case even for lower-case input.
            Assert.Equal(InstanceGuids.MaxNumberOfInstances + 1, codes.Length);
            Assert.Equal(main, codes[0]);
            Assert.Equal(main.Substring(0, 36) + "F}", codes[15]);
            Assert.True(InstanceGuids.CheckLastDigitForZero(main));
            Assert.False(InstanceGuids.CheckLastDigitForZero(codes[1]));
            // The code at index i ends in hex digit i, so index 11 matches 'b'; ReplaceLastDigit
            // also accepts a code without braces.
            Assert.Equal(codes[11], InstanceGuids.ReplaceLastDigit(main.Trim('{', '}'), 'b'));
            // A character that is not a hex digit, such as 'g', gives ArgumentException.
            Assert.Throws<ArgumentException>(() => InstanceGuids.ReplaceLastDigit(main, 'g'));
            Assert.Throws<ArgumentException>(() => InstanceGuids.CreateInstanceProductCodes("no guid"));
        }
    }
}
