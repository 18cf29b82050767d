namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// The kinds of policy blob that the VDA reads from the registry.
    /// </summary>
    public enum BlobType
    {
        ApplicationStartDetails,
        AppVServers,
        IsolationGroup,
        MsixStartDetails,
        AppAttachStartDetails
    }
}
