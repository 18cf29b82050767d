namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The kinds of XML document that XmlParser reads.
    /// </summary>
    public enum AppVXmlType
    {
        AppVManifest,
        DeploymentConfig,
        UserConfig,
        AppxManifest,
        FlexAppManifest
    }
}
