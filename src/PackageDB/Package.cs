using System;

namespace torneTec.SetupGen.PackageDB
{
    /// <summary>
    /// One package of a package tree, found there by the Guid in the IDs of the features it installs.
    /// </summary>
    public class Package
    {
        public Package(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
