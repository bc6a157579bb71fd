using System;
using System.IO;

namespace torneTec.SetupGen.Tests.MsiFileAccess
{
    /// <summary>
    /// The Example.msi that the build makes from examples/msi, copied to a scratch file.
    /// </summary>
    internal static class ExampleMsi
    {
        public static FileInfo Copy()
        {
            string copy = Path.Combine(Path.GetTempPath(), "ExampleMsi-" + Guid.NewGuid().ToString("N") + ".msi");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.msi"), copy);
            return new FileInfo(copy);
        }
    }
}
