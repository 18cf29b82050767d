/*
 * Reads an App-V package, given as a .appv archive or as a folder of its files, and answers
 * questions about its applications from the package's manifest. GetPkgManifest rejects a null or
 * empty location and then calls the private constructor. The constructor decides once whether the
 * location is a folder, then parses the manifest through XmlParser. The per-application getters
 * and the version properties pass straight through to that parser. GetIcon looks up the icon's
 * location in the parser and reads it through OpenPackageFile, the same helper the constructor
 * uses, so both work the same way for either form of the package.
 */
using System;
using System.Globalization;
using System.IO;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The manifest of an App-V package: a .appv file, or a folder holding its files.
    /// </summary>
    public class AppVPackageManifest : PackageManifest
    {
        /// <summary>
        /// Read from the package root in both forms: a file beside the folder's other files, or an
        /// entry at the top of the archive.
        /// </summary>
        private const string ManifestFileName = "AppxManifest.xml";
        private readonly string m_packageRoot;
        private readonly bool m_isFolder;
        private readonly XmlParser m_xmlParser;

        private AppVPackageManifest(string packageRoot)
        {
            m_packageRoot = packageRoot;
            // Any location that is not a directory is treated as an archive. A location that does
            // not exist makes GetAttributes throw here.
            m_isFolder = File.GetAttributes(packageRoot).HasFlag(FileAttributes.Directory);
            // The manifest stream is closed as soon as the parser has been built.
            using (var xmlFileStream = OpenPackageFile(ManifestFileName))
            {
                m_xmlParser = new XmlParser(xmlFileStream, AppVXmlType.AppVManifest);
            }
        }

        /// <summary>
        /// Reads the manifest of the package at the given location.
        /// </summary>
        /// <param name="packageLocation">The .appv file, or a folder holding the package's files.</param>
        public static AppVPackageManifest GetPkgManifest(string packageLocation)
        {
            Logger.LogEntry();
            try
            {
                // Any other bad location fails later, in the constructor.
                if (string.IsNullOrEmpty(packageLocation))
                {
                    throw new ArgumentException("Value cannot be null or an empty string", "packageLocation");
                }

                return new AppVPackageManifest(packageLocation);
            }
            finally
            {
                // Runs in the finally block, so the exit is logged even when the argument check
                // throws.
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Gets the bytes of the application's icon file in the package.
        /// </summary>
        /// <returns>The icon data, or null when the package holds none for the application.</returns>
        public byte[] GetIcon(string appId)
        {
            Logger.LogEntry();
            try
            {
                string iconLocation;
                var icons = m_xmlParser.GetIcons();
                // A null icon table and an appId with no entry both end with null rather than an
                // exception.
                if (icons == null || !icons.TryGetValue(appId, out iconLocation))
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "No icon was found for the appId {0}", appId));
                    return null;
                }

                // The manifest's icon location is turned into a package entry name by
                // ConvertToWindowsPath and then GetEncodedPath. The existence check and the read
                // both use this converted name.
                var iconEntry = XmlParser.GetEncodedPath(XmlParser.ConvertToWindowsPath(iconLocation, true));
                // The icon's presence is checked before opening, so a missing icon gives null
                // instead of an exception from File.OpenRead or Extract.
                if (m_isFolder ? !File.Exists(Path.Combine(m_packageRoot, iconEntry)) : !ZipExtractor.FileExists(m_packageRoot, iconEntry))
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The icon '{0}' is not in the package", iconEntry));
                    return null;
                }

                using (var iconStream = OpenPackageFile(iconEntry))
                {
                    // Copies the whole icon into memory, so the stream can be disposed as this
                    // block ends.
                    return AppxPackageManifest.ReadFully(iconStream);
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        public string GetExecutablePath(string appId)
        {
            return m_xmlParser.GetTargetPath(appId);
        }

        public string GetWorkingDirectory(string appId)
        {
            return m_xmlParser.GetWorkingDirectory(appId);
        }

        public string GetAppVersion(string appId)
        {
            return m_xmlParser.GetAppVersion(appId);
        }

        public bool GetTargetInPackage(string appId)
        {
            return m_xmlParser.GetTargetInPackage(appId);
        }

        public string PackageVersion
        {
            get { return m_xmlParser.PackageVersion; }
        }

        public string PackageVersionGuid
        {
            get { return m_xmlParser.PackageVersionGuid; }
        }

        /// <summary>
        /// A single relative name serves both forms. In a folder it is joined to the root; in an
        /// archive it is the entry that ZipExtractor opens.
        /// </summary>
        private Stream OpenPackageFile(string fileName)
        {
            return m_isFolder
                ? File.OpenRead(Path.Combine(m_packageRoot, fileName))
                : ZipExtractor.Extract(m_packageRoot, fileName);
        }
    }
}
