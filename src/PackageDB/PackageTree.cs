using System;
using System.Collections.Generic;
using System.Text;

namespace torneTec.SetupGen.PackageDB
{
    /// <summary>
    /// The packages of a setup, as stored in the ReducedPackageDB and CumulativePackageDB binaries:
    /// UTF-8 text, one package a line, its Guid and its name separated by a tab.
    /// </summary>
    public class PackageTree
    {
        private readonly Dictionary<Guid, Package> m_Packages = new Dictionary<Guid, Package>();

        public string Name { get; set; }

        /// <summary>
        /// Returns null when no package has this Guid.
        /// </summary>
        public Package GetPackageByGuid(Guid guid)
        {
            Package package = null;
            m_Packages.TryGetValue(guid, out package);
            return package;
        }

        /// <summary>
        /// Reads a tree from its stored form; a line that is not "Guid, tab, name" throws
        /// FormatException.
        /// </summary>
        public static PackageTree DeSerializePackageTree(byte[] data)
        {
            if (null == data)
            {
                throw new ArgumentNullException("data", "data must not be null.");
            }
            PackageTree tree = new PackageTree();
            foreach (string line in Encoding.UTF8.GetString(data).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Split(new char[] { '\t' }, 2);
                if (2 != fields.Length)
                {
                    throw new FormatException(string.Format("Package tree line \"{0}\" is not \"Guid<tab>name\".", line));
                }
                tree.m_Packages.Add(new Guid(fields[0]), new Package(fields[1]));
            }
            return tree;
        }
    }
}
