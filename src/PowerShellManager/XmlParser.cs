/*
 * Reads one App-V, Appx or FlexApp manifest, or an App-V deployment or user configuration
 * document, and answers queries about its package identity, applications, shortcuts, icons,
 * command-line arguments and file type associations. The constructor loads the whole document
 * once, picks the XML namespaces for the given AppVXmlType, and caches the root, identity and
 * configuration elements in fields. Each public query then checks m_xmlType and walks the cached
 * elements with LINQ to XML. Most queries catch NullReferenceException and XmlException, log them,
 * and return null, an empty result or a default, so a missing element usually shows up as "no
 * data" rather than as an exception. The static helpers map App-V virtual paths to Windows paths
 * and pick one icon when several shortcuts name the same application.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Obrotro.VirtApp.Vda.Common;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The parser is immutable after construction except for the element fields that the query
    /// methods reassign as scratch state, so queries on one instance should not run concurrently.
    /// </summary>
    public class XmlParser
    {
        /// <summary>
        /// The stream passed in is kept here, but the constructor's StreamReader disposes it when
        /// loading finishes, so it cannot be read again.
        /// </summary>
        private readonly Stream m_stream;

        /// <summary>
        /// Selects the branch every query takes; a query asked of the wrong document type returns
        /// null, an empty collection or a default instead of failing.
        /// </summary>
        private readonly AppVXmlType m_xmlType;


        /// <summary>
        /// Holds the parsed document after any unwrapping of a string-wrapped payload, and ToString
        /// serializes it.
        /// </summary>
        private readonly XDocument m_xDoc;

        /// <summary>
        /// Default namespace for the chosen type: the appx 2010 namespace for App-V manifests, the
        /// deployment or user configuration namespace for those files, and the windows10 foundation
        /// namespace for Appx; it is left unset for FlexApp files, which use no namespace.
        /// </summary>
        private readonly XNamespace m_xmlns;

        /// <summary>
        /// App-V namespace of whichever schema year (2010, 2013 or 2014) matched the identity
        /// attributes in the constructor; for user configurations it equals m_xmlns, and it stays
        /// unset for deployment configurations and Appx files.
        /// </summary>
        private readonly XNamespace m_xmlns_appv;

        /// <summary>
        /// Appx foundation and UAP namespaces, set only for AppxManifest; Application and
        /// Properties elements use the first, VisualElements the second.
        /// </summary>
        private readonly XNamespace m_xmlns_appx;

        private readonly XNamespace m_xmlns_appx_uap;

        /// <summary>
        /// Root Package element for App-V, Appx and FlexApp files; it stays null for both
        /// configuration types, so queries that dereference it rely on their type checks.
        /// </summary>
        private readonly XElement m_xElPackage;

        private readonly XElement m_xElIdentity;

        /// <summary>
        /// Scratch field reassigned by nearly every query, and not always to an Applications
        /// element: GetShortcuts points it at Extensions and GetDisabledApps at the configuration's
        /// Applications. GetApplications hands its current value out to the caller.
        /// </summary>
        private XElement m_xElApplications;

        /// <summary>
        /// These identity attributes are captured once in the constructor and read through the
        /// Package* properties; each stays null for document types whose branch does not set it.
        /// </summary>
        private readonly XAttribute m_packageVersionId;

        private readonly XAttribute m_PackageVersion;

        private readonly XAttribute m_packageId;

        private readonly XAttribute m_packageName;

        private readonly XAttribute m_packagePublisher;


        //For deploymentconfiguration
        private readonly XElement m_xElDeploymentConfiguration;

        //For userconfiguration
        private readonly XElement m_xElUserConfiguration;

        /// <summary>
        /// Scratch elements written by GetFta, GetCmdLineArgs and GetWorkingDirectory while they
        /// descend into a deployment configuration's Subsystems section; no other method reads
        /// them.
        /// </summary>
        private XElement m_xElSubsystems;

        private XElement m_xElFileTypeAssociations;

        private XElement m_xElShortcuts;

        /**Constructor**/
        public XmlParser(Stream stream, AppVXmlType xmlType)
        {
            Logger.LogEntry();
            try
            {
                // The null check comes first so a null stream is reported as ArgumentNullException
                // and never reaches the StreamReader.
                if (stream == null)
                {
                    Logger.LogError("null stream was passed to the constructor.");
                    throw new ArgumentNullException("stream", "Stream must be non-null");
                }
                m_stream = stream;
                m_xmlType = xmlType;

                // Disposing the StreamReader also closes the caller's stream, so the whole
                // document must be loaded inside this block.
                using (var sr = new StreamReader(m_stream))
                {
                    m_xDoc = XDocument.Load(sr);
                    // Some sources deliver the manifest as a serialized string element whose text
                    // is the real XML; in that case the root's text is parsed again and replaces
                    // the loaded document.
                    if (m_xDoc.Root.Name.LocalName.Equals("string", StringComparison.OrdinalIgnoreCase))
                    {
                        m_xDoc = XDocument.Parse(m_xDoc.Root.Value);
                    }
                    Logger.LogMessage("Parsing userConfig file");
                    switch (xmlType)
                    {
                        case AppVXmlType.AppVManifest:
                            {
                                m_xmlns = "http://schemas.microsoft.com/appx/2010/manifest";
                                m_xmlns_appv = "http://schemas.microsoft.com/appv/2010/manifest";
                                // A missing Package or Identity element makes the next dereference
                                // throw NullReferenceException, which the catch below logs and
                                // rethrows.
                                m_xElPackage = m_xDoc.Element(m_xmlns + "Package");
                                m_xElIdentity = m_xElPackage.Element(m_xmlns + "Identity");
                                // VersionId and PackageId are qualified with the App-V namespace,
                                // while Version is unqualified, so only the App-V namespace
                                // changes between fallback attempts.
                                m_packageVersionId = m_xElIdentity.Attribute(m_xmlns_appv + "VersionId");
                                m_PackageVersion = m_xElIdentity.Attribute("Version");
                                m_packageId = m_xElIdentity.Attribute(m_xmlns_appv + "PackageId");
                                // The schema year is found by trial: if any of the three identity
                                // attributes is missing under the 2010 namespace, the 2013
                                // namespace is tried and then the 2014 one, and the first
                                // namespace that yields all three stays in m_xmlns_appv for every
                                // later query.
                                if ((m_packageVersionId == null) || (m_PackageVersion == null) || (m_packageId == null))
                                {
                                    m_xmlns_appv = "http://schemas.microsoft.com/appv/2013/manifest";
                                    m_packageVersionId = m_xElIdentity.Attribute(m_xmlns_appv + "VersionId");
                                    m_PackageVersion = m_xElIdentity.Attribute("Version");
                                    m_packageId = m_xElIdentity.Attribute(m_xmlns_appv + "PackageId");
                                    if ((m_packageVersionId == null) || (m_PackageVersion == null) || (m_packageId == null))
                                    {
                                        m_xmlns_appv = "http://schemas.microsoft.com/appv/2014/manifest";
                                        m_packageVersionId = m_xElIdentity.Attribute(m_xmlns_appv + "VersionId");
                                        m_PackageVersion = m_xElIdentity.Attribute("Version");
                                        m_packageId = m_xElIdentity.Attribute(m_xmlns_appv + "PackageId");
                                        // When none of the three namespaces supplies all three
                                        // attributes, the manifest is rejected with
                                        // ArgumentException, and the caller gets no instance.
                                        if ((m_packageVersionId == null) || (m_PackageVersion == null) ||
                                            (m_packageId == null))
                                        {
                                            Logger.LogMessage("versionId, version or packageId is null");
                                            throw new ArgumentException("Invalid AppX Manifest");
                                        }
                                        Logger.LogMessage("Fall back logic succeeded");
                                    }
                                }
                            }
                            break;
                        case AppVXmlType.DeploymentConfig:
                            {
                                m_xmlns = "http://schemas.microsoft.com/appv/2010/deploymentconfiguration";
                                // A root other than DeploymentConfiguration leaves this element
                                // null, so the next line throws NullReferenceException instead of
                                // the ArgumentException below.
                                m_xElDeploymentConfiguration = m_xDoc.Element(m_xmlns + "DeploymentConfiguration");
                                m_xElUserConfiguration = m_xElDeploymentConfiguration.Element(m_xmlns + "UserConfiguration");
                                // Only the presence of UserConfiguration is validated; the
                                // Subsystems sections that later queries need are not checked
                                // until those queries run.
                                if (m_xElUserConfiguration == null)
                                {
                                    Logger.LogError("userConfiguration is null");
                                    throw new ArgumentException("Invalid Deployment Config XML");
                                }

                            }
                            break;
                        case AppVXmlType.UserConfig:
                            {
                                m_xmlns = "http://schemas.microsoft.com/appv/2010/userconfiguration";
                                m_xmlns_appv = "http://schemas.microsoft.com/appv/2010/userconfiguration";
                                // For a user configuration the UserConfiguration element is the
                                // document root rather than a child, so later queries reach
                                // Applications directly from it.
                                m_xElUserConfiguration = m_xDoc.Element(m_xmlns + "UserConfiguration");
                                if (m_xElUserConfiguration == null)
                                {
                                    Logger.LogError("userConfiguration is null");
                                    throw new ArgumentException("Invalid User Config XML");
                                }
                            }
                            break;
                        case AppVXmlType.AppxManifest:
                            {
                                m_xmlns = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
                                m_xmlns_appx = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
                                m_xmlns_appx_uap = "http://schemas.microsoft.com/appx/manifest/uap/windows10";
                                // Appx identity is Name, Publisher and Version, all unqualified,
                                // and there is no namespace fallback; a missing attribute throws
                                // the same ArgumentException text as the App-V branch.
                                m_xElPackage = m_xDoc.Element(m_xmlns + "Package");
                                m_xElIdentity = m_xElPackage.Element(m_xmlns + "Identity");
                                m_PackageVersion = m_xElIdentity.Attribute("Version");
                                m_packagePublisher = m_xElIdentity.Attribute("Publisher");
                                m_packageName = m_xElIdentity.Attribute("Name");
                                if ((m_PackageVersion == null) || (m_packagePublisher == null) || (m_packageName == null))
                                {
                                    Logger.LogMessage("versionId, version or packageId is null");
                                    throw new ArgumentException("Invalid AppX Manifest");
                                }
                            }
                            break;
                        case AppVXmlType.FlexAppManifest:
                            {
                                // FlexApp files use no namespace, and nothing is validated here; a
                                // missing DisplayName leaves PackageName null, and a missing
                                // Package root shows up later as a failure inside GetApplications.
                                m_xElPackage = m_xDoc.Element("Package");
                                m_packageName = m_xElPackage.Attribute(
                                   "DisplayName");
                            }
                            break;
                    }
                }

            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference Exception occurred in the constructor.", ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception occurred in the constructor.", ex);
                throw;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Encodes a given path for use in the vfs folder
        /// </summary>
        /// <param name="root"></param>
        /// <returns>Encoded path</returns>
        public static string GetEncodedPath(string root)
        {
            Logger.LogEntry();
            try
            {
                // A null root leaves the builder empty, so the method returns an empty string
                // rather than null.
                var encodedPathsb = new StringBuilder();
                if (root != null)
                {
                    // Each backslash-separated segment is percent-escaped on its own and joined
                    // with '/', so "Program Files\My App" becomes "Program%20Files/My%20App".
                    var pathElements = root.Split('\\');
                    foreach (string element in pathElements)
                    {
                        encodedPathsb.Append('/').Append(Uri.EscapeDataString(element));
                    }
                    // The loop prefixes every segment with '/', so the first character is dropped;
                    // for "\a" the builder holds "//a" and the result is "/a".
                    encodedPathsb.Remove(0, 1);
                }

                return encodedPathsb.ToString();
            }

            finally
            {
                Logger.LogExit();
            }

        }

        /// <summary>
        /// Converts a virtual path to windows path
        /// Virtual path "[{AppVPackageRoot}]/SFXPackageRoot/RegFree/FileName.exe" is converted to windows path in the following fashion
        /// If targetInPackage is true then it is converted to "standard path+\Vfs\AppVPackageRoot\SFXPackageRoot\RegFree\FileName.exe"
        /// If targetInPackage is false then it is converted to "standard path+SFXPackageRoot\RegFree\FileName.exe"
        /// </summary>
        /// <param name="virtualPath">The Virtual Path</param>
        /// <param name="targetInPackage"></param>
        /// <returns>Converted absolute path assuming driver letter is c:</returns>
        public static string ConvertToWindowsPath(string virtualPath, bool targetInPackage)
        {
            Logger.LogEntry();
            try
            {
                // Starts as "Root" so the Vfs and package-root branches can append to it; every
                // known-folder branch empties it and starts from a system folder instead.
                var windowsPath = new StringBuilder("Root");
                // Group 2 captures the token inside a leading "[{...}]" and group 3 the rest of
                // the path; "[{ProgramFilesX86}]\App\a.exe" gives "ProgramFilesX86" and
                // "\App\a.exe". A null virtualPath makes Match throw ArgumentNullException, which
                // this method does not catch.
                var virtualPathRegex = new Regex(@"^(\[{([^}]*)}\])(.*)");
                Match match = virtualPathRegex.Match(virtualPath);

                // A path without a leading token is treated as an ordinary path, so
                // "%windir%\a.exe" comes back with its environment variables expanded and nothing
                // else changed.
                if (!match.Success)
                {
                    return Environment.ExpandEnvironmentVariables(virtualPath);
                }

                // The known-folder branches apply only when targetInPackage is false: the token is
                // replaced by the folder NativeMethods.GetSystemPath returns for the matching
                // CSIDL, and the remainder is appended unchanged, separators included. Tokens are
                // compared without regard to case.
                if (match.Groups[2].Value.Equals("ProgramFilesX86", StringComparison.OrdinalIgnoreCase)
                    && (!targetInPackage))
                // Native 32 bit machine, Windows x86
                {
                    windowsPath.Length = 0; //reset the string builder
                    windowsPath.Append(NativeMethods.GetSystemPath((int)NativeMethods.CSIDL.CSIDL_PROGRAM_FILESX86));
                    windowsPath.Append(match.Groups[3].Value);
                }
                else if (((match.Groups[2].Value.Equals("ProgramFiles", StringComparison.OrdinalIgnoreCase)) ||
                (match.Groups[2].Value.Equals("ProgramFilesX64", StringComparison.OrdinalIgnoreCase)))
                && (!targetInPackage))
                // Native 64 bit machine, Windows x64
                {
                    windowsPath.Length = 0; //reset the string builder
                    windowsPath.Append(NativeMethods.GetSystemPath((int)NativeMethods.CSIDL.CSIDL_PROGRAM_FILES));
                    windowsPath.Append(match.Groups[3].Value);
                }
                else if (match.Groups[2].Value.Equals("System", StringComparison.OrdinalIgnoreCase) && !targetInPackage)
                {
                    windowsPath.Length = 0; //reset the string builder
                    windowsPath.Append(NativeMethods.GetSystemPath((int)NativeMethods.CSIDL.CSIDL_SYSTEM));
                    windowsPath.Append(match.Groups[3].Value);
                }
                else if (match.Groups[2].Value.Equals("SystemX86", StringComparison.OrdinalIgnoreCase) &&
                    (!targetInPackage))
                {
                    windowsPath.Length = 0; //reset the string builder
                    windowsPath.Append(NativeMethods.GetSystemPath((int)NativeMethods.CSIDL.CSIDL_SYSTEMX86));
                    windowsPath.Append(match.Groups[3].Value);
                }
                else if (((match.Groups[2].Value.Equals("ProgramFilesCommon", StringComparison.OrdinalIgnoreCase)) ||
                   (match.Groups[2].Value.Equals("ProgramFilesCommonX64", StringComparison.OrdinalIgnoreCase)))
                   && (!targetInPackage))
                // Native 64 bit machine, Windows x64
                {
                    windowsPath.Length = 0; //reset the string builder
                    windowsPath.Append(NativeMethods.GetSystemPath((int)NativeMethods.CSIDL.CSIDL_PROGRAM_FILES_COMMON));
                    windowsPath.Append(match.Groups[3].Value);
                }
                else if (match.Groups[2].Value.Equals("ProgramFilesCommonX86", StringComparison.OrdinalIgnoreCase)
                    && (!targetInPackage))
                {
                    //Native 32 bit machine, Windows x86
                    windowsPath.Length = 0; //reset the string builder
                    windowsPath.Append(NativeMethods.GetSystemPath((int)NativeMethods.CSIDL.CSIDL_PROGRAM_FILES_COMMONX86));
                    windowsPath.Append(match.Groups[3].Value);
                }
                else if ((match.Groups[2].Value.Equals("AppData", StringComparison.OrdinalIgnoreCase)
                    || match.Groups[2].Value.Equals("Local AppData", StringComparison.OrdinalIgnoreCase))
                    && (!targetInPackage))
                {
                    windowsPath.Length = 0; //reset the string builder
                    // One branch serves both AppData tokens, so the CSIDL is chosen again inside:
                    // the roaming folder for "AppData" and the local one for "Local AppData", the
                    // latter spelled with a space.
                    windowsPath.Append(NativeMethods.GetSystemPath((int)(match.Groups[2].Value.Equals("AppData", StringComparison.OrdinalIgnoreCase) ? NativeMethods.CSIDL.CSIDL_APPDATA : NativeMethods.CSIDL.CSIDL_LOCAL_APPDATA)));
                    windowsPath.Append(match.Groups[3].Value);
                }
                else if ((!match.Groups[2].Value.Equals("AppVPackageRoot", StringComparison.OrdinalIgnoreCase))
                            && targetInPackage)
                {
                    Logger.LogMessage("adding Root\\Vfs to the path ", "ConvertToWindowsPath");
                    windowsPath.Append("\\Vfs\\");

                    windowsPath.Append(match.Groups[2].Value);
                    windowsPath.Append(match.Groups[3].Value);
                }
                else
                {
                    // Reached for AppVPackageRoot in either mode, and for unrecognised tokens when
                    // targetInPackage is false; both yield "Root" plus the remainder, so
                    // "[{AppVPackageRoot}]\bin\a.exe" becomes "Root\bin\a.exe".
                    Logger.LogMessage("entered into AppVPackageRoot section", "ConvertToWindowsPath");
                    windowsPath.Append(match.Groups[3].Value);

                }
                return windowsPath.ToString();
            }

            finally
            {
                Logger.LogExit();
            }

        }

        /// <summary>
        /// Retrieves list of file type associations which are "force" enabled.
        /// </summary>
        /// <returns>Dictionary: Application Id \ File type association</returns>
        public Dictionary<string, List<AppFta>> GetFta()
        {
            Logger.LogEntry();
            // Only deployment configurations are read here; any other type skips the try block and
            // falls through to return null.
            if (m_xmlType == AppVXmlType.DeploymentConfig)
            {
                Logger.LogMessage("Fetching Ftas");
                try
                {
                    var ftaDict = new Dictionary<string, List<AppFta>>();
                    // The walk is UserConfiguration, Subsystems, FileTypeAssociations, Extensions;
                    // a missing level throws NullReferenceException, which the outer handler
                    // catches, so the method returns null.
                    m_xElSubsystems = m_xElUserConfiguration.Element(m_xmlns + "Subsystems");
                    m_xElFileTypeAssociations = m_xElSubsystems.Element(m_xmlns + "FileTypeAssociations");
                    // Each Extension whose Category is AppV.FileTypeAssociation contributes all of
                    // its child elements; an Extension without a Category attribute throws
                    // NullReferenceException while this query is enumerated, which also ends the
                    // method with null.
                    IEnumerable<XElement> xElAppvCFTAExtensions =
                     m_xElFileTypeAssociations.Element(m_xmlns + "Extensions").Elements(m_xmlns + "Extension").
                     Where(el => el.Attribute("Category").Value.Equals("AppV.FileTypeAssociation")).
                     SelectMany(el => el.Elements(), (el, elt) => elt);

                    // No matching extension yields null rather than an empty dictionary, unlike
                    // GetFileTypeAssociation, which returns an empty one.
                    if (!xElAppvCFTAExtensions.Any())
                    {
                        Logger.LogError("Number of extensions is zero.");
                        return null;
                    }

                    foreach (XElement xElAppvCFTAExtension in xElAppvCFTAExtensions)
                    {
                        try
                        {
                            XElement fileExtension = xElAppvCFTAExtension.Element(m_xmlns + "FileExtension");
                            XElement progId = xElAppvCFTAExtension.Element(m_xmlns + "ProgId");
                            // An entry needs both FileExtension and ProgId to produce an AppFta;
                            // missing Name, ContentType or Description children become empty
                            // strings instead of failing.
                            if ((null != progId) && (null != fileExtension))
                            {
                                var afta = new AppFta();

                                if (fileExtension.Element(m_xmlns + "Name") != null)
                                {
                                    afta.Extension = fileExtension.Element(m_xmlns + "Name").Value;
                                }
                                else
                                {
                                    afta.Extension = string.Empty;
                                }
                                afta.MimeType = fileExtension.Element(m_xmlns + "ContentType") != null ? fileExtension.Element(m_xmlns + "ContentType").Value : string.Empty;

                                if (progId.Element(m_xmlns + "Name") != null)
                                {
                                    afta.Name = progId.Element(m_xmlns + "Name").Value;
                                    // The description is read only when a ProgId Name exists;
                                    // without a Name both fields stay empty even if a Description
                                    // element is present.
                                    afta.Description = progId.Element(m_xmlns + "Description") != null ? progId.Element(m_xmlns + "Description").Value : string.Empty;
                                }
                                else
                                {
                                    afta.Name = string.Empty;
                                    afta.Description = string.Empty;
                                }

                                // The association is filed only under applications named by its
                                // ShellCommand entries, so an entry without ShellCommands or
                                // ApplicationIds builds an AppFta that is then discarded.
                                XElement shellCommandsList = progId.Element(m_xmlns + "ShellCommands");
                                if (null != shellCommandsList)
                                {
                                    IEnumerable<XElement> xElShellCommands = shellCommandsList.Elements(m_xmlns + "ShellCommand");
                                    if (null != xElShellCommands)
                                    {

                                        var appIdList = new List<string>();
                                        foreach (XElement xElShellCommand in xElShellCommands)
                                        {
                                            if (xElShellCommand.Element(m_xmlns + "ApplicationId") != null)
                                            {
                                                string appId = xElShellCommand.Element(m_xmlns + "ApplicationId").Value;
                                                appIdList.Add(appId);
                                            }
                                        }

                                        // De-duplicating the ids stops one association being added
                                        // twice to the same application when several shell verbs
                                        // name that application.
                                        IEnumerable<string> distIdList = appIdList.Distinct();
                                        List<string> distinctIds = distIdList.ToList();

                                        foreach (string appId in distinctIds)
                                        {
                                            List<AppFta> addFta;
                                            // The same AppFta instance is added to every
                                            // application's list, so changing it through one key
                                            // changes it for all of them.
                                            if (ftaDict.TryGetValue(appId, out addFta))
                                            {

                                                addFta.Add(afta);
                                            }
                                            else
                                            {
                                                ftaDict.Add(appId, new List<AppFta> { afta });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (XmlException xmlEx)
                        {
                            // Failures inside one entry are logged and skipped, so the rest of the
                            // entries are still collected and the dictionary keeps whatever was
                            // added before the failure.
                            Logger.LogError("Xml exception occurred while reading an extension", xmlEx);
                        }
                        catch (NullReferenceException nlRefEx)
                        {
                            Logger.LogError("Null Reference exception occurred while reading an extension",
                                            nlRefEx);
                        }

                    }


                    return ftaDict;
                }
                catch (NullReferenceException nlRefEx)
                {
                    Logger.LogError("Null Reference exception occurred while reading extensions", nlRefEx);
                }
                catch (XmlException xmlEx)
                {
                    Logger.LogError("Xml Exception occurred while reading extensions", xmlEx);
                }
                finally
                {
                    Logger.LogExit();
                }
            }
            // Reached for every other document type and after either outer handler, so null means
            // both "wrong document type" and "structure unreadable".
            return null;
        }

        /// <summary>
        /// Takes in the "AppV.Shortcut" tag extension's iconLocation tag
        /// and determines which group the icon file lies in.
        /// Possible group returns: Common Desktop, Common Programs,
        /// User Pinned, Other.
        /// </summary>
        /// <param name="shortcutLocation">[{Common Start Menu}]/[{Common Programs}]/Spreadsheet Compare.lnk</param>
        /// <returns>"Common Desktop", "Common Programs", "User Pinned", "Other" or ""</returns>
        private static string ExtractShortcutLocation(string shortcutLocation)
        {
            Logger.LogEntry();
            try
            {
                // An empty result means the shortcut path has no leading "[{...}]" token;
                // PriorityFinder treats that as "no location known".
                var location = new StringBuilder();
                var virtualPathRegex = new Regex(@"^(\[{([^}]*)}\])(.*)");
                // Only the first bracketed token is examined, so for "[{Common Start
                // Menu}]/[{Common Programs}]/x.lnk" the token is "Common Start Menu" and the
                // result is "Other".
                Match match = virtualPathRegex.Match(shortcutLocation);
                if (match.Success)
                {
                    if (match.Groups[2].Value.Equals("Common Desktop", StringComparison.OrdinalIgnoreCase))
                    {
                        location.Append("Common Desktop");
                    }
                    else if (match.Groups[2].Value.Equals("Common Programs", StringComparison.OrdinalIgnoreCase))
                    {
                        location.Append("Common Programs");
                    }
                    else if (match.Groups[2].Value.Equals("User Pinned", StringComparison.OrdinalIgnoreCase))
                    {
                        location.Append("User Pinned");
                    }
                    else
                    {
                        // Any leading token outside the three recognised names, matched without
                        // regard to case, becomes "Other", the lowest rank PriorityFinder uses.
                        location.Append("Other");
                    }
                }

                return location.ToString();
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Helps to find the extension which has to chosen when multiple icons have to be
        /// chosen from. It works by first priority to newIconLocation and then
        /// by the virtual path of the icon. Say, we want to choose between 2 extensions and 
        /// we don't have an icon associated with one of the extensions. Then, it returns
        /// the extension with the valid icon we first came across.
        /// If both the extensions have icons, then we choose one of the extensions by looking
        /// at the virtual path of the icon file for the extension. The order of preference is
        /// User Pinned > Common Desktop > Common Programs > Other
        /// </summary>
        /// <param name="oldIconLocation">The old icon location</param>
        /// <param name="newIconLocation">The new icon location</param>
        /// <param name="oldFile">Virtual path to the file for old extension</param>
        /// <param name="newFile">Virtual path to the file for new extension</param>
        /// <returns>true: Use the new icon. false: continue using old icon</returns>
        private static bool PriorityFinder(string oldIconLocation, string newIconLocation, string oldFile,
                                                      string newFile)
        {
            Logger.LogEntry();
            try
            {
                // Defaults to keeping the old icon; each rule below can only switch the choice to
                // the new one, and no later rule switches it back.
                bool condMet = false;
                // When the new shortcut's path has no leading token, the method returns false at
                // once, whatever the icons are.
                string newShortcutLocation = ExtractShortcutLocation(newFile);
                if (!string.IsNullOrEmpty(newShortcutLocation))
                {
                    //First priority to string.empty because if the newIconLocation is string.empty (i.e. icon file not specified for extension) then we have nothing to do
                    string oldShortcutLocation = ExtractShortcutLocation(oldFile);
                    // An old shortcut with no leading token loses to any new one with a token,
                    // even when the new icon string is empty.
                    if (!string.IsNullOrEmpty(oldShortcutLocation))
                    {
                        // Ranking: a User Pinned new shortcut with an icon wins unless the old one
                        // is also User Pinned; for example, old "Common Desktop" with "a.ico"
                        // against new "User Pinned" with "b.ico" gives true.
                        if (newShortcutLocation.Equals("User Pinned") && !string.IsNullOrEmpty(newIconLocation)
                            && !oldShortcutLocation.Equals("User Pinned"))
                        {
                            condMet = true;
                        }

                        // Common Desktop beats Common Programs and Other but not User Pinned or
                        // another Common Desktop, so old "User Pinned" against new "Common
                        // Desktop" gives false unless the last rule applies.
                        if (newShortcutLocation.Equals("Common Desktop") && !string.IsNullOrEmpty(newIconLocation))
                        {
                            //If an icon was found for common desktop shortcut then use that icon. 
                            if (oldShortcutLocation.Equals("Common Programs") || oldShortcutLocation.Equals("Other"))
                            {
                                condMet = true;
                            }
                        }

                        if (newShortcutLocation.Equals("Common Programs") && !string.IsNullOrEmpty(newIconLocation))
                        {
                            //If an icon was found for common programs shortcut then use that icon, unless an icon of higher priority is already in use.
                            if (oldShortcutLocation.Equals("Other"))
                            {
                                condMet = true;
                            }
                        }

                        // Applied after the ranking rules: a new icon always beats an empty old
                        // icon, so even an "Other" shortcut with an icon replaces a User Pinned
                        // one that had none.
                        if (!string.IsNullOrEmpty(newIconLocation) && string.IsNullOrEmpty(oldIconLocation))
                        {
                            //We didn't have an icon before but we have one now. So use the new icon.
                            condMet = true;
                        }
                    }
                    else
                    {
                        condMet = true;
                    }
                }

                return condMet;
            }
            finally
            {
                Logger.LogExit();
            }

        }

        /// <summary>
        /// Retrieves the locations of icons for all shortcuts
        /// The location of the icon files inside the appv package.
        /// </summary>
        /// <returns>Dictionary: Key = Virtual path, Value = icon file location (0 based index). i.e to actually retrieve the icon file, we need to add the appv package root path.</returns>
        ///
        public Dictionary<string, string> GetShortcutIconsLocations()
        {
            Logger.LogEntry();
            try
            {
                // Only App-V manifests carry these shortcut extensions; other types return null
                // without reading anything.
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return null;
                }
                // Extensions and Category are read without null checks, so a manifest missing
                // either one throws NullReferenceException, which the handler below turns into a
                // null result.
                IEnumerable<XElement> xElAppvShortcutExtensions =
                         m_xElPackage.Element(m_xmlns_appv + "Extensions").Elements(m_xmlns_appv + "Extension").
                         Where(el => el.Attribute("Category").Value.Equals("AppV.Shortcut")).
                         SelectMany(el => el.Elements(), (el, elt) => elt);
                // Materialising the query inside the try ensures enumeration errors are caught
                // here, and the list is then read twice without re-running the query.
                IList<XElement> elements = xElAppvShortcutExtensions as IList<XElement> ?? xElAppvShortcutExtensions.ToList();
                if (!elements.Any())
                {
                    return null;
                }
                var hashtable = new Dictionary<string, string>();
                foreach (XElement xElAppvShortcutExtension in elements)
                {
                    XElement file = xElAppvShortcutExtension.Element(m_xmlns_appv + "File");
                    XElement icon = xElAppvShortcutExtension.Element(m_xmlns_appv + "Icon");
                    if ((null != file) && (null != icon))
                    {
                        // Keys are shortcut File values; two shortcuts with the same File make Add
                        // throw ArgumentException, which neither handler catches, so it reaches
                        // the caller.
                        hashtable.Add(file.Value, icon.Value);
                    }
                }
                return hashtable;
            }
            catch (NullReferenceException ex)
            {
                // Both handlers log the same message text, so XML errors are logged as null
                // reference errors.
                Logger.LogError("Null Reference exception occurred while reading an extension", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading an extension", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return null;
        }

        ///<summary>
        /// Retrieves all the logos for all applications(Excluding FTA)
        /// </summary>
        /// <returns>Dictionary: Key = Application Id, Value = icon file location (0 based index). i.e to actually retrieve the icon file, we need to add the appv package root path.)</returns>
        public Dictionary<string, string> GetIcons()
        {
            Logger.LogEntry();
            try
            {
                var icons = new Dictionary<string, string>();

                // For Appx files the package logo is stored under the fixed key "Logo" alongside
                // application ids, so an application whose Id is "Logo" would make the later Add
                // throw.
                if (m_xmlType == AppVXmlType.AppxManifest)
                {
                    XElement xElAppxProperties = m_xElPackage.Element(m_xmlns_appx + "Properties");
                    XElement xElAppxApplications = m_xElPackage.Element(m_xmlns_appx + "Applications");
                    if (xElAppxApplications == null)
                    {
                        Logger.LogMessage("The appxManifest does not specify any applications", "GetIcons");
                        return null;
                    }

                    var xElAppxApplicationList = xElAppxApplications.Elements(m_xmlns_appx + "Application");
                    // Replace acts on every ".png" in the value, so "Assets\StoreLogo.png" becomes
                    // "Assets\StoreLogo.scale-100.png"; a missing Properties or Logo element
                    // throws NullReferenceException and the method returns null.
                    icons.Add("Logo", xElAppxProperties.Element(m_xmlns_appx + "Logo").Value.Replace(".png",
                                                                                                     ".scale-100.png")); //I need to add .scale-100.png for the future code to work properly
                    foreach (XElement xElAppxApplication in xElAppxApplicationList)
                    {

                        // For each Appx application, the first VisualElements attribute whose
                        // value ends in ".png" is taken as its icon, and the break stops any later
                        // image attributes from being added under the same Id.
                        foreach (XAttribute xAttribute in xElAppxApplication.Element(m_xmlns_appx_uap + "VisualElements").Attributes())
                        {
                            // The suffix test ignores case but string.Replace is case-sensitive,
                            // so a value ending in ".PNG" is accepted and stored without the scale
                            // suffix.
                            if (xAttribute.Value.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                            {
                                icons.Add(xElAppxApplication.Attribute("Id").Value, xAttribute.Value.Replace(".png", ".scale-100.png"));
                                break;
                            }
                        }

                    }
                }
                else if (m_xmlType == AppVXmlType.AppVManifest)
                {
                    // Keeps, per application id, the shortcut File whose icon is currently chosen,
                    // so PriorityFinder can compare the old and new shortcut locations on a
                    // conflict.
                    var hashtablepath = new Dictionary<string, string>(); //This needed for the future priority logic in case we have 2 conflicting items.

                    IEnumerable<XElement> xElAppvShortcutExtensions =
                     m_xElPackage.Element(m_xmlns_appv + "Extensions").Elements(m_xmlns_appv + "Extension").
                     Where(el => el.Attribute("Category").Value.Equals("AppV.Shortcut")).
                     SelectMany(el => el.Elements(), (el, elt) => elt);

                    IList<XElement> elements = xElAppvShortcutExtensions as IList<XElement> ?? xElAppvShortcutExtensions.ToList();
                    if (!elements.Any())
                    {
                        Logger.LogMessage("The appManifest does not specify any extensions", "GetIcons");
                        return null;
                    }


                    foreach (XElement xElAppvShortcutExtension in elements)
                    {
                        XElement file = xElAppvShortcutExtension.Element(m_xmlns_appv + "File");
                        XElement applicationId = xElAppvShortcutExtension.Element(m_xmlns_appv + "ApplicationId");
                        XElement icon = xElAppvShortcutExtension.Element(m_xmlns_appv + "Icon");

                        // A shortcut missing File, ApplicationId or Icon is skipped entirely, so
                        // it cannot take part in the priority comparison.
                        if ((null != file) && (null != applicationId) && (null != icon))
                        {
                            string curFile = file.Value;
                            string curAppId = applicationId.Value;
                            string curIconLocation = icon.Value;
                            string oldIconLocation;
                            string oldFile;
                            // Both dictionaries are always updated together, so an id is either in
                            // both or in neither; on a repeat id PriorityFinder gets the old and
                            // new icons and the old and new files and decides whether the newer
                            // shortcut replaces the chosen one.
                            if (icons.TryGetValue(curAppId, out oldIconLocation) && hashtablepath.TryGetValue(curAppId, out oldFile))
                            {
                                //Current icon conflicts with another.
                                // Currently we only look at the virtual path of the icon files to determine the correct icon. We need to add xls_shexco.exe vs xlview.exe logic before we actually create the icons as this will determine the appId to be added. At present we are assigning an icon based on the appID\path
                                if (PriorityFinder(oldIconLocation, curIconLocation, oldFile, curFile))
                                {
                                    icons[curAppId] = curIconLocation;
                                    hashtablepath[curAppId] = curFile;
                                }
                            }
                            else if (!icons.TryGetValue(curAppId, out oldIconLocation) && !hashtablepath.TryGetValue(curAppId, out oldFile))
                            {
                                // The first shortcut seen for an application is accepted
                                // unconditionally; later ones for the same id can only displace it
                                // through PriorityFinder.
                                icons.Add(curAppId, curIconLocation);
                                hashtablepath.Add(curAppId, curFile);
                            }
                        }
                    }
                }

                return icons;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while getting icons", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml exception occurred while getting icons", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return null;
        }

        /// <summary>
        /// Retrieves a list of command line arguments from different extensions.
        /// </summary>
        /// <returns>Returns a Dictionary of (Application Id/ File name, command line arguments)</returns>
        public Dictionary<string, string> GetCmdLineArgs()
        {
            Logger.LogEntry();
            try
            {
                // Shortcut arguments exist both in deployment configurations and in App-V
                // manifests; all other types return null.
                if ((m_xmlType != AppVXmlType.DeploymentConfig) && (m_xmlType != AppVXmlType.AppVManifest))
                {
                    return null;
                }
                var args = new Dictionary<string, string>();
                // Despite their names, hashtable holds the chosen shortcut's File per id and
                // hashtablepath its Icon; the call to PriorityFinder below passes them in matching
                // order.
                var hashtable = new Dictionary<string, string>(); //This needed for the future priority logic in case we have 2 conflicting items.
                var hashtablepath = new Dictionary<string, string>(); //This needed for the future priority logic in case we have 2 conflicting items.
                XElement xElExtensions;
                XNamespace xNamespace;
                // Deployment configurations nest shortcuts under UserConfiguration, Subsystems,
                // Shortcuts, Extensions in their own namespace, while manifests keep Extensions
                // under Package in the App-V namespace; the chosen namespace is then used for
                // every child lookup.
                if (m_xmlType == AppVXmlType.DeploymentConfig)
                {
                    m_xElSubsystems = m_xElUserConfiguration.Element(m_xmlns + "Subsystems");
                    m_xElShortcuts = m_xElSubsystems.Element(m_xmlns + "Shortcuts");
                    xElExtensions = m_xElShortcuts.Element(m_xmlns + "Extensions");
                    xNamespace = m_xmlns;
                }
                else
                {
                    xElExtensions = m_xElPackage.Element(m_xmlns_appv + "Extensions");
                    xNamespace = m_xmlns_appv;
                }
                IEnumerable<XElement> xElAppvShortcutExtensions =
                   xElExtensions.Elements(xNamespace + "Extension").
                   Where(el => el.Attribute("Category").Value.Equals("AppV.Shortcut")).
                   SelectMany(el => el.Elements(), (el, elt) => elt);

                // An empty shortcut set returns null rather than an empty dictionary.
                if (!xElAppvShortcutExtensions.Any())
                {
                    Logger.LogMessage("Number of extensions is zero.", "GetCmdLineArgs");
                    return null;
                }

                foreach (XElement xElAppvShortcutExtension in xElAppvShortcutExtensions)
                {
                    XElement file = xElAppvShortcutExtension.Element(xNamespace + "File");
                    XElement icon = xElAppvShortcutExtension.Element(xNamespace + "Icon");
                    XElement applicationId = xElAppvShortcutExtension.Element(xNamespace + "ApplicationId");
                    XElement arguments = xElAppvShortcutExtension.Element(xNamespace + "Arguments");

                    // Only shortcuts that carry Icon, File and Arguments are considered, so a
                    // shortcut without arguments never appears in the result.
                    if ((icon != null) && (file != null) && (arguments != null))
                    {
                        string curFile = file.Value;
                        // Without an ApplicationId the shortcut's File value is used as the key,
                        // which is why the result is documented as keyed by application id or file
                        // name.
                        string curAppId = applicationId == null ? file.Value : applicationId.Value;
                        string curArgument = arguments.Value;
                        string curIconLocation = icon.Value;
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found Extension. file:{0}, appId: {1}, appArguments:{2}, iconLocation:{3}", curFile, curAppId, curArgument, curIconLocation), "GetCmdLineArgs");
                        string oldFilePath;
                        string oldIconLocation;
                        if (hashtablepath.TryGetValue(curAppId, out oldFilePath) && hashtable.TryGetValue(curAppId, out oldIconLocation))
                        {
                            //Current icon conflicts with another.
                            // Currently we only look at the virtual path of the icon files to determine the correct icon. We need to add xls_shexco.exe vs xlview.exe logic before we actually create the icons as this will determine the appId to be added. At present we are assigning an icon based on the appID\path
                            if (PriorityFinder(oldFilePath, curIconLocation, oldIconLocation, curFile))
                            {
                                // oldFilePath holds the earlier Icon and oldIconLocation the
                                // earlier File, so PriorityFinder receives the old icon, the new
                                // icon, the old file and the new file; when it returns true the
                                // arguments and the stored file and icon are all replaced
                                // together.
                                args[curAppId] = curArgument;
                                hashtable[curAppId] = curFile;
                                hashtablepath[curAppId] = curIconLocation;
                            }
                        }
                        else if (!hashtablepath.TryGetValue(curAppId, out oldFilePath) && !hashtable.TryGetValue(curAppId, out oldIconLocation))
                        {
                            // The first qualifying shortcut for an id is stored directly; the
                            // condition is the exact opposite of the one above, since both
                            // dictionaries always share their keys.
                            args.Add(curAppId, curArgument);
                            hashtable.Add(curAppId, curFile);
                            hashtablepath.Add(curAppId, curIconLocation);
                        }
                    }
                }

                return args;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading an extension", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml exception occurred while reading an extension", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return null;
        }

        public string GetAppName(string appId)
        {
            Logger.LogEntry();
            try
            {
                // Only App-V and Appx manifests have named applications; other types fall through
                // to null.
                if (m_xmlType == AppVXmlType.AppVManifest)
                {

                    m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                    IEnumerable<XElement> xElAppvApplications =
                        m_xElApplications.Elements(m_xmlns_appv + "Application").
                        Select(el => el);
                    if (xElAppvApplications != null)
                    {
                        foreach (XElement xElAppvApplication in xElAppvApplications)
                        {
                            XAttribute id = xElAppvApplication.Attribute("Id");
                            XElement name = xElAppvApplication.Element
                                               (m_xmlns_appv + "VisualElements").
                                               Element
                                               (m_xmlns_appv + "Name");
                            // An application lacking VisualElements throws NullReferenceException
                            // before this check, which ends the whole search with null rather than
                            // skipping that application.
                            if ((id != null) && (name != null))
                            {
                                // Ids are matched case-sensitively here, unlike
                                // GetWorkingDirectory, and the first match returns its
                                // VisualElements Name.
                                if (id.Value.Equals(appId))
                                {
                                    return name.Value;
                                }
                            }

                        }
                    }
                }
                else if (m_xmlType == AppVXmlType.AppxManifest)
                {
                    // A missing Applications element or VisualElements throws
                    // NullReferenceException, and the caller gets null.
                    m_xElApplications = m_xElPackage.Element(m_xmlns_appx + "Applications");
                    IEnumerable<XElement> xElAppxApplications =
                        m_xElApplications.Elements(m_xmlns_appx + "Application").
                        Select(el => el);
                    if (xElAppxApplications == null)
                    {
                        return null;
                    }
                    foreach (XElement xElAppxApplication in xElAppxApplications)
                    {
                        // The display name comes from the UAP VisualElements DisplayName attribute
                        // rather than from an element as in App-V manifests.
                        if (xElAppxApplication.Attribute("Id").Value.Equals(appId))
                        {
                            return xElAppxApplication.Element(m_xmlns_appx_uap + "VisualElements").Attribute("DisplayName").
                                   Value;
                        }
                    }



                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading applications", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading applications", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return null;
        }

        public string GetAppVersion(string appId)
        {
            Logger.LogEntry();
            try
            {
                // Versions exist only on App-V manifest applications; every other type returns
                // null.
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return null;
                }

                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                IEnumerable<XElement> xElAppvApplications =
                    m_xElApplications.Elements(m_xmlns_appv + "Application").
                    Select(el => el);
                if (xElAppvApplications != null)
                {
                    foreach (XElement xElAppvApplication in xElAppvApplications)
                    {
                        XAttribute id = xElAppvApplication.Attribute("Id");
                        XElement version = xElAppvApplication.Element
                                           (m_xmlns_appv + "VisualElements").
                                           Element
                                           (m_xmlns_appv + "Version");
                        if ((id != null) && (version != null))
                        {
                            // Id comparison is case-sensitive and the first matching application's
                            // VisualElements Version wins; an application without a Version
                            // element is skipped.
                            if (id.Value.Equals(appId))
                            {
                                return version.Value;
                            }
                        }

                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading applications", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading applications", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return null;
        }

        public bool GetTargetInPackage(string appId)
        {
            Logger.LogEntry();
            try
            {
                // Non-App-V documents report true, the same value used when the flag is absent or
                // unreadable, so callers cannot tell these cases apart.
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return true;
                }

                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                IEnumerable<XElement> xElAppvApplications =
                    m_xElApplications.Elements(m_xmlns_appv + "Application").
                    Select(el => el);
                if (xElAppvApplications != null)
                {
                    foreach (XElement xElAppvApplication in xElAppvApplications)
                    {
                        XAttribute id = xElAppvApplication.Attribute("Id");
                        if ((id != null) && id.Value.Equals(appId))
                        {
                            // An application without the attribute counts as targeting its
                            // package.
                            var xElTargetInPackage = xElAppvApplication.Attribute("TargetInPackage");
                            if (xElTargetInPackage == null)
                            {
                                Logger.LogMessage("TargetInPackage is not specified. defaulting to true",
                                                              "GetTargetInPackage");
                                return true; //Default
                            }
                            Logger.LogMessage("TargetInPackage = {0}", xElTargetInPackage.Value);
                            // Only the text "true", in any case, yields false's opposite; "1",
                            // "yes" or any other text gives false.
                            return xElTargetInPackage.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                        }

                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading applications", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading applications", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            // Reached when no application matches the id or an exception was caught, and both
            // cases default to true.
            Logger.LogMessage("TargetInPackage could not be determined. defaulting to true", "GetTargetInPackage");
            return true;
        }

        public string GetWorkingDirectory(string appId)
        {
            Logger.LogEntry();
            try
            {
                // The diagnostics logged here record which cached elements exist, because the two
                // document types reach Extensions through different fields and only one of them is
                // populated.
                if ((m_xmlType == AppVXmlType.AppVManifest) || (m_xmlType == AppVXmlType.DeploymentConfig))
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "m_xElUserConfiguration IsNull = {0}", m_xElUserConfiguration == null), "GetWorkingDirectory");
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "m_xElPackage IsNull = {0}", m_xElPackage == null), "GetWorkingDirectory");
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "xmlType ={0}", m_xmlType), "GetWorkingDirectory");
                    try
                    {
                        XElement xElExtensions;
                        XNamespace nameSpace;
                        // For deployment configurations the path goes through UserConfiguration,
                        // Subsystems, Shortcuts, Extensions; for manifests Extensions sits
                        // directly under Package, each with its own namespace.
                        if (m_xmlType == AppVXmlType.DeploymentConfig)
                        {
                            m_xElSubsystems = m_xElUserConfiguration.Element(m_xmlns + "Subsystems");
                            m_xElShortcuts = m_xElSubsystems.Element(m_xmlns + "Shortcuts");
                            xElExtensions = m_xElShortcuts.Element(m_xmlns + "Extensions");
                            nameSpace = m_xmlns;
                        }
                        else
                        {
                            xElExtensions = m_xElPackage.Element(m_xmlns_appv + "Extensions");
                            nameSpace = m_xmlns_appv;
                        }

                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Extensions Element Name = {0}", nameSpace + "Extensions"), "GetWorkingDirectory");
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "xElAppvExtensions IsNull = {0}", xElExtensions == null), "GetWorkingDirectory");

                        IEnumerable<XElement> xElAppvShortcutExtensions =
                           xElExtensions.Elements(nameSpace + "Extension").
                           Where(el => el.Attribute("Category").Value.Equals("AppV.Shortcut")).
                           SelectMany(el => el.Elements(), (el, elt) => elt);


                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "xElAppvExtensionList IsNull = {0}", xElAppvShortcutExtensions == null), "GetWorkingDirectory");

                        // No shortcut extensions yields null, the same value returned when no
                        // shortcut matches the id.
                        if ((xElAppvShortcutExtensions == null) || (!xElAppvShortcutExtensions.Any()))
                        {
                            Logger.LogMessage("No Extensions were found", "GetWorkingDirectory");
                            return null;
                        }

                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "ns IsNull = {0}", nameSpace == null), "GetWorkingDirectory");
                        foreach (XElement xElAppvShortcutExtension in xElAppvShortcutExtensions)
                        {
                            XElement xElApplicationId = xElAppvShortcutExtension.Element(nameSpace + "ApplicationId");
                            XElement xElWorkingDir = xElAppvShortcutExtension.Element(nameSpace + "WorkingDirectory");

                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "xElApplicationId IsNull = {0} xElWorkingDir IsNull = {1}", xElApplicationId == null, xElWorkingDir == null), "GetWorkingDirectory");
                            if ((xElApplicationId != null) && (xElWorkingDir != null))
                            {
                                Logger.LogMessage("Found WorkingDirectory Element", "GetWorkingDirectory");
                                // Ids are compared ignoring case, and the first shortcut for the
                                // application that has a WorkingDirectory wins; the value is
                                // returned raw, still in virtual-path form.
                                if (xElApplicationId.Value.Equals(appId, StringComparison.OrdinalIgnoreCase))
                                {
                                    string workingDirectory = xElWorkingDir.Value;
                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "workingDirectory = {0} ", workingDirectory), "GetWorkingDirectory");
                                    return workingDirectory;
                                }
                            }
                        }


                    }
                    catch (NullReferenceException nullRefEx)
                    {
                        // Null reference and XML errors are swallowed and produce null, while any
                        // other exception is logged and rethrown by the next handler.
                        Logger.LogError("Null Reference exception occurred while reading an extension", nullRefEx);
                    }
                    catch (XmlException xmlEx)
                    {
                        Logger.LogError("Xml Reference exception occurred while reading an extension", xmlEx);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("An exception occurred while reading an extension", ex);
                        throw;
                    }


                }
            }
            finally
            {
                Logger.LogExit();
            }

            return null;
        }

        public IEnumerable<ManifestApplication> GetApplications2()
        {
            Logger.LogEntry();
            try
            {
                // Unlike most queries, a document that is not an App-V manifest returns an empty
                // collection instead of null.
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return new Collection<ManifestApplication>();
                }

                // A missing Applications element or an application without VisualElements throws
                // NullReferenceException, and the caller gets an empty sequence instead of the
                // partial list.
                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                IEnumerable<XElement> xElAppvApplications =
                    m_xElApplications.Elements(m_xmlns_appv + "Application").
                    Select(el => el);

                var manifestApps = new List<ManifestApplication>();
                foreach (XElement xElAppvApplication in xElAppvApplications)
                {
                    XAttribute id = xElAppvApplication.Attribute("Id");
                    XAttribute targetInPackage = xElAppvApplication.Attribute("TargetInPackage");
                    XElement name = xElAppvApplication.Element(m_xmlns_appv + "VisualElements").Element(m_xmlns_appv + "Name");
                    XElement version = xElAppvApplication.Element(m_xmlns_appv + "VisualElements").Element(m_xmlns_appv + "Version");
                    XElement target = xElAppvApplication.Element(m_xmlns_appv + "Target");
                    XElement iconPath = xElAppvApplication.Element(m_xmlns_appv + "Icon");

                    // Missing parts become empty strings; TargetInPackage defaults to true when
                    // absent, and bool.Parse accepts only "true" or "false" in any case, so a
                    // value such as "1" throws FormatException, which is not caught here.
                    var le = new ManifestApplication()
                    {
                        Id = id == null ? string.Empty : id.Value,
                        Name = name == null ? string.Empty : name.Value,
                        Version = version == null ? string.Empty : version.Value,
                        Target = target == null ? string.Empty : target.Value,
                        TargetInPackage = targetInPackage == null || bool.Parse(targetInPackage.Value),
                        IconPath = iconPath == null ? string.Empty : iconPath.Value
                    };

                    manifestApps.Add(le);

                }

                return manifestApps;


            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading applications", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading applications", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return Enumerable.Empty<ManifestApplication>();
        }
        /// <summary>
        /// Retrieves a list of applications form a package
        /// Application ID/0 based index of the application in the series of applications in the appxml file
        /// </summary>
        /// <param name="applicationsElement">Element of xml containing the Application elements</param>
        /// <returns>List of Applications with the application name and id.</returns>
        public Dictionary<string, string> GetApplications(out XElement applicationsElement)
        {
            Logger.LogEntry();
            // Stays null for document types this method does not handle; on a caught exception the
            // partially filled dictionary is returned.
            Dictionary<string, string> args = null;
            try
            {
                // App-V names are passed through SingleAdminHelper.EscapeBrokerAppName before
                // being stored, while Appx display names are stored as read.
                if (m_xmlType == AppVXmlType.AppVManifest)
                {
                    args = new Dictionary<string, string>();
                    m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                    IEnumerable<XElement> xElAppvApplications =
                        m_xElApplications.Elements(m_xmlns_appv + "Application").
                        Select(el => el);
                    if (xElAppvApplications != null)
                    {
                        foreach (XElement xElAppvApplication in xElAppvApplications)
                        {
                            XAttribute id = xElAppvApplication.Attribute("Id");
                            XElement name = xElAppvApplication.Element
                                            (m_xmlns_appv + "VisualElements").
                                            Element
                                            (m_xmlns_appv + "Name");
                            if ((id != null) && (name != null))
                            {
                                // Add throws ArgumentException for a repeated Id, and that
                                // exception is not caught here.
                                args.Add(id.Value, SingleAdminHelper.EscapeBrokerAppName(name.Value));
                            }
                        }
                    }
                }
                else if (m_xmlType == AppVXmlType.AppxManifest)
                {
                    // A missing Applications element is only logged, so the caller gets an empty
                    // dictionary and a null applicationsElement.
                    args = new Dictionary<string, string>();
                    m_xElApplications = m_xElPackage.Element(m_xmlns_appx + "Applications");
                    if (m_xElApplications == null)
                    {
                        Logger.LogMessage("The AppxManifest does not specify any applications", "GetApplications");
                    }
                    else
                    {
                        IEnumerable<XElement> xElAppxApplications =
                            m_xElApplications.Elements(m_xmlns_appx + "Application").
                            Select(el => el);
                        if (xElAppxApplications != null)
                        {
                            foreach (XElement xElAppxApplication in xElAppxApplications)
                            {
                                XAttribute id = xElAppxApplication.Attribute("Id");
                                XAttribute name =
                                    xElAppxApplication.Element(m_xmlns_appx_uap + "VisualElements").Attribute(
                                        "DisplayName");
                                if ((id != null) && (name != null))
                                {
                                    args.Add(id.Value, name.Value);
                                }
                            }
                        }
                    }
                }
                else if (m_xmlType == AppVXmlType.FlexAppManifest)
                {

                    args = new Dictionary<string, string>();
                    // FlexApp packages list Link elements under Links, with no namespace, and each
                    // link is treated as one application.
                    m_xElApplications = m_xElPackage.Element("Links");
                    if (m_xElApplications == null)
                    {
                        Logger.LogMessage("The AppxManifest does not specify any applications", "GetApplications");
                    }
                    else
                    {
                        IEnumerable<XElement> xElFlexAppLinks =
                            m_xElApplications.Elements("Link").
                            Select(el => el);
                        if (xElFlexAppLinks != null)
                        {
                            // Keys are the link's position among all Link elements, so a skipped
                            // or replaced link leaves gaps: the keys can be "1" and "2" with no
                            // "0".
                            var i = 0;
                            //Key of the dictionary should be just a counter. Cannot be more than a few apps in flexapp package anyway.
                            foreach (XElement xElFlexAppLink in xElFlexAppLinks)
                            {
                                var id = i.ToString();
                   
                                // A Link without a Location element throws NullReferenceException,
                                // which ends the loop and returns the entries collected so far.
                                string path = xElFlexAppLink.Element("Location").Value;
                                // The application name is the link file name without its
                                // extension, so "C:\Users\Public\Desktop\App.lnk" gives "App".
                                string appFilePath = Path.GetFileNameWithoutExtension(path);
                                // Names are de-duplicated by value: the first link with a name is
                                // kept unless a later link with the same name has a path
                                // containing "Desktop", compared case-sensitively, which then
                                // replaces it.
                                if (!(args.ContainsValue(appFilePath))|| ((args.ContainsValue(appFilePath)) && (path.Contains("Desktop"))))
                                {
                                    //Just like standard icons, for application name, we always take the desktop shortcuts with highest priority, if not available we take the first one.
                                    if ((args.ContainsValue(appFilePath)) && (path.Contains("Desktop")))
                                    {
                                        // Trace: a Start Menu link at position 0 adds {"0":"App"};
                                        // a Desktop link at position 1 finds "App", removes key
                                        // "0" and adds {"1":"App"}.
                                        string existingId = args.First(entry => entry.Value == appFilePath).Key;
                                        args.Remove(existingId);
                                    }
                                    args.Add(id, appFilePath);
                                }
                                i++;
                            }

                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading applications", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading applications", ex);
            }
            finally
            {
                Logger.LogExit();
            }

            // The out value is the field's current content, which other queries also reassign, so
            // for configuration documents it is whatever the last such query stored there.
            applicationsElement = m_xElApplications;
            return args;
        }

        /// <summary>
        /// Retrieves list of file type associations which are "available".
        /// </summary>
        /// <returns>Dictionary: AppID \ File type associations</returns>
        public Dictionary<string, List<AppFta>> GetFileTypeAssociation()
        {
            Logger.LogEntry();
            // Created before the try so that the null reference handler can return the entries
            // collected so far instead of null.
            var filetypeAssocs = new Dictionary<string, List<AppFta>>();
            try
            {
                // Only App-V manifests are read; any other type, or a manifest without Extensions,
                // yields an empty dictionary.
                if (m_xmlType == AppVXmlType.AppVManifest)
                {
                    XElement xElAppvExtensions = m_xElPackage.Element(m_xmlns_appv + "Extensions");
                    if (xElAppvExtensions == null)
                    {
                        return filetypeAssocs;
                    }
                    // Extensions without a Category attribute are filtered out here instead of
                    // throwing, unlike the other extension queries in this class.
                    IEnumerable<XElement> xElAppvCFTAExtensions =
                                    xElAppvExtensions.Elements(m_xmlns_appv + "Extension").
                                    Select(extentionElement => new { extentionElement, xAttribute = extentionElement.Attribute("Category") }).
                                    Where(a => a.xAttribute != null && a.xAttribute.Value.Equals("AppV.FileTypeAssociation")).
                                    SelectMany(a => a.extentionElement.Elements(), (a, fileTypeAssociationElement) => fileTypeAssociationElement);
                foreach (XElement xElAppvCFTAExtension in xElAppvCFTAExtensions)
                    {
                        XElement fileExtension = xElAppvCFTAExtension.Element(m_xmlns_appv + "FileExtension");
                        XElement progId = xElAppvCFTAExtension.Element(m_xmlns_appv + "ProgId");
                        // Only associations with FileExtension, ProgId and ShellCommands are used;
                        // a missing FileExtension Name or ProgId Name throws
                        // NullReferenceException, so the method returns what was collected before
                        // that entry.
                        if ((null != progId) && (null != fileExtension))
                        {
                            XElement shellcommands = progId.Element(m_xmlns_appv + "ShellCommands");
                            if (null != shellcommands)
                            {
                                XElement fileExtensionName = fileExtension.Element(m_xmlns_appv + "Name");
                                XElement fileExtensionContentType = fileExtension.Element(m_xmlns_appv + "ContentType");
                                XElement progIdName = progId.Element(m_xmlns_appv + "Name");
                                XElement progIdDescription = progId.Element(m_xmlns_appv + "Description");
                                // Extensions are split on ';' and each gets a leading dot if it
                                // lacks one, so "xls;.xlsx" becomes ".xls" and ".xlsx".
                                string[] extensions = fileExtensionName.Value.Split(';').Select(o => o.StartsWith(".", StringComparison.OrdinalIgnoreCase) ? o : "." + o).ToArray();

                                //The num of exts and ftanames should be same
                                string[] ftaNames = progIdName.Value.Split(';');

                                var afta = new List<AppFta>();

                                // Names are paired with extensions by index and the last name is
                                // reused when there are fewer names: extensions ".xls;.xlsx" with
                                // the name "Excel.Sheet" give both entries "Excel.Sheet". The MIME
                                // type and description are shared by all of them.
                                for (int i = 0; i < extensions.Length; i++)
                                {
                                    var fta = new AppFta()
                                    {
                                        Extension = extensions.ElementAt(i),
                                        MimeType = fileExtensionContentType != null ? fileExtensionContentType.Value : string.Empty,
                                        Description = progIdDescription != null ? progIdDescription.Value : string.Empty,
                                        Name = ftaNames.Length - 1 >= i ? ftaNames.ElementAt(i) : ftaNames.Last(),
                                    };
                                    afta.Add(fta);
                                }
                        // Each ShellCommand's ApplicationId decides which applications receive the
                        // associations; commands without one are ignored.
                        IEnumerable<XElement> xElShellCommands = shellcommands.Elements(m_xmlns_appv + "ShellCommand");

                                var appIdList = new List<string>();
                                foreach (XElement xElShellCommand in xElShellCommands)
                                {
                                    if (xElShellCommand.Element(m_xmlns_appv + "ApplicationId") != null)
                                    {
                                        string appId = xElShellCommand.Element(m_xmlns_appv + "ApplicationId") != null ?
                                        xElShellCommand.Element(m_xmlns_appv + "ApplicationId").Value : string.Empty;
                                        appIdList.Add(appId);
                                    }
                                }

                                // Duplicates are removed so an application named by several shell
                                // commands receives the association list once per entry, not once
                                // per command.
                                IEnumerable<string> distIdList = appIdList.Distinct();
                                List<string> distinctIds = distIdList.ToList();

                                foreach (string appId in distinctIds)
                                {
                                    List<AppFta> addFta;
                                    if (filetypeAssocs.TryGetValue(appId, out addFta))
                                    {
                                        // AddRange and the list copy give each application its own
                                        // list, but the AppFta objects in those lists are shared
                                        // between applications.
                                        addFta.AddRange(afta);
                                    }
                                    else
                                    {
                                        filetypeAssocs.Add(appId, new List<AppFta>(afta));
                                    }
                                }
                            }
                        }
                    }
                }
                return filetypeAssocs;
            }
            catch (NullReferenceException ex)
            {
                // XmlException is not caught here, so only null reference failures are converted
                // into a partial result.
                Logger.LogError("Null Reference exception occurred while reading file type associations", ex);
                return filetypeAssocs;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Retrieves the Shortcuts defined in this Package. Shortcuts are placed on different folder locations
        /// based  on target path and wrking directory.
        /// </summary>
        /// <returns>Returns the distinct shortcuts defined in the package.</returns>
        public IEnumerable<Shortcut> GetShortcuts()
        {
            Logger.LogEntry();
            var dictShortcuts = new List<Shortcut>();
            try
            {
                // Non-App-V documents return an empty list rather than null.
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return dictShortcuts;
                }
                // Reuses m_xElApplications to hold the Extensions element, which GetApplications'
                // out parameter may later return.
                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Extensions");
                if (m_xElApplications != null)
                {
                    IEnumerable<XElement> xElShortcutNames =
                        m_xElApplications.Elements(m_xmlns_appv + "Extension").
                        Select(el => el);
                    // Every Extension is scanned regardless of its Category, and only its Shortcut
                    // children are read; unlike the other shortcut queries, an Extension without a
                    // Category attribute is tolerated here.
                    foreach (XElement xElShortcutName in xElShortcutNames)
                    {
                        IEnumerable<XElement> xElAppvShortcutExtension =
                          xElShortcutName.Elements(m_xmlns_appv + "Shortcut");

                        if (null != xElAppvShortcutExtension)
                        {
                            foreach (XElement sc in xElAppvShortcutExtension)
                            {
                                XElement file = sc.Element(m_xmlns_appv + "File");
                                XElement target = sc.Element(m_xmlns_appv + "Target");
                                XElement iconPath = sc.Element(m_xmlns_appv + "Icon");
                                XElement args = sc.Element(m_xmlns_appv + "Arguments");
                                XElement workingDir = sc.Element(m_xmlns_appv + "WorkingDirectory");
                                XElement showCmd = sc.Element(m_xmlns_appv + "ShowCommand");
                                XElement appId = sc.Element(m_xmlns_appv + "ApplicationId");
                                string filePath = file == null ? string.Empty : file.Value;
                                string targetPath = target == null ? string.Empty : target.Value;
                                string iconPathValue = iconPath == null ? string.Empty : iconPath.Value;
                                string argValue = args == null ? string.Empty : args.Value;
                                string workingDirValue =
                                    workingDir == null ? string.Empty : workingDir.Value;
                                string showCmdValue = showCmd == null ? string.Empty : showCmd.Value;
                                // A shortcut without ApplicationId falls back to its Target path,
                                // so shortcuts to the same executable share an application id.
                                string appIdValue = appId == null ? targetPath : appId.Value;
                                var readableFileName = new Shortcut(filePath, targetPath, iconPathValue, argValue, workingDirValue,
                                    showCmdValue, appIdValue);
                                dictShortcuts.Add(readableFileName);

                            }
                        }
                    }
                }
                // Duplicates are removed using Shortcut's own equality.
                return dictShortcuts.Distinct();

            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading applications", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading applications", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            // Reached only after a caught exception; shortcuts collected before the failure are
            // discarded.
            return Enumerable.Empty<Shortcut>();
        }

        /// <summary>
        /// Returns the full path from the <example>"C:\Program Files (x86)\Microsoft Office\Office14\EXCEL.EXE" </example>
        /// In the Deployment Configuration File
        /// </summary>
        /// <param name="applicationId"></param>
        /// <returns>"C:\Program Files (x86)\Microsoft Office\Office14\EXCEL.EXE"</returns>
        public string GetTargetPath(string applicationId)
        {
            Logger.LogEntry();
            try
            {
                // App-V manifests give the Target element and Appx manifests the Executable
                // attribute; both are returned as stored, without path conversion, and ids are
                // compared case-sensitively.
                if (m_xmlType == AppVXmlType.AppVManifest)
                {

                    m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                    IEnumerable<XElement> xElAppvApplications =
                        m_xElApplications.Elements(m_xmlns_appv + "Application").
                        Select(el => el);
                    if (xElAppvApplications == null)
                    {
                        return null;
                    }
                    foreach (XElement xElAppvApplication in xElAppvApplications)
                    {
                        XAttribute id = xElAppvApplication.Attribute("Id");
                        XElement targetPath = xElAppvApplication.Element
                                              (m_xmlns_appv + "Target");
                        // App-V applications missing Id or Target are skipped, whereas in the Appx
                        // branch a missing Id or Executable throws NullReferenceException and the
                        // method returns null.
                        if ((id == null) || (targetPath == null))
                        {
                            continue;
                        }
                        if (id.Value.Equals(applicationId))
                        {
                            return targetPath.Value;
                        }
                    }
                }
                else if (m_xmlType == AppVXmlType.AppxManifest)
                {
                    m_xElApplications = m_xElPackage.Element(m_xmlns_appx + "Applications");
                    IEnumerable<XElement> xElAppxApplications =
                        m_xElApplications.Elements(m_xmlns_appx + "Application").
                        Select(el => el);
                    if (xElAppxApplications == null)
                    {
                        return null;
                    }
                    foreach (XElement xElAppxApplication in xElAppxApplications)
                    {
                        if (xElAppxApplication.Attribute("Id").Value.Equals(applicationId))
                        {
                            return xElAppxApplication.Attribute("Executable").Value;

                        }
                    }

                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading applications", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading applications", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return null;
        }

        //Obtaining this from userConfig.xml
        public string[] GetDisabledApps()
        {
            Logger.LogEntry();
            try
            {
                // Enabled flags live in deployment and user configurations; for a deployment
                // configuration the Applications element is read from its UserConfiguration child.
                if ((m_xmlType != AppVXmlType.DeploymentConfig) && (m_xmlType != AppVXmlType.UserConfig))
                {
                    return null;
                }

                // A missing Applications element returns null here; GetEnabledApps reaches the
                // same result through the caught NullReferenceException.
                m_xElApplications = m_xElUserConfiguration.Element(m_xmlns + "Applications");
                if (m_xElApplications == null)
                {
                    return null;
                }
                IEnumerable<XElement> xElAppvApplications =
                m_xElApplications.Elements(m_xmlns + "Application").
                Select(el => el);
                if (!xElAppvApplications.Any())
                {
                    return null;
                }
                var appList = new List<string>();
                foreach (XElement xElAppvApplication in xElAppvApplications)
                {
                    XAttribute id = xElAppvApplication.Attribute("Id");
                    XAttribute enabled = xElAppvApplication.Attribute("Enabled");
                    // Applications without an Enabled attribute appear in neither the disabled nor
                    // the enabled list.
                    if ((enabled != null) && (id != null))
                    {
                        if (enabled.Value.Equals("false", StringComparison.OrdinalIgnoreCase))
                        {
                            appList.Add(id.Value);
                        }
                    }
                }
                // An empty result is returned as null, so callers test for null rather than for
                // length zero.
                return appList.Any() ? appList.ToArray() : null;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading applications", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading applications", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return null;
        }

        //Obtaining this from userConfig.xml
        public string[] GetEnabledApps()
        {
            Logger.LogEntry();
            try
            {
                if ((m_xmlType != AppVXmlType.DeploymentConfig) && (m_xmlType != AppVXmlType.UserConfig))
                {
                    return null;
                }

                // There is no null check for Applications here, so a configuration without it
                // throws NullReferenceException, which is logged and turned into null.
                m_xElApplications = m_xElUserConfiguration.Element(m_xmlns + "Applications");
                IEnumerable<XElement> xElAppvApplications =
                m_xElApplications.Elements(m_xmlns + "Application").
                Select(el => el);
                if (!xElAppvApplications.Any())
                {
                    return null;
                }
                var appList = new List<string>();
                foreach (XElement xElAppvApplication in xElAppvApplications)
                {
                    XAttribute id = xElAppvApplication.Attribute("Id");
                    XAttribute enabled = xElAppvApplication.Attribute("Enabled");
                    if ((enabled != null) && (id != null))
                    {
                        // Only "true", in any case, counts as enabled, so an Enabled value other
                        // than "true" or "false" leaves the application out of both lists.
                        if (enabled.Value.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            appList.Add(id.Value);
                        }
                    }
                }
                return appList.Any() ? appList.ToArray() : null;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference exception occurred while reading applications", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading applications", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return null;
        }

        /// <summary>
        /// Retrieves the package Guid for an appx manifest xml file!
        /// </summary>
        /// <returns></returns>
        public string PackageGuid
        {
            get
            {
                // PackageId is captured only for App-V manifests, so other document types return
                // null.
                if (m_packageId != null)
                {
                    return m_packageId.Value;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the App-V VersionId attribute, which is set only for App-V manifests.
        /// </summary>
        public string PackageVersionGuid
        {
            get
            {
                if (m_packageVersionId != null)
                {
                    return m_packageVersionId.Value;
                }
                return null;
            }
        }

        public string PackageVersion
        {
            get
            {
                // Version is captured for both App-V and Appx manifests, from the unqualified
                // Identity attribute.
                if (m_PackageVersion != null)
                {
                    return m_PackageVersion.Value;
                }
                return null;
            }
        }
        public string PackagePublisher
        {
            get
            {
                // Publisher is captured only for Appx manifests.
                if (m_packagePublisher != null)
                {
                    return m_packagePublisher.Value;
                }
                return null;
            }
        }

        public string PackageName
        {
            get
            {
                // Holds the Appx Identity Name or the FlexApp Package DisplayName, depending on
                // the document type.
                if (m_packageName != null)
                {
                    return m_packageName.Value;
                }
                return null;
            }
        }

        //Outputs the xml data for debugging purposes
        public override string ToString()
        {
            // Serializes the document as parsed, after any unwrapping of a string-wrapped payload,
            // not the raw stream text.
            return m_xDoc.ToString();
        }

        public Dictionary<string, string> PackageProperties()
        {
            Logger.LogEntry();
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return null;
                }
                var packageProperties = new Dictionary<string, string>();
                // Properties is looked up in m_xmlns, the appx 2010 namespace, not in the App-V
                // namespace that matched during construction; a manifest without it yields an
                // empty dictionary.
                XElement xElProperties = m_xElPackage.Element(m_xmlns + "Properties");
                if (xElProperties != null)
                {
                    IEnumerable<XElement> properties =
                           xElProperties.Elements().
                           Select(el => el);
                    foreach (var property in properties)
                    {
                        // Keys are local names, so namespaced children with the same local name
                        // collide and Add throws ArgumentException, which neither handler catches.
                        packageProperties.Add(property.Name.LocalName, property.Value);
                    }
                }
                return packageProperties;

            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(" Null Reference exception occurred while reading properties", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Reference exception occurred while reading properties", ex);
            }
            finally
            {
                Logger.LogExit();
            }
            return null;
        }
    }
}
