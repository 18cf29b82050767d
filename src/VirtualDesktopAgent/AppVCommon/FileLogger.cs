/*
 * Appends timestamped, module-tagged lines to a text log file whenever Globals.FileLoggingEnabled
 * is set. By default TraceMessage reads the target path from Globals.FileLogging on every call.
 * After ChangeLoggingDirectory receives "USERTEMP", the path is fixed to a per-session folder
 * under the user's local app data and the launcher logging setting takes over. Every method
 * swallows its own exceptions, so logging failures never reach callers.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    #region Logging

    /// <summary>
    /// The File Logger class
    /// </summary>
    public static class FileLogger
    {
        private static string logDirectoryName = "C:\\GalretiaAppVLogs";
        private static string logFileName = logDirectoryName + "\\log.txt";
        /// <summary>
        /// Session id of this process, read once; it keeps concurrent sessions in separate log
        /// folders.
        /// </summary>
        readonly private static string sessionIdName = Process.GetCurrentProcess().SessionId.ToString(CultureInfo.CurrentCulture);
        private static bool directoryCreationAttempted = false;
        private static bool isLoggingForLauncher = false;



        internal static void CreateLogDir()
        {
            try
            {
                // Set before the attempt so that a failed creation is not retried on a later
                // directory change.
                directoryCreationAttempted = true;
                // Create the log folder if it doesn't already exist
                if (!Directory.Exists(logDirectoryName))
                {
                    Directory.CreateDirectory(logDirectoryName);
                }


            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Changes the logging directory to the user specified folder
        /// </summary>
        /// <param name="newDirectory"></param>
        public static void ChangeLoggingDirectory(string newDirectory)
        {
            try
            {
                // Any other value is ignored and the current path stays.
                if (newDirectory == "USERTEMP")
                {
                    logDirectoryName = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%") + "\\Obrotro\\GalretiaAppVLogs\\" + sessionIdName;
                    logFileName = logDirectoryName + "\\log.txt";

                    if (!directoryCreationAttempted)
                    {
                        CreateLogDir();
                    }
                    // Launcher mode stops TraceMessage from replacing the path with
                    // Globals.FileLogging.
                    isLoggingForLauncher = true;
                    Globals.FileLoggingEnabled = Globals.LauncherLoggingEnabled;
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Traces the message.and adds it to the txt 
        /// </summary>
        /// <param name="text">The text.</param>
        public static void TraceMessage(string text, string module)
        {

            try
            {
                if (!isLoggingForLauncher)
                {
                    logFileName = Globals.FileLogging;
                }

                if (Globals.FileLoggingEnabled)
                {
                    // AppendAllText creates the file if missing but not its folder, so a missing
                    // directory makes the write fail silently.
                    File.AppendAllText(logFileName, string.Format(CultureInfo.InvariantCulture, "{0} {1}:  {2}{3}", DateTime.Now, module, text, Environment.NewLine));
                }

            }
            catch (Exception)
            {
            }

           
        }

     


     }

    #endregion
   
}
