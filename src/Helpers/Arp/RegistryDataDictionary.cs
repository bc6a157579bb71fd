using System.Collections.Generic;

namespace torneTec.SetupGen.Helpers.Arp
{
    /// <summary>
    /// A dictionary containing <see cref="RegistryData">RegistryData</see> objects.
    /// </summary>
    public class RegistryDataDictionary : Dictionary<string, RegistryData>
    {
    }
}
