namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The manifest of a package (.appv or .msix).
    /// </summary>
    public abstract class PackageManifest
    {
    }
}
