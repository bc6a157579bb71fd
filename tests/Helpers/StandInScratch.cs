using System;
using System.Diagnostics;
using System.IO;
using torneTec.SetupGen.Helpers.MsInstallerInterface;
using Xunit;

namespace torneTec.SetupGen.Tests.Helpers
{
    /// <summary>
    /// Tests that point the native stand-ins at a scratch state folder (MSI_STANDIN_DIR, one
    /// process-wide variable), read the shared log or scan the process list run in this
    /// collection, apart from every other test.
    /// </summary>
    [CollectionDefinition("Stand-in state", DisableParallelization = true)]
    public class StandInStateCollection
    {
    }

    /// <summary>
    /// A scratch state folder for the stand-ins, with the test product (Inputs/Msi) installed into
    /// the msi.dll stand-in and patch packages built with msibuild.
    /// </summary>
    internal sealed class StandInScratch : IDisposable
    {
        public const string ProductCode = "{6F2A4C1E-3B5D-4E7F-9A1B-2C3D4E5F6A7B}";

        private readonly string m_Previous = Environment.GetEnvironmentVariable("MSI_STANDIN_DIR");

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        public StandInScratch()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MSI_STANDIN_DIR", Folder);
        }

        /// <summary>Builds the test product package and installs it; returns its product code.</summary>
        public string InstallProduct()
        {
            string package = Path.Combine(Folder, "product.msi");
            MsiBuild(package, "-i", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Inputs", "Msi", "Property.idt"));
            Assert.Equal(0u, MsInstallerComInterop.MsiInstallProduct(package, ""));
            return ProductCode;
        }

        /// <summary>Builds a patch package for the test product whose summary names patchCode.</summary>
        public FileInfo Patch(string patchCode)
        {
            string patch = Path.Combine(Folder, patchCode + ".msp");
            MsiBuild(patch, "-s", "Patch", "torneTec", ProductCode, patchCode);
            return new FileInfo(patch);
        }

        private static void MsiBuild(string package, params string[] options)
        {
            string arguments = "\"" + package + "\" \"" + string.Join("\" \"", options) + "\"";
            using (Process build = Process.Start(new ProcessStartInfo("msibuild", arguments) { UseShellExecute = false }))
            {
                build.WaitForExit();
                Assert.Equal(0, build.ExitCode);
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MSI_STANDIN_DIR", m_Previous);
            Directory.Delete(Folder, true);
        }
    }
}
