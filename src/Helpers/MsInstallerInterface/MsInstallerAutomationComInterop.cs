using WindowsInstaller;

namespace torneTec.SetupGen.Helpers.MsInstallerInterface
{
    /// <summary>
    /// The creatable Windows Installer automation object, used through its Installer interface.
    /// </summary>
    internal class MsInstallerAutomationComInterop : Installer
    {
    }
}
