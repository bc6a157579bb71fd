// Stand-in for the setup that installed a torneTec product, which is not part of this project:
// it installs an .msi into Windows Installer (MsInstallerComInterop.MsiInstallProduct, so the
// msi.dll stand-in) with a property string, creates the install folder and writes the product's
// main ARP entry through ArpMainEntry: key MAINPRODUCTCODE, DisplayName and DisplayVersion from
// the package, InstallLocation, InstallProperties (the property string) and torneTecCreated
// naming the installed MSI product code.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using torneTec.SetupGen.Helpers.Arp;
using torneTec.SetupGen.Helpers.MsInstallerInterface;
using torneTec.SetupGen.Helpers.MsiFileAccess;

namespace torneTec.SetupGen.ProductSetup
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || args.Length > 4)
            {
                Console.Error.WriteLine("Usage: ProductSetup.exe <package.msi> <MAINPRODUCTCODE> <install folder> [<property string>]");
                return 2;
            }
            string properties = 4 == args.Length ? args[3] : string.Empty;
            IDictionary<string, string> package;
            using (MsiFile msiFile = new MsiFile(args[0]))
            {
                package = new Dictionary<string, string>(msiFile.MsiPropertyStore.Properties);
            }
            uint rc = MsInstallerComInterop.MsiInstallProduct(Path.GetFullPath(args[0]), properties);
            Console.WriteLine("MsiInstallProduct: {0}", rc);
            if (0 != rc && 3010 != rc)
            {
                return 2;
            }
            DirectoryInfo folder = Directory.CreateDirectory(args[2]);
            // The Add/Remove Programs root that every Windows has; a fresh Mono registry lacks it.
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall").Close();
            Dictionary<string, string> values = new Dictionary<string, string>();
            values.Add("DisplayName", package["ProductName"]);
            values.Add("DisplayVersion", package["ProductVersion"]);
            values.Add("InstallLocation", folder.FullName);
            values.Add("InstallProperties", properties);
            ArpMainEntry entry = new ArpMainEntry(args[1], values, new[] { package["ProductCode"] });
            Console.WriteLine("ARP entry: {0}", entry.WriteArpEntryToRegistry(typeof(Program).Assembly.Location));
            return 0;
        }
    }
}
