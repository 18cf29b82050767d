/*
 * Looks up files inside a zip archive through SharpZipLib, either copying one entry's bytes into
 * memory or reporting whether the entry exists. Both methods match the entry name without regard
 * to case and skip directory entries. They handle errors the same way: a missing archive and other
 * I/O failures are logged and rethrown as ZipFileException with the original exception inside, and
 * a logon failure gets its own message. Entry and exit are logged on every path through a finally
 * block.
 */
namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    using System;
    using System.Globalization;
    using System.IO;
    using ICSharpCode.SharpZipLib.Zip;

    /// <summary>
    /// Class to extract zip files.
    /// </summary>
    internal static class ZipExtractor
    {
        /// <summary>
        /// Extracts a file from zip using the filename.
        /// </summary>
        /// <param name="zipFile">File path of zip file to extract from.</param>
        /// <param name="fileToExtract">File to extract from zip.</param>
        /// <returns>Extracted stream.</returns>
        public static Stream Extract(string zipFile, string fileToExtract)
        {
            // LogExit in the finally block pairs with this call, including the early return from
            // inside the loop.
            Logger.LogEntry();

            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Extracting {0}", zipFile));
                using (var zipStream = new ZipFile(zipFile))
                {
                    foreach (ZipEntry entry in zipStream)
                    {
                        // ZipEntry.Name is the entry's full path inside the archive, so
                        // fileToExtract has to include any folders, for example "Root/x.json"
                        // rather than "x.json".
                        if (entry.IsFile && entry.Name.Equals(fileToExtract, StringComparison.OrdinalIgnoreCase))
                        {
                            using (var entryStream = zipStream.GetInputStream(entry))
                            {
                                // The bytes are copied into memory so the returned stream stays
                                // readable after the entry stream and the ZipFile are disposed at
                                // the end of their using blocks; the caller owns the returned
                                // stream.
                                var memoryStream = new MemoryStream();
                                entryStream.CopyTo(memoryStream);
                                // Rewinding is needed because CopyTo leaves the position at the
                                // end, and without it a reader would see no data.
                                memoryStream.Position = 0;
                                return memoryStream;
                            }
                        }
                    }
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The requested file: {0} was not fond in the zip file.", zipFile), true);
                // A missing entry gives an empty stream, not null or an exception, so callers have
                // to check Length to tell "not found" apart from "found".
                return new MemoryStream();
            }
            catch (FileNotFoundException exception)
            {
                Logger.LogError(string.Format(CultureInfo.InvariantCulture, "File Not Found Exception. Zip file : {0} , fileToExtract : {1}", zipFile, fileToExtract), exception);
                throw new ZipFileException(" Zip Exception - Error occurred while extracting .appv", exception);
            }
            catch (IOException exception)
            {
                // The check compares the exact message text ordinally, so any other wording of the
                // same error takes the general branch below.
                if (exception.Message.Equals("Logon failure: unknown user name or bad password.", StringComparison.Ordinal))
                {
                    Logger.LogError("Zip extraction failed due to unknown username or bad password.", exception);
                    throw new ZipFileException("Zip extraction failed due to unknown username or bad password.", exception);
                }
                else
                {
                    Logger.LogError("IO Exception  occurred .", exception);
                    throw new ZipFileException("Zip Exception - Error occurred while extracting .appv", exception);
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Check if a file exists within a zip file.
        /// Does the search file case insensitive
        /// </summary>
        /// <param name="zipFile">File path of zip file to extract from.</param>
        /// <param name="file">File to search for in zip.</param>
        /// <returns>Bool value indicating whether file was found in the given zip.</returns>
        public static bool FileExists(string zipFile, string file)
        {
            // Uses the same matching rule as Extract, so a true result here means Extract will
            // find the entry.
            Logger.LogEntry();

            try
            {
                using (var zipStream = new ZipFile(zipFile))
                {
                    foreach (ZipEntry entry in zipStream)
                    {
                        if (entry.IsFile && entry.Name.Equals(file, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }

                    // This is reached for an archive with no entries or with only directory
                    // entries.
                    return false;
                }
            }
            catch (FileNotFoundException exception)
            {
                Logger.LogError(string.Format(CultureInfo.InvariantCulture, "Zip Exception - Error occurred while extracting.appv. ZipFile : {0} , file : {1}", zipFile, file), exception);
                throw new ZipFileException("Zip Exception - Error occurred while extracting .appv", exception);
            }
            catch (IOException exception)
            {
                if (exception.Message.Equals("Logon failure: unknown user name or bad password.", StringComparison.Ordinal))
                {
                    Logger.LogError("Zip extraction failed due to unknown username or bad password.", exception);
                    throw new ZipFileException("Zip extraction failed due to unknown username or bad password.", exception);
                }
                else
                {
                    Logger.LogError("Zip Exception - Error occurred while extracting .appv", exception);
                    throw new ZipFileException("Zip Exception - Error occurred while extracting .appv", exception);
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }
    }
}
