/*
 * Tests several small helpers: GUID parsing, text compaction and escaping, the property-string
 * parser, filling in empty product versions in an installation-set XML file, and redirecting the
 * log file. Each instance gets its own temporary folder, created by the field initializer and
 * deleted with its contents in Dispose. Because xunit builds a fresh instance for every test and
 * disposes it afterwards, no test sees another test's files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using torneTec.SetupGen.Helpers;
using torneTec.SetupGen.Helpers.InstallationSetInstanceHelpers;
using torneTec.SetupGen.Helpers.Logging;
using torneTec.SetupGen.Helpers.MsiGuid;
using torneTec.SetupGen.Helpers.Parser;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    /// <summary>H4: MsiGuid, Text, Parser, InstallationSetInstanceHelper and the log redirection.</summary>
    public class SmallHelpersTests : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void IsGuidAcceptsBracedAndPlainForms()
        {
            Guid guid = Guid.NewGuid(), parsed;
            Assert.True(MsiGuid.IsGuid(guid.ToString("B").ToUpper(), out parsed));
            Assert.Equal(guid, parsed);
            Assert.True(MsiGuid.IsGuid(guid.ToString(), out parsed));
            Assert.Equal(guid, parsed);
            // Only a complete pair of braces, or no braces at all, is accepted. A failed parse
            // leaves Guid.Empty in the out value.
            Assert.False(MsiGuid.IsGuid("{" + guid, out parsed));
            Assert.False(MsiGuid.IsGuid(guid + "}", out parsed));
            Assert.False(MsiGuid.IsGuid("(" + guid + ")", out parsed));
            Assert.Equal(Guid.Empty, parsed);
            Assert.False(MsiGuid.IsGuid(null, out parsed));
        }

        [Fact]
        public void CompactAndExpandRoundTrip()
        {
            // 3000 repetitions of a line with umlauts, the euro sign, markup characters and CRLF
            // make a large non-ASCII input for the round trip. Expand throws FormatException on
            // text it cannot decode.
            string text = string.Concat(Enumerable.Repeat("Zeile äöü € <&>\r\n", 3000));
            Assert.Equal(text, Text.Expand(Text.Compact(text)));
            Assert.Throws<FormatException>(() => Text.Expand("no base64!"));
        }

        [Fact]
        public void SaveStringsEscapeTheirDelimiters()
        {
            string raw = "a<b>,c&d\r\n&amp;";
            var save = new StringBuilder();
            Text.AppendSaveString(ref save, raw);
            Text.AppendSaveString(ref save, null);
            // Each save string is wrapped in angle brackets. Inside them, less-than, greater-than,
            // comma, ampersand, CR and LF are escaped, and an existing "&amp;" is escaped again so
            // that unescaping gives back the raw text exactly. A null input yields an empty pair
            // "<>".
            Assert.Equal("<a&lt;b&gt;&#45;c&amp;d&#0d;&#0a;&amp;amp;><>", save.ToString());
            Assert.Equal(raw, Text.UnescapeSaveString(Text.EscapeSaveString(raw)));
            string message = "";
            Text.AppendWithNewline(ref message, "one");
            // An empty piece adds nothing, and no newline is put before the first piece.
            Text.AppendWithNewline(ref message, "");
            Text.AppendWithNewline(ref message, "two");
            Assert.Equal("one" + Environment.NewLine + "two", message);
        }

        [Fact]
        public void ParserReadsQuotedAndPlainProperties()
        {
            // Quoted values may hold spaces or be empty. A name that does not occur gives an empty
            // string, and SC_0001 must not match SC_0002 or SC_0003.
            string properties = "DSTOOLSDIR=\"C:\\Program Files\\x\" LICENSEFILE=\"\" SQLSERVER=host1 SC_0003=\"y\" SC_0002=last";
            Assert.Equal("C:\\Program Files\\x", Parser.GetPropertyFromString("DSTOOLSDIR", properties));
            Assert.Equal("host1", Parser.GetPropertyFromString("SQLSERVER", properties));
            Assert.Equal("", Parser.GetPropertyFromString("LICENSEFILE", properties));
            Assert.Equal("last", Parser.GetPropertyFromString("SC_0002", properties));
            Assert.Equal("", Parser.GetPropertyFromString("SC_0001", properties));
        }

        [Fact]
        public void MissingProductVersionIsBuiltFromItsPartsAndLatestPatch()
        {
            string file = Path.Combine(dir, "InstallationSetInfo.xml");
            // The first product has an empty Version but has its parts. The Version of its
            // latest-dated patch, ".3", replaces the maintenance part, giving 5.2.3 regardless of
            // the order of the patches in the file. The second product has no patches and yields
            // 5.2.4 from its parts, with the build part left out. The third product keeps its
            // existing "1.0".
            File.WriteAllText(file, "<Set><Product Version='' MajorVersion='5' MinorVersion='2' MaintenanceVersion='0' BuildVersion='7'>" +
                "<Patch Date='2015-03-01' Version='.1'/><Patch Date='2016-01-01' Version='.3'/><Patch Date='2015-06-01' Version='.2'/></Product>" +
                "<Product Version='' MajorVersion='5' MinorVersion='2' MaintenanceVersion='4' BuildVersion='7'/><Product Version='1.0'/></Set>");
            Assert.True(new InstallationSetInstanceHelper().WriteVersionStringForISIxml(file));
            Assert.Equal(new[] { "5.2.3", "5.2.4", "1.0" }, XDocument.Load(file).Root.Elements().Select(p => (string)p.Attribute("Version")));

            // A product with neither a Version nor its parts cannot be filled in, and the method
            // reports false.
            File.WriteAllText(file, "<Set><Product/></Set>");
            Assert.False(new InstallationSetInstanceHelper().WriteVersionStringForISIxml(file));
        }

        [Fact]
        public void SetNewLoggingFileRedirectsTheLog()
        {
            string previous = Log.LogFileName, file = dir + @"\update\installer.log", marker = Guid.NewGuid().ToString();
            try
            {
                Log.SetNewLoggingFile(file);
                Log.Logger.Info(marker);
                Assert.Equal(file, Log.LogFileName);
            }
            finally
            {
                // The previous log file is restored in finally so that later tests keep logging
                // there. The new file must hold both the redirect notice and the marker, and the
                // old file must not hold the marker.
                Log.SetNewLoggingFile(previous);
            }
            string written = File.ReadAllText(Path.Combine(dir, "update", "installer.log"));
            Assert.Contains("Logging was redirected from file \"" + previous + "\"", written);
            Assert.Contains(marker, written);
            Assert.DoesNotContain(marker, File.ReadAllText(previous));
        }
    }
}
