namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// The kinds of dynamic configuration file of an App-V package.
    /// </summary>
    public enum DynamicConfigurationFileType
    {
        UserConfiguration,
        DeploymentConfiguration
    }
}
