/*
 * Command-line tool that opens one Windows Installer package through MsiFile and prints to
 * standard output the properties MsiPropertyStore reads, the properties custom actions set, each
 * feature with its size and matching package, and the package database bytes. The MsiFile is
 * opened once and disposed by the using block only after all four parts are printed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using torneTec.SetupGen.Helpers.MsiFileAccess;
using torneTec.SetupGen.PackageDB;

namespace torneTec.SetupGen.Examples
{
    /// <summary>
    /// Opens the .msi file named on the command line and prints what MsiFile reads from it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Only exactly one argument is accepted; none or several give the usage text on stderr
            // and exit code 2, apart from the 0 of a normal run.
            if (1 != args.Length)
            {
                Console.Error.WriteLine("Usage: MsiInfo.exe <file.msi>");
                return 2;
            }
            using (MsiFile msiFile = new MsiFile(args[0]))
            {
                Console.WriteLine("Properties:");
                foreach (KeyValuePair<string, string> property in msiFile.MsiPropertyStore.Properties)
                {
                    Console.WriteLine("  {0} = {1}", property.Key, property.Value);
                }
                Console.WriteLine("Properties set by custom actions:");
                foreach (KeyValuePair<string, string> property in msiFile.MsiPropertyStore.SpecialProperties)
                {
                    Console.WriteLine("  {0} = {1}", property.Key, property.Value);
                }
                Console.WriteLine("Features (size in 512-byte units, package):");
                foreach (MsiFeature feature in msiFile.MsiFeatures.Features)
                {
                    Guid featureGuid;
                    // The package tree is searched only when FeatureIdToGuid turns the feature ID
                    // into a Guid; when it can't, or no package has that Guid, package stays null
                    // and the line shows "-".
                    Package package = MsiFeature.FeatureIdToGuid(feature.FeatureID, out featureGuid) ? msiFile.MsiFeatures.PackageTree.GetPackageByGuid(featureGuid) : null;
                    // Size is printed as read, in 512-byte units per the heading above, so a Size
                    // of 4 stands for 2048 bytes.
                    Console.WriteLine("  {0} \"{1}\": {2}, {3}", feature.FeatureID, feature.Title, feature.Size, null == package ? "-" : package.Name);
                }
                Console.WriteLine("Package DB:");
                // Write, not WriteLine, is used, so nothing is appended after the decoded database
                // text.
                Console.Write(Encoding.UTF8.GetString(msiFile.GetPackageDbData()));
            }
            return 0;
        }
    }
}
