using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace torneTec.SetupGen.Tests.PatchInstaller
{
    /// <summary>
    /// The update jobs as a user runs them: the example product registered by ProductSetup, the
    /// example patch package (with a patch GUID of its own) started with --install, its installer
    /// copy with --uninstall. Each child has its own registry store, stand-in state and TMPDIR; the
    /// tests run one after another, since a running program from the ExecutableList stops any
    /// install.
    /// </summary>
    [Collection("Patch package runs")]
    public class PatchJobsTests
    {
        [Fact]
        public void UpdateIsInstalledAndUninstalledWithLogsAndPostMsiAction()
        {
            using (PatchScratch scratch = new PatchScratch())
            {
                scratch.SetupProduct("DSTARGETDIR=" + scratch.Product + " DSTOOLSDIR=/opt/tornetec");
                string output;
                // P3, with the install folder naming the product
                Assert.Equal(0, scratch.RunPackage(out output, "--install", scratch.Product, "--nogui"));
                Assert.Contains("(" + PatchScratch.MsiProductCode + "," + PatchScratch.MsiPatchCode + ")", scratch.ArpValue(PatchScratch.PatchKey, "torneTecCreated"));
                Assert.Contains("Patch:" + PatchScratch.MsiPatchCode, scratch.MsiState());
                Assert.True(File.Exists(scratch.InstallerCopy));
                // P8: the logs leave %TEMP% for the patch's own log folder
                Assert.Contains("PATCHINSTALLER_GLOBALRETURN: 0", output);
                Assert.Empty(Directory.GetFiles(Path.Combine(scratch.Folder, "tmp", "torneTecInstallerUpdate")));
                Assert.Contains("Example.msp", File.ReadAllText(Directory.GetFiles(scratch.LogFolder, "MSI_*.log").Single()));
                Assert.Contains("PATCHINSTALLER_GLOBALRETURN: 0", File.ReadAllText(Path.Combine(scratch.LogFolder, "torneTecInstaller.log")));
                // P9: CustomInstall.bat saw DS_Install and the product's install properties
                string seen = Path.Combine(scratch.Product, "CustomInstall.txt");
                Assert.Equal(new[] { "DS_DSTARGETDIR=" + scratch.Product, "DS_DSTOOLSDIR=/opt/tornetec", "DS_Install=1" }, File.ReadAllLines(seen));

                // P4, from the installer copy alone (no MONO_PATH)
                Assert.Equal(0, scratch.Run(scratch.InstallerCopy, out output, "--uninstall", PatchScratch.MainProductCode, "--version", PatchScratch.PatchVersion, "--nogui"));
                Assert.Null(scratch.ArpValue(PatchScratch.PatchKey, "torneTecCreated"));
                Assert.DoesNotContain("Patch:", scratch.MsiState());
                Assert.Equal("DS_Uninstall=1", File.ReadAllLines(seen).Last());
            }
        }

        [Fact]
        public void RunningProgramFromTheListStopsAnInstallWithoutGui()
        {
            using (PatchScratch scratch = new PatchScratch())
            {
                string observer = Path.Combine(scratch.Folder, "Observer");
                File.Copy("/bin/sleep", observer);
                using (Process running = Process.Start(observer, "60"))
                {
                    string output;
                    Assert.Equal(2, scratch.RunPackage(out output, "--install", PatchScratch.MainProductCode, "--nogui"));
                    running.Kill();
                    Assert.Contains("Close the following programs first: Observer", output);
                }
                Assert.False(Directory.Exists(Path.GetDirectoryName(scratch.InstallerCopy)));
            }
        }

        [Fact]
        public void RebootAskedForByMsiIsMarkedAndRequestedWithoutGui()
        {
            using (PatchScratch scratch = new PatchScratch())
            {
                scratch.SetupProduct("DSTARGETDIR=" + scratch.Product + " REBOOT=Force");
                string output;
                Assert.Equal(0, scratch.RunPackage(out output, "--install", PatchScratch.MainProductCode, "--nogui"));
                Assert.True(Directory.Exists(Path.Combine(scratch.Folder, "reg", "volatile-keys", "LocalMachine", "software", "tornetec", "_pendingreboot")));
                Assert.Contains("EWX_REBOOT", File.ReadAllText(Path.Combine(scratch.Folder, "msi", "exitwindows.log")));
            }
        }
    }

    /// <summary>
    /// P5 as a user runs it: the package started with no command, its dialogs (owned by the
    /// background window, which runs on a thread of its own) answered with Next (Alt+N) and the
    /// final note with Return, through xdotool on the test's X display.
    /// </summary>
    [Collection("Patch package runs")]
    public class GuiRunTests
    {
        [Fact]
        public void NextThroughEveryDialogUpdatesBothInstances()
        {
            using (PatchScratch scratch = new PatchScratch())
            using (ManualResetEventSlim ended = new ManualResetEventSlim())
            {
                string second = scratch.Product + "2", secondCode = PatchScratch.MainProductCode.Replace("E8}", "E9}");
                scratch.SetupProduct("DSTARGETDIR=" + scratch.Product);
                scratch.SetupProduct("DSTARGETDIR=" + second, secondCode, second);
                Task answers = Task.Run(() =>
                {
                    while (!ended.Wait(1000))
                    {
                        XdoTool(XdoTool("search", "--onlyvisible", "--name", "^Note$") ? "Return" : "alt+n");
                    }
                });
                string output;
                int rc = scratch.RunPackage(out output);
                ended.Set();
                answers.Wait();
                Assert.True(0 == rc, output);
                Assert.NotNull(scratch.ArpValue(PatchScratch.PatchKey, "torneTecCreated"));
                Assert.NotNull(scratch.ArpValue(secondCode + PatchScratch.PatchVersion, "torneTecCreated"));
            }
        }

        /// <summary>Runs xdotool with the arguments, or presses the key when only one is given.</summary>
        private static bool XdoTool(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", 1 == args.Length ? "key " + args[0] : string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return 0 == process.ExitCode;
            }
        }
    }

    [CollectionDefinition("Patch package runs", DisableParallelization = true)]
    public class PatchPackageRunsCollection
    {
    }

    /// <summary>
    /// Scratch folder of one update run: reg (MONO_REGISTRY_PATH), msi (MSI_STANDIN_DIR), tmp
    /// (TMPDIR), product (install folder) and the package Update.exe, made from the build's
    /// ExamplePatch folder with a new patch GUID. Removes what the runs left under that GUID.
    /// </summary>
    internal sealed class PatchScratch : IDisposable
    {
        public const string MainProductCode = "{6F1C2A3B-4D5E-4F60-8172-93A4B5C6D7E8}";
        public const string MsiProductCode = MainProductCode;
        public const string MsiPatchCode = "{2D4C6E8A-1B3F-4D5A-9C7E-0F1A2B3C4D5E}";
        public const string PatchVersion = "1.2.3.1";
        public const string PatchKey = MainProductCode + PatchVersion;
        private static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Root = Path.GetFullPath(Path.Combine(Out, "../../../.."));
        private static readonly string InstallerBin = Path.Combine(Root, "src/PatchInstaller/bin", new DirectoryInfo(Out).Parent.Name, "net48");

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
        public readonly string PatchGuid = Guid.NewGuid().ToString("B").ToUpperInvariant();
        private readonly Dictionary<string, string> m_Environment = new Dictionary<string, string>();

        public string Product { get { return Path.Combine(Folder, "product"); } }
        public string InstallerCopy { get { return "/torneTec/Setup/" + PatchGuid + "/PatchInstaller/MergedPatchInstaller.exe"; } }
        public string LogFolder { get { return "/usr/share/torneTec/" + PatchGuid.Trim('{', '}') + "/torneTecInstaller"; } }

        public PatchScratch()
        {
            foreach (string name in new[] { "reg", "msi", "tmp", "patch" })
            {
                Directory.CreateDirectory(Path.Combine(Folder, name));
            }
            m_Environment["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "reg");
            m_Environment["MSI_STANDIN_DIR"] = Path.Combine(Folder, "msi");
            m_Environment["TMPDIR"] = Path.Combine(Folder, "tmp");
            m_Environment["MONO_PATH"] = null;
            string patch = Path.Combine(Folder, "patch");
            Exec("cp", "-p", "-r", Path.Combine(Out, "ExamplePatch") + "/.", patch);
            string description = Path.Combine(patch, "PatchDescription.xml");
            File.WriteAllText(description, File.ReadAllText(description).Replace("{8E2F4A61-93C7-4B5D-A0E1-7C6B5D4E3F21}", PatchGuid));
            Exec("bash", Path.Combine(Root, "stubs/sfxArchive/make-patch-package.sh"), patch, InstallerBin, Path.Combine(Out, "sfxArchive.exe"), Path.Combine(Folder, "Update.exe"));
        }

        /// <summary>Registers the example product (Example.msi) installed with these properties, by
        /// default as MainProductCode in Product.</summary>
        public void SetupProduct(string properties, string mainProductCode = MainProductCode, string folder = null)
        {
            string output;
            Assert.Equal(0, Run(Path.Combine(Out, "ProductSetup.exe"), out output, Path.Combine(Out, "Example.msi"), mainProductCode, folder ?? Product, properties));
        }

        public int Run(string exe, out string output, params string[] args)
        {
            return ProgramRun.Run(exe, m_Environment, out output, args);
        }

        /// <summary>Starts the package; its assemblies are found through MONO_PATH.</summary>
        public int RunPackage(out string output, params string[] args)
        {
            m_Environment["MONO_PATH"] = InstallerBin;
            try
            {
                return Run(Path.Combine(Folder, "Update.exe"), out output, args);
            }
            finally
            {
                m_Environment["MONO_PATH"] = null;
            }
        }

        /// <summary>A value of an ARP key in the child's registry store, null when there is none.</summary>
        public string ArpValue(string key, string name)
        {
            string values = Path.Combine(Folder, "reg/LocalMachine/software/microsoft/windows/currentversion/uninstall", key.ToLowerInvariant(), "values.xml");
            return File.Exists(values) ? XDocument.Load(values).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault() : null;
        }

        public string MsiState()
        {
            return File.ReadAllText(Path.Combine(Folder, "msi", "state.txt"));
        }

        private static void Exec(string program, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public void Dispose()
        {
            foreach (string folder in new[] { Folder, Path.GetDirectoryName(Path.GetDirectoryName(InstallerCopy)), Path.GetDirectoryName(LogFolder) })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            // Left by an uninstall: the Windows batch that would remove the installer copy.
            File.Delete("/torneTec/Setup/MergedPatchInstaller.bat");
        }
    }
}
