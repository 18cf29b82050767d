/*
 * Reads an application package manifest and answers per-application questions about it: names,
 * versions, target paths, working directories, command-line arguments, icons and whether a target
 * file exists inside the package. One constructor takes a package root that may be a folder or an
 * archive file; the other takes an already-open manifest stream and leaves the root unset. Either
 * constructor builds one XmlParser and copies the package-level values out of it at once. The
 * per-application tables are filled on first request and cached in fields; later calls reuse them
 * unless the cached result was empty.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    public class AppxPackageManifest : PackageManifest
    {
        #region instance variables and properties
        /// <summary>
        /// The same entry name is used whether the root is a folder (joined as a relative path) or
        /// an archive (passed to ZipExtractor as the entry to extract).
        /// </summary>
        private readonly string appxManifestFileName = "appxManifest.xml";
        /// <summary>
        /// Stays null when the stream constructor is used; TargetExistsInPackage then reports every
        /// target as present, and GetIcon fails inside its catch and returns null.
        /// </summary>
        private readonly string m_packageRoot;
        private readonly XmlParser m_xmlParser;
        /// <summary>
        /// Starts as an empty sequence rather than null so GetApplications2 can test it with Any()
        /// on the first call without a null check.
        /// </summary>
        private IEnumerable<ManifestApplication> m_richApplications = Enumerable.Empty<ManifestApplication>();
        private Dictionary<string, string> m_appIdAndNames;
        private readonly Dictionary<string, string> m_packageProperties;
        private readonly string m_packageVersion;
        private readonly string m_packagePublisher;
        private readonly string m_packageName;
        /// <summary>
        /// Becomes true only after the parser returns a non-empty mapping, so an empty or null
        /// result is fetched again on the next GetApplications call.
        /// </summary>
        private bool m_bAppMappings;
        /// <summary>
        /// Loaded from the parser on the first GetIcon call and kept for all later calls, including
        /// when it holds no entries.
        /// </summary>
        private Dictionary<string, string> m_iconLocations;
        private bool m_bCmdArgs;
        /// <summary>
        /// Assigned an empty table only by the path constructor; after the stream constructor it
        /// stays null until GetCmdLineArgs first loads it.
        /// </summary>
        private Dictionary<string, string> m_cmdArgsTable;
        #endregion

        #region public functions
        /// <summary>
        /// Constructor for a AppxPackageManifest object
        /// </summary>
        /// <param name="packageRoot"> The package file directory path</param>
        public AppxPackageManifest(string packageRoot)
        {
            Logger.LogEntry(".ctor");
            try
            {
                m_cmdArgsTable = new Dictionary<string, string>();
                // This check is outside the inner try, so the ArgumentException reaches the caller
                // unwrapped rather than as a ManifestException.
                if (string.IsNullOrEmpty(packageRoot))
                {
                    Logger.LogError("Input argument is null or empty", null, ".ctor", null);
                    throw new ArgumentException("Value cannot be null or an empty string", "packageRoot");
                }
                try
                {
                    m_packageRoot = packageRoot;
                    Stream xmlFileStream;
                    // File.GetAttributes throws for a path that does not exist; that exception is
                    // not an ArgumentException or XmlException, so the last catch logs and
                    // rethrows it unchanged.
                    if (File.GetAttributes(packageRoot).HasFlag(FileAttributes.Directory))
                        xmlFileStream = File.OpenRead(Path.Combine(m_packageRoot, appxManifestFileName));
                    else
                        xmlFileStream = ZipExtractor.Extract(m_packageRoot, appxManifestFileName);

                    // The stream is disposed as soon as the parser is built, so everything the
                    // parser needs from the manifest has to be read during its construction.
                    using (xmlFileStream)
                    {
                        m_xmlParser = new XmlParser(xmlFileStream, AppVXmlType.AppxManifest);
                    }

                    // Package-level values are copied out once here, so the matching properties
                    // are plain reads that never go back to the parser.
                    m_packageVersion = m_xmlParser.PackageVersion;
                    m_packagePublisher = m_xmlParser.PackagePublisher;
                    m_packageName = m_xmlParser.PackageName;
                    m_packageProperties = m_xmlParser.PackageProperties();
                    m_appIdAndNames = new Dictionary<string, string>();
                    return;
                }
                catch (ArgumentException e)
                {
                    // ArgumentNullException derives from ArgumentException, so argument errors
                    // raised while opening or parsing are all wrapped as ManifestException here.
                    Logger.LogError("Argument Exception occurred in constructor.", e, ".ctor", null);
                    throw new ManifestException("Wrong Arguments passed ", e);
                }
                catch (XmlException e)
                {
                    Logger.LogError("Xml Exception occurred in constructor.", e, ".ctor", null);
                    throw new ManifestException("Error occurred when reading the config file from .appv", e);
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception occurred in constructor.", e, ".ctor", null);
                    throw;
                }
            }
            finally
            {
                Logger.LogExit(".ctor");
            }
        }

        /// <summary>
        /// Constructor for a AppxPackageManifest object
        /// </summary>
        /// <param name="xmlFileStream"> Manifest File</param>
        public AppxPackageManifest(Stream xmlFileStream)
        {
            Logger.LogEntry(".ctor");
            try
            {
                // This string is only the parameter name reported in the exception thrown just
                // below.
                string argParameter = "packageAppVFile";
                // Like the path constructor, this null check sits outside the inner try, so the
                // ArgumentNullException is not wrapped.
                if (xmlFileStream == null)
                {
                    Logger.LogError("Input Argument is null", null, ".ctor", null);
                    throw new ArgumentNullException(argParameter);
                }
                try
                {

                    // The caller keeps ownership of the stream: it is neither disposed nor rewound
                    // here, and parsing starts from its current position.
                    m_xmlParser = new XmlParser(xmlFileStream, AppVXmlType.AppxManifest);
                    m_packageVersion = m_xmlParser.PackageVersion;
                    m_packagePublisher = m_xmlParser.PackagePublisher;
                    m_packageName = m_xmlParser.PackageName;
                    m_packageProperties = m_xmlParser.PackageProperties();
                    m_appIdAndNames = new Dictionary<string, string>();
                    return;
                }
                catch (ArgumentNullException e)
                {
                    Logger.LogError("Argument Exception occurred in constructor.", e, ".ctor", null);
                    throw new ManifestException("Wrong Arguments passed.", e);
                }
                catch (XmlException e)
                {
                    Logger.LogError("Xml Exception occurred in constructor.", e, ".ctor", null);
                    throw new ManifestException("Error occurred while  reading the config file from .appv", e);
                }
                catch (NullReferenceException e)
                {
                    Logger.LogError("Null Reference Exception occurred in constructor.", e, ".ctor", null);
                    throw new ManifestException("Internal Exception occurred while fetching .appv", e);
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception occurred in constructor.", e, ".ctor", null);
                    throw;
                }
            }
            finally
            {
                Logger.LogExit(".ctor");
            }
        }

        #region helper functions
        //
        // Summary:
        //     Reads a stream completely
        // Parameters:
        //   input:
        //     The stream
        public static byte[] ReadFully(Stream input)
        {

            // Copies in 16 KB chunks until Read returns 0; an empty or already-consumed stream
            // gives an empty array, and the input position is left at its end.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        private static bool IsUnc(string path)
        {
            try
            {
                // A relative path cannot be parsed as an absolute Uri and throws
                // UriFormatException, which is treated as not UNC; only a share path such as a
                // double-backslash server path reports IsUnc as true.
                Uri uri = new Uri(path);
                return uri.IsUnc;
            }
            catch (UriFormatException)
            {
                return false;
            }
        }
        #endregion

        public bool TargetExistsInPackage(string targetPath)
        {
            // With no package root, as after the stream constructor, there is nothing to look in,
            // so the target is taken to exist.
            if (string.IsNullOrEmpty(m_packageRoot))
            {
                return true;
            }

            // A network share path points outside the package, so it is accepted without any
            // lookup.
            if (IsUnc(targetPath))
            {
                return true;
            }

            // The target is first turned into a Windows-style path and then encoded, giving the
            // form in which entries are stored in the package.
            targetPath = XmlParser.ConvertToWindowsPath(targetPath, true);
            targetPath = XmlParser.GetEncodedPath(targetPath);

            if (File.GetAttributes(m_packageRoot).HasFlag(FileAttributes.Directory))
            {
                // A folder on disk holds the decoded names, so the encoding is undone before the
                // path is joined to the root; the archive lookup below uses the encoded path as it
                // is.
                return File.Exists(Path.Combine(m_packageRoot, Uri.UnescapeDataString(targetPath)));
            }

            return ZipExtractor.FileExists(m_packageRoot, targetPath);
        }

        /// <summary>
        /// Function to return icon data from the AppV Manifest file
        /// </summary>
        /// <param name="appId">Identifier of the App to fetch icon for.</param>
        /// <returns>The icon data</returns>
        public byte[] GetIcon(string appId)
        {
            Logger.LogEntry("GetIcon");
            byte[] icon = null;

            try
            {
                // The icon table is read once and cached; if the parser returned null, the Any()
                // call below throws ArgumentNullException, which the catch turns into a null
                // result.
                if (m_iconLocations == null)
                {
                    m_iconLocations = m_xmlParser.GetIcons();
                }

                if (m_iconLocations.Any())
                {
                    // The empty-string start value is overwritten by TryGetValue; a missing key,
                    // or a key whose location is empty, leaves icon null and the method returns
                    // null.
                    string iconAppxLocation = string.Empty;
                    if (m_iconLocations.TryGetValue(appId, out iconAppxLocation))
                    {
                        if (!string.IsNullOrEmpty(iconAppxLocation))
                        {
                            iconAppxLocation = XmlParser.ConvertToWindowsPath(iconAppxLocation, true);
                            iconAppxLocation = XmlParser.GetEncodedPath(iconAppxLocation);
                            Logger.LogMessage(string.Format(CultureInfo.CurrentCulture, "Retrieving icon (.png) data from msix file '{0}'", iconAppxLocation), "GetIcon");
                            Image iimage = null;
                            Stream manifestFile;
                            // As in the path constructor, a folder root is read directly and any
                            // other root is treated as an archive to extract the entry from.
                            if (File.GetAttributes(m_packageRoot).HasFlag(FileAttributes.Directory))
                                manifestFile = File.OpenRead(Path.Combine(m_packageRoot, iconAppxLocation));
                            else
                                manifestFile = ZipExtractor.Extract(m_packageRoot, iconAppxLocation);

                            using (manifestFile)
                            {
                                // The loaded image is saved back out as PNG, so the bytes returned
                                // are PNG data whatever format the stored file had.
                                using (iimage = Image.FromStream(manifestFile))
                                {
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        using (MemoryStream imstream = new MemoryStream())
                                        {
                                            iimage.Save(imstream, ImageFormat.Png);
                                            // BinaryWriter writes little-endian, and the fields
                                            // below total 22 bytes (two bytes, two Int16s, four
                                            // bytes, two Int16s, two Int32s), which is the offset
                                            // written further down where the PNG bytes begin.
                                            BinaryWriter w = new BinaryWriter(ms);
                                            w.Write(Convert.ToByte(0));
                                            w.Write(Convert.ToByte(0));
                                            w.Write(Convert.ToInt16(1));
                                            w.Write(Convert.ToInt16(1));
                                            // Only the low byte of each size fits here, so 48
                                            // stays 48 and 256 becomes 0.
                                            w.Write(Convert.ToByte((iimage.Width % 256)));
                                            w.Write(Convert.ToByte((iimage.Height % 256)));
                                            w.Write(Convert.ToByte(0));
                                            w.Write(Convert.ToByte(0));
                                            w.Write(Convert.ToInt16(0));
                                            w.Write(Convert.ToInt16(32));
                                            // The length written is the size of the PNG data
                                            // appended after the header, so a 1,000-byte PNG gives
                                            // a 1,022-byte result.
                                            w.Write(Convert.ToInt32(imstream.Length));
                                            w.Write(Convert.ToInt32(22));
                                            w.Write(imstream.ToArray());
                                            w.Flush();
                                            // Resetting the position does not change the result,
                                            // since ToArray copies the whole buffer whatever the
                                            // position is.
                                            ms.Position = 0;
                                            return ms.ToArray();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "No icon (.png) was found for the appId {0}", appId), "GetIcon");
                    }
                }
                return icon;
            }
            catch (Exception e)
            {
                // Every failure while loading or converting the icon is logged and turned into a
                // null result, so callers see a missing icon rather than an exception.
                Logger.LogError("Exception occurred in GetIcon", e, "GetIcon", null);
                return null;
            }
            finally { Logger.LogExit("GetIcon"); }
        }

        /// <summary>
        /// Passes straight through to the parser; the entry and exit logging is written in a
        /// finally block so it runs even when the parser throws.
        /// </summary>
        public string getAppName(string appId)
        {
            Logger.LogEntry("getAppName");
            try
            {
                return m_xmlParser.GetAppName(appId);
            }
            finally { Logger.LogExit("getAppName"); }
        }

        public string GetAppVersion(string appId)
        {
            Logger.LogEntry("GetAppVersion");
            try
            {
                return m_xmlParser.GetAppVersion(appId);
            }
            finally { Logger.LogExit("GetAppVersion"); }
        }

        /// <summary>
        /// Delegates to the parser without caching, so each call repeats the lookup for the given
        /// application.
        /// </summary>
        public bool GetTargetInPackage(string appId)
        {
            Logger.LogEntry("GetTargetInPackage");
            try
            {
                return m_xmlParser.GetTargetInPackage(appId);
            }
            finally
            {
                Logger.LogExit("GetTargetInPackage");
            }
        }

        /// <summary>
        /// Function to return executable path from the AppV Manifest file
        /// </summary>
        /// <param name="applicationId">Identifier of the App to fetch the executable path for.</param>
        /// <returns>The path for executable</returns>
        public string GetExecutablePath(string applicationId)
        {
            Logger.LogEntry("GetExecutablePath");
            try
            {
                // The executable path is the parser's target path for the application, returned as
                // the parser gives it, with none of the conversion that TargetExistsInPackage
                // applies.
                return m_xmlParser.GetTargetPath(applicationId);
            }
            finally { Logger.LogExit("GetExecutablePath"); }
        }

        /// <summary>
        /// Function to fetch the command line args.
        /// Returns null if there is no entry for the application.
        /// </summary>
        /// <param name="appId">Identifier of the app to fetch cmd line. </param>
        /// <returns>the cmd line</returns>
        public string GetCmdLineArgs(string appId)
        {
            Logger.LogEntry("GetCmdLineArgs");

            try
            {
                string cmdArgs = null;
                // A null id throws, but an empty id skips the lookup and returns null without
                // loading the table.
                if (appId == null)
                {
                    Logger.LogError("Argument Null Exception occurred in GetCmdLineArgs.", null, "GetCmdLineArgs", null);
                    throw new ArgumentNullException("appId", "appId cannot be null");
                }

                if (appId.Length != 0)
                {
                    // The whole argument table is loaded from the parser once, on the first call
                    // with a non-empty id, and reused for every later id.
                    if (!m_bCmdArgs)
                    {
                        Logger.LogMessage("Fetching Cmd Line Args", "GetCmdLineArgs");
                        m_cmdArgsTable = m_xmlParser.GetCmdLineArgs();
                        m_bCmdArgs = true;
                    }

                    string cmdArgsVal;
                    // The null check covers the case where the parser returned no table; a missing
                    // id also falls through and returns null.
                    if ((m_cmdArgsTable != null) && (m_cmdArgsTable.TryGetValue(appId, out cmdArgsVal)))
                    {
                        cmdArgs = cmdArgsVal;
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Cmd Line is:{0}", cmdArgs), "GetCmdLineArgs");
                    }
                }
                return cmdArgs;
            }
            finally { Logger.LogExit("GetCmdLineArgs"); }
        }

        /// <summary>
        /// Function to get the working directory.
        /// Returns null if there is no entry for the application.
        /// </summary>
        /// <param name="appId">Identifier of the app to fetch working directory. </param>
        /// <returns>the woring dir</returns>
        public string GetWorkingDirectory(string appId)
        {
            Logger.LogEntry("GetWorkingDirectory");
            try
            {
                if (appId == null)
                {
                    Logger.LogError("Argument Null Exception occurred in GetWorkingDirectory.", null, "GetWorkingDirectory", null);
                    throw new ArgumentNullException("appId", "appId cannot be null");
                }
                // Only a null id is rejected; an empty id is passed on to the parser, and a null
                // or empty result is returned to the caller as it is.
                var workingDir = m_xmlParser.GetWorkingDirectory(appId);
                if (string.IsNullOrEmpty(workingDir))
                {
                    Logger.LogMessage("No working directory is configured", "GetWorkingDirectory");
                }
                else
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Working directory is '{0}'", workingDir), "GetWorkingDirectory");

                }
                return workingDir;
            }
            finally { Logger.LogExit("GetWorkingDirectory"); }
        }

        /// <summary>
        /// Function to get to the list of Applications along with their app Ids
        /// This function returns a collection of key value pairs,
        /// in which the key is the app Id and value is the application name.
        /// </summary>
        /// <returns>KeyValue pairs of app Ids as keys and App Names as values    </returns>
        public Dictionary<string, string> GetApplications()
        {
            Logger.LogEntry("GetApplications");
            try
            {
                // The parser is called again on each request until it returns at least one
                // application, because the flag is set only on a non-empty result.
                if (!m_bAppMappings)
                {
                    XElement appXml;
                    // The XML element given back through the out parameter is not used here; only
                    // the id-to-name mapping is kept.
                    m_appIdAndNames = m_xmlParser.GetApplications(out appXml);
                    if (m_appIdAndNames != null && m_appIdAndNames.Count != 0)
                    {
                        m_bAppMappings = true;
                    }
                }

                // Returns null rather than an empty dictionary while no applications have been
                // found.
                return m_bAppMappings ? m_appIdAndNames : null;
            }
            catch (NullReferenceException e)
            {
                Logger.LogError("Null Reference Exception occurred in GetApplications", e, "GetApplications", null);
                throw;
            }
            catch (XmlException e)
            {
                Logger.LogError("Xml Exception occurred in GetApplications", e, "GetApplications", null);
                throw;
            }
            finally { Logger.LogExit("GetApplications"); }
        }

        /// <summary>
        /// Function to get to the list of Applications along with their app Ids
        /// This function returns a collection of ManifestApplication objects.
        /// </summary>
        /// <returns>Collection of Manifest Application     </returns>
        public IEnumerable<ManifestApplication> GetApplications2()
        {
            Logger.LogEntry("GetApplications2");
            try
            {
                // The parser is queried again whenever the cached sequence is empty, so an empty
                // result is never treated as final.
                if (!m_richApplications.Any())
                {
                    m_richApplications = m_xmlParser.GetApplications2();
                }

                return m_richApplications;
            }
            catch (NullReferenceException e)
            {
                Logger.LogError("Null Reference Exception occurred in GetApplications2", e, "GetApplications2", null);
                throw;
            }
            catch (XmlException e)
            {
                Logger.LogError("Xml Exception occurred in GetApplications2", e, "GetApplications2", null);
                throw;
            }
            finally { Logger.LogExit("GetApplications2"); }
        }

        /// <summary>
        /// Function to get package version
        /// </summary>
        public string PackageVersion
        {
            // Set once by whichever constructor ran and never changed afterward.
            get { return m_packageVersion; }

        }
        /// <summary>
        /// Function to get package publisher
        /// </summary>
        public string PackagePublisher
        {
            get { return m_packagePublisher; }
        }
        /// <summary>
        /// Function to get package name
        /// </summary>
        public string PackageName
        {
            get { return m_packageName; }
        }

        /// <summary>
        /// Function to get all package properties.
        /// </summary>
        public Dictionary<string, string> PackageProperties
        {
            // Returns the dictionary built when the object was constructed, not a copy, so changes
            // made by a caller are seen by later readers.
            get { return m_packageProperties; }
        }

        /// <summary>
        /// An overridden ToString method.
        /// Returns our Xml manifest file in the formatted xml string to implicitly provide pretty printing of our 
        /// Xml manifest file.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The text comes from the parser's own ToString, so its format depends on XmlParser
            // rather than on this class.
            return m_xmlParser.ToString();
        }
        #endregion
    }
}
