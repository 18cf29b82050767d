namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// The App-V features that can be toggled under <see cref="AppVFeatureSupport.FeatureKey"/>.
    /// </summary>
    public enum AppVFeature
    {
        DynamicUserConfigurationFileSupport,
        DynamicDeploymentConfigurationFileSupport
    }
}
