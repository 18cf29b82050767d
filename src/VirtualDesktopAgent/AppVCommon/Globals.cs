namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Settings shared by the library's logging.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The module name written with each line of the log file.
        /// </summary>
        public const string ModuleName = "Obrotro.VirtApp";

        /// <summary>
        /// Gets or sets the path of the log file.
        /// </summary>
        public static string FileLogging { get; set; } = "C:\\GalretiaAppVLogs\\log.txt";

        /// <summary>
        /// Gets or sets whether the log file is written.
        /// </summary>
        public static bool FileLoggingEnabled { get; set; }

        /// <summary>
        /// Gets or sets whether the launcher's log file is written.
        /// </summary>
        public static bool LauncherLoggingEnabled { get; set; }
    }
}
