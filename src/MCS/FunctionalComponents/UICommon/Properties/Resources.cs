namespace Obrotro.PZ.PowerShellManager.Properties
{
    /// <summary>
    /// The messages ServerPoshManager reports.
    /// </summary>
    internal static class Resources
    {
        /// <summary>{0} the server, {1} the expected port, {2} the server's port.</summary>
        internal const string AppVServerPortNumberMismatchError = "The App-V publishing server '{0}' does not use port {1}: it uses port {2}.";

        /// <summary>{0} the server.</summary>
        internal const string AppVInvalidPublishingServerError = "The machine '{0}' is not a valid App-V publishing server.";

        internal const string AppVServerConnectionFileNotFoundError = "The App-V server could not be reached.";

        internal const string AppVServerConnectionComError = "The App-V server could not be contacted: PowerShell remoting may not be enabled on it.";

        /// <summary>{0} the server.</summary>
        internal const string AppVServerConnectionUnautorizedAccessError = "Access to the App-V server '{0}' was denied.";
    }
}
