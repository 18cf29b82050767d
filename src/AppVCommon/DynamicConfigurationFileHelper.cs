/*
 * Finds the dynamic deployment or user configuration XML for a package whose SourcePath is a local
 * or UNC path or an http(s) URL, and decides whether a cached config file should be replaced by a
 * newer candidate. A lookup first tries files named after the package in its folder, then falls
 * back to a ctxAppVDynamicConfigurations.cfg mapping file found by walking up the folder tree. Web
 * sources are handled by downloading the server's HTML folder listing, reading its links with
 * HtmlAgilityPack and downloading files into temp files. User configs are matched against the
 * current Windows user's SID, user name and directory token groups. The lookup and comparison
 * methods are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Net;
using Obrotro.VirtApp.Studio.PowerShellManager;
using HtmlAgilityPack;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// An instance adds nothing to the lookups; the constructor only hands the script runner to the
    /// base class.
    /// </summary>
    public class DynamicConfigurationFileHelper : PowerShellRunner
        {
           public DynamicConfigurationFileHelper (RunScript runScript) : base (runScript) { }


        /// <summary>
        /// Returns a local path or a full URL of the config file to use, or null when the feature
        /// flag for that file type is off or nothing is found. Any enum value other than
        /// UserConfiguration takes the deployment branch.
        /// </summary>
        public static string GetDynamicConfigFilePathOrDefault(AppVApplication application, DynamicConfigurationFileType dynamicFileType)
        {
            // The details dictionary only goes to the logger with the message; it does not affect
            // the lookup.
            var details = new Dictionary<string, object>()
            {
                {"ApplicationIdentifier", application.ApplicationIdentifier},
                {"PackageGuid", application.PackageGuid},
                {"VersionGuid", application.VersionGuid},
                {"SourcePath", application.SourcePath}
            };
            Logger.LogMessage($"(app={application.ApplicationIdentifier},{dynamicFileType})", true, details, nameof(GetDynamicConfigFilePathOrDefault));

            switch(dynamicFileType)
            {
                case DynamicConfigurationFileType.UserConfiguration:
                    return AppVFeatureSupport.IsFeatureEnabled(AppVFeature.DynamicUserConfigurationFileSupport) ?
                        GetUserConfigFilePathOrDefault(application) : null;
                case DynamicConfigurationFileType.DeploymentConfiguration:
                default:
                    return AppVFeatureSupport.IsFeatureEnabled(AppVFeature.DynamicDeploymentConfigurationFileSupport) ?
                        GetDeploymentConfigFilePathOrDefault(application) :  null;
            }
        }

        /// <summary>
        /// Lookup order for deployment config: web sources go to the listing-based search;
        /// otherwise the file beside the package is tried, then the mapping file.
        /// </summary>
        private static string GetDeploymentConfigFilePathOrDefault(AppVApplication application)
        {
            Logger.LogEntry(nameof(GetDeploymentConfigFilePathOrDefault));
            try
            {
                if (IsWebHosted(application.SourcePath))
                {
                    return GetDeploymentConfigFileUrlOrDefault(application);
                }

                // The package's extension is swapped for the suffix, e.g. C:\Pkgs\Word.appv
                // becomes C:\Pkgs\Word_DeploymentConfig.xml.
                var configFilePath = application.SourcePath.Replace(Path.GetExtension(application.SourcePath), "_DeploymentConfig.xml");
                if (File.Exists(configFilePath))
                {
                    Logger.LogMessage($"DeploymentConfig file found adjacent to package: {configFilePath}", nameof(GetDeploymentConfigFilePathOrDefault));
                    return configFilePath;
                }

                // Reached only when no adjacent file exists; gives the mapping file's path for
                // this package, or null.
                return GetDeploymentConfigFilePathFromMappingFileOrDefault(application);
            }
            finally
            {
                Logger.LogExit(nameof(GetDeploymentConfigFilePathOrDefault));
            }
        }

        /// <summary>
        /// Same search against a web folder: downloads the HTML listing of the folder holding the
        /// package and looks for a link whose visible text is &lt;package&gt;_DeploymentConfig.xml,
        /// ignoring case. A WebException from fetching the listing is logged and yields null
        /// without trying the mapping file.
        /// </summary>
        private static string GetDeploymentConfigFileUrlOrDefault(AppVApplication application)
        {
            Logger.LogEntry(nameof(GetDeploymentConfigFileUrlOrDefault));
            try
            {
                HtmlDocument webDir = GetWebDirectoryDom(application.SourcePath);
                var packageName = Path.GetFileNameWithoutExtension(application.SourcePath);
                // SingleOrDefault expects at most one link with this text; the match is on the
                // link text, while the href supplies the path used in the returned URL.
                var entry = webDir.DocumentNode.SelectNodes("//a")
                    .SingleOrDefault(a => a.InnerText.Equals(string.Format(CultureInfo.InvariantCulture, "{0}_DeploymentConfig.xml", packageName), StringComparison.OrdinalIgnoreCase));

                if (entry != null)
                {
                    Logger.LogMessage($"Deployment Config file found adjacent to package: {entry.Attributes["href"].Value}", nameof(GetDeploymentConfigFileUrlOrDefault));
                    return FormatConfigFileURL(application.SourcePath, entry.Attributes["href"].Value);
                }
                return GetDeploymentConfigFilePathFromMappingFileOrDefault(application);
            }
            catch (WebException web)
            {
                Logger.LogError("Could not read the configuration file Url.", web, nameof(GetDeploymentConfigFileUrlOrDefault));
                return null;
            }
            finally
            {
                Logger.LogExit(nameof(GetDeploymentConfigFileUrlOrDefault));
            }
        }

        /// <summary>
        /// User config precedence on disk: a file naming the current user, then one naming a group
        /// the user belongs to, then the generic &lt;package&gt;_UserConfig.xml, and only then the
        /// mapping file. The mapping file is also used when the folder has no candidate files at
        /// all.
        /// </summary>
        private static string GetUserConfigFilePathOrDefault(AppVApplication application)
        {
            Logger.LogEntry(nameof(GetUserConfigFilePathOrDefault));
            try
            {
                if (IsWebHosted(application.SourcePath))
                {
                    return GetUserConfigFileUrlOrDefault(application);
                }

                // Both come from SourcePath, e.g. C:\Pkgs\Word.appv gives the package name Word
                // and the folder C:\Pkgs.
                var packageName = Path.GetFileNameWithoutExtension(application.SourcePath);
                var directory = new DirectoryInfo(Path.GetDirectoryName(application.SourcePath));
                // The wildcard Word_*UserConfig*.xml narrows the folder to this package's user
                // config files, such as Word_user1_UserConfig.xml or Word_UserConfig.xml.
                var userConfigFiles = directory.GetFiles(string.Format(CultureInfo.InvariantCulture, "{0}_*UserConfig*.xml", packageName));
                // A file matches the user when any underscore-separated token of its name without
                // extension equals the user's SID string or user name, ignoring case;
                // Word_user1_UserConfig splits into Word, user1 and UserConfig, so it matches the
                // user name user1.
                if (userConfigFiles.Any())
                {
                    /*Custom user**/
                    var configFileInfo = userConfigFiles.FirstOrDefault(c =>
                        Path.GetFileNameWithoutExtension(c.Name).Split('_')
                            .Any(t =>
                                t.Equals(WindowsIdentity.GetCurrent().User.Value, StringComparison.OrdinalIgnoreCase)
                                || t.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase)));
                    if (configFileInfo != null)
                    {
                        Logger.LogMessage($"user specific UserConfig file found adjacent to package: {configFileInfo.FullName}", nameof(GetUserConfigFilePathOrDefault));
                        return configFileInfo.FullName;
                    }

                    // Each group is tried against every file before the next group, so the first
                    // group in enumeration order that has a file wins. Group tokens are compared
                    // with the SID string and with the part after the backslash of DOMAIN\Group,
                    // which Path.GetFileName yields as Group.
                    foreach (var group in getCurrentUserGroups())
                    {
                        configFileInfo = userConfigFiles.FirstOrDefault(c =>
                            Path.GetFileNameWithoutExtension(c.Name).Split('_')
                                .Any(t =>
                                    t.Equals(group.Key.Value, StringComparison.OrdinalIgnoreCase)
                                    || t.Equals(Path.GetFileName(group.Value.ToString()), StringComparison.OrdinalIgnoreCase)));
                        if (configFileInfo != null)
                        {
                            Logger.LogMessage($"AD group specific UserConfig file found adjacent to package: {configFileInfo.FullName}", nameof(GetUserConfigFilePathOrDefault));
                            return configFileInfo.FullName;
                        }
                    }

                    /*Generic*/
                    configFileInfo = userConfigFiles.FirstOrDefault(c => c.Name.Equals(string.Format(CultureInfo.InvariantCulture, "{0}_UserConfig.xml", packageName)));
                    // The generic file must equal <package>_UserConfig.xml exactly, and unlike the
                    // wildcard and token tests this comparison is case-sensitive.
                    if (configFileInfo != null)
                    {
                        Logger.LogMessage($"Generic UserConfig file found adjacent to package: {configFileInfo.FullName}", nameof(GetUserConfigFilePathOrDefault));
                        return configFileInfo.FullName;
                    }
                }
                // Reached when no candidate file matched or none existed.
                return GetUserConfigFilePathFromMappingFileOrDefault(application);
            }
            finally
            {
                Logger.LogMessage("Exit Method", nameof(GetUserConfigFilePathOrDefault));
            }
        }

        /// <summary>
        /// Web counterpart of the disk search, over the links of the package folder's listing, with
        /// the same user, group, generic precedence and each href turned into a full URL. A
        /// WebException from the listing is logged and gives null.
        /// </summary>
        private static string GetUserConfigFileUrlOrDefault(AppVApplication application)
        {
            Logger.LogEntry(nameof(GetUserConfigFileUrlOrDefault));
            try
            {
                HtmlDocument webDir = GetWebDirectoryDom(application.SourcePath);
                var packageName = Path.GetFileNameWithoutExtension(application.SourcePath);
                // Candidate links start with the package name (ignoring case), contain UserConfig
                // (case-sensitive) and end in .xml; this is looser than the disk wildcard, as no
                // underscore after the package name is needed. The query is deferred, so each
                // FirstOrDefault below runs the filter again.
                var pickCandidate = webDir.DocumentNode.SelectNodes("//a")
                    .Where(a => a.InnerText.StartsWith(packageName, StringComparison.OrdinalIgnoreCase) &&
                                a.InnerText.Contains("UserConfig") &&
                                Path.GetExtension(a.InnerText).Equals(".xml", StringComparison.OrdinalIgnoreCase));

                if (pickCandidate.Any())
                {
                    /*Custom user**/
                    var entry = pickCandidate.FirstOrDefault(c =>
                        Path.GetFileNameWithoutExtension(c.InnerText).Split('_')
                            .Any(t =>
                                t.Equals(WindowsIdentity.GetCurrent().User.Value, StringComparison.OrdinalIgnoreCase)
                                || t.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase)));
                    if (entry != null)
                    {
                        Logger.LogMessage($"user specific UserConfig file found adjacent to package: {entry.Attributes["href"].Value}", nameof(GetUserConfigFileUrlOrDefault));
                        return FormatConfigFileURL(application.SourcePath, entry.Attributes["href"].Value);
                    }

                    foreach (var group in getCurrentUserGroups())
                    {
                        entry = pickCandidate.FirstOrDefault(c =>
                            Path.GetFileNameWithoutExtension(c.InnerText).Split('_')
                                .Any(t =>
                                    t.Equals(group.Key.Value, StringComparison.OrdinalIgnoreCase)
                                    || t.Equals(Path.GetFileName(group.Value.ToString()), StringComparison.OrdinalIgnoreCase)));
                        if (entry != null)
                        {
                            Logger.LogMessage($"AD group specific UserConfig file found adjacent to package: {entry.Attributes["href"].Value}", nameof(GetUserConfigFileUrlOrDefault));
                            return FormatConfigFileURL(application.SourcePath, entry.Attributes["href"].Value);
                        }
                    }

                    /*Generic*/
                    entry = pickCandidate.FirstOrDefault(c => c.InnerText.Equals(string.Format(CultureInfo.InvariantCulture, "{0}_UserConfig.xml", packageName)));
                    // As on disk, the generic link text must equal <package>_UserConfig.xml
                    // exactly, case included.
                    if (entry != null)
                    {
                        Logger.LogMessage($"Generic UserConfig file found adjacent to package: {entry.Attributes["href"].Value}", nameof(GetUserConfigFileUrlOrDefault));
                        return FormatConfigFileURL(application.SourcePath, entry.Attributes["href"].Value);
                    }
                }

                // The mapping-file search for a web source starts from the package's folder URL.
                return GetUserConfigFilePathFromMappingFileOrDefault(application);
            }
            catch (WebException web)
            {
                Logger.LogError("Could not read the configuration file Url.", web, nameof(GetUserConfigFileUrlOrDefault));
                return null;
            }
            finally
            {
                Logger.LogMessage("Exit Method", nameof(GetUserConfigFileUrlOrDefault));
            }
        }

        private static string  FormatConfigFileURL(string sourceUrl, string configFileUrl)
        {
            var sourcePath = new Uri(sourceUrl);
            return string.Format(CultureInfo.InvariantCulture,
                "{0}://{1}:{2}{3}", sourcePath.Scheme, sourcePath.Host, sourcePath.Port, configFileUrl);
        }

        /// <summary>
        /// Walks the mapping entries in file order and returns the path of the first entry that
        /// names this package's GUID, carries a user name or SID, and matches the current user.
        /// Within one entry the tests run as user SID, user name, group SID, then group name; an
        /// entry that fails all four is skipped.
        /// </summary>
        private static string GetUserConfigFilePathFromMappingFileOrDefault(AppVApplication application)
        {
            Logger.LogEntry(nameof(GetUserConfigFilePathFromMappingFileOrDefault));
            FileInfo mappingFile = null;
            try
            {
                mappingFile = GetDynamicConfigMappingFileOrDefault(application.SourcePath.Replace(Path.GetFileName(application.SourcePath), string.Empty));
                if (mappingFile == null)
                {
                    return null;
                }

                var uniqualizeMappings = ReadDynamicConfigMappingFileEntries(mappingFile);
                for (var i = 0; i < uniqualizeMappings.Count; i++)
                {
                    // Groups that took no part give null, while groups that matched no text give
                    // an empty string, which is why the tests below use IsNullOrEmpty. Trim also
                    // drops the carriage return that .* keeps at the end of a line in a CRLF file.
                    string packageId = uniqualizeMappings[i].Groups["PackageGuid"].Success ? uniqualizeMappings[i].Groups["PackageGuid"].Value.Trim() : null;
                    string name = uniqualizeMappings[i].Groups["Name"].Success ? uniqualizeMappings[i].Groups["Name"].Value.Trim() : null;
                    string sid = uniqualizeMappings[i].Groups["Sid"].Success ? uniqualizeMappings[i].Groups["Sid"].Value.Trim() : null;
                    string path = uniqualizeMappings[i].Groups["Path"].Success ? uniqualizeMappings[i].Groups["Path"].Value.Trim() : null;
                    // Both GUIDs go through new Guid, so hyphenated and unhyphenated forms of the
                    // same value, in any letter case, compare equal.
                    if (!string.IsNullOrEmpty(packageId) && new Guid(packageId).Equals(new Guid(application.PackageGuid)) && (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(sid)))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found suitable entry to use:'{0}' as it matches the package guid '{1}'", uniqualizeMappings[i].Value, application.PackageGuid), nameof(GetUserConfigFilePathFromMappingFileOrDefault));
                        if (!string.IsNullOrEmpty(sid) && sid.Equals(WindowsIdentity.GetCurrent().User.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The current user successfully matched user sid: {0} using path: {1}", sid, path), nameof(GetUserConfigFilePathFromMappingFileOrDefault));
                            return path;
                        }
                        
                        if (!string.IsNullOrEmpty(name) && name.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The current user successfully matched username: {0} using path: {1}", name, path), nameof(GetUserConfigFilePathFromMappingFileOrDefault));
                            return path;
                        }

                        // The group tests call getCurrentUserGroups afresh, so each entry that
                        // reaches them can cause up to two directory queries. A SID entry matches
                        // when it equals the string form of any token group SID.
                        if (!string.IsNullOrEmpty(sid) && getCurrentUserGroups().Keys.Select(k => k.ToString()).Any(s => sid.Equals(s, StringComparison.OrdinalIgnoreCase)))
                        {
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The current user successfully matched group sid: {0} using path: {1}", sid, path), nameof(GetUserConfigFilePathFromMappingFileOrDefault));
                            return path;
                        }

                        // The regex keeps the text after the last backslash of the account name,
                        // e.g. DOMAIN\Group becomes Group; a name without a backslash is left as
                        // is.
                        if (!string.IsNullOrEmpty(name) && getCurrentUserGroups().Values.Select(v => Regex.Replace(v.ToString(), @".*\\(.*)", @"$1")).Any(n => name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                        {
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The current user successfully matched group name: {0} using path: {1}", name, path), nameof(GetUserConfigFilePathFromMappingFileOrDefault));
                            return path;
                        }
                    }
                }

                Logger.LogMessage("No matching user configuration mapping was found", nameof(GetUserConfigFilePathFromMappingFileOrDefault));
                return null;
            }
            finally
            {
                // A mapping file lying directly in the temp folder is treated as a copy downloaded
                // by the web branch and deleted; a failed delete is logged and does not change the
                // result.
                if (mappingFile != null && mappingFile.Directory.FullName.Equals(Path.TrimEndingDirectorySeparator(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        mappingFile.Delete();
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(string.Format(CultureInfo.InvariantCulture, "An exeption was ignored whilst deleting temporary file:'{0}'.", mappingFile.FullName), e, nameof(GetUserConfigFilePathFromMappingFileOrDefault));
                    }
                }
                Logger.LogExit("Exit Method");
            }
        }

        /// <summary>
        /// Deployment mappings are entries with the package GUID and neither a name nor a SID, i.e.
        /// lines like &lt;guid&gt;:&lt;path&gt;; the first such entry's path is returned as
        /// written, with no existence check.
        /// </summary>
        private static string GetDeploymentConfigFilePathFromMappingFileOrDefault(AppVApplication application)
        {
            Logger.LogEntry("Entering Method");
            FileInfo mappingFile = null;
            try
            {
                mappingFile = GetDynamicConfigMappingFileOrDefault(application.SourcePath.Replace(Path.GetFileName(application.SourcePath),string.Empty));
                if (mappingFile == null)
                {
                    return null;
                }

                var uniqualizeMappings = ReadDynamicConfigMappingFileEntries(mappingFile); 
                for (var i = 0; i < uniqualizeMappings.Count; i++)
                {
                    string packageId = uniqualizeMappings[i].Groups["PackageGuid"].Success ? uniqualizeMappings[i].Groups["PackageGuid"].Value.Trim() : null;
                    string name = uniqualizeMappings[i].Groups["Name"].Success ? uniqualizeMappings[i].Groups["Name"].Value.Trim() : null;
                    string sid = uniqualizeMappings[i].Groups["Sid"].Success ? uniqualizeMappings[i].Groups["Sid"].Value.Trim() : null;
                    string path = uniqualizeMappings[i].Groups["Path"].Success ? uniqualizeMappings[i].Groups["Path"].Value.Trim() : null;
                    if (!string.IsNullOrEmpty(packageId) && new Guid(packageId).Equals(new Guid(application.PackageGuid)) && string.IsNullOrEmpty(name) && string.IsNullOrEmpty(sid))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found suitable entry to use:'{0}' as it matches the package guid '{1}'", uniqualizeMappings[i].Value, application.PackageGuid), nameof(GetDeploymentConfigFilePathFromMappingFileOrDefault));
                        return path;
                    }
                }

                Logger.LogMessage("No matching user configuration mapping was found", nameof(GetDeploymentConfigFilePathFromMappingFileOrDefault));
                return null;
            }
            finally
            {
                // Same temp-copy clean-up as in the user variant.
                if(mappingFile != null && mappingFile.Directory.FullName.Equals(Path.TrimEndingDirectorySeparator(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        mappingFile.Delete();
                    }
                    catch(Exception e)
                    {
                        Logger.LogError(string.Format(CultureInfo.InvariantCulture, "An exeption was ignored whilst deleting temporary file:'{0}'.", mappingFile.FullName), e, nameof(GetDeploymentConfigFilePathFromMappingFileOrDefault));
                    }
                }
                Logger.LogExit(nameof(GetDeploymentConfigFilePathFromMappingFileOrDefault));
            }
        }

        /// <summary>
        /// Looks for ctxAppVDynamicConfigurations.cfg starting at the package folder and climbing
        /// through each parent to the root, returning the first one found; web folders go to the
        /// listing-based search.
        /// </summary>
        private static FileInfo GetDynamicConfigMappingFileOrDefault(string packageDiectoryPath)
        {
            Logger.LogEntry(nameof(GetDynamicConfigMappingFileOrDefault));
            try
            {
                if(IsWebHosted(packageDiectoryPath))
                {
                    return GetDynamicConfigMappingFileFromUrlOrDefault(packageDiectoryPath);
                }

                var mappingFile = new FileInfo(Path.Combine(packageDiectoryPath, "ctxAppVDynamicConfigurations.cfg"));
                var dir = new DirectoryInfo(packageDiectoryPath);
                // Example: for C:\Pkgs\Apps\ the loop checks C:\Pkgs\Apps, C:\Pkgs, then C:\, and
                // stops once Parent returns null at the root.
                do
                {
                    mappingFile =  new FileInfo(Path.Combine(dir.FullName, "ctxAppVDynamicConfigurations.cfg"));
                    if(mappingFile.Exists)
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found DynamicConfiguration mapping file: {0}", mappingFile.FullName), nameof(GetDynamicConfigMappingFileOrDefault));
                        return mappingFile;
                    }
                    dir = dir.Parent;
                } while(dir != null);

                Logger.LogMessage("No DynamicConfiguration mapping file was found", nameof(GetDynamicConfigMappingFileOrDefault));
                return null;
            }
            finally
            {
                Logger.LogExit(nameof(GetDynamicConfigMappingFileOrDefault));
            }
        }

        /// <summary>
        /// Web form of the upward search: finds the mapping file's link in the folder listing,
        /// downloads it into a new temp file and returns that file, which the callers delete.
        /// Without that link it follows the listing's [To Parent Directory] link recursively,
        /// ending at the first listing that has neither link.
        /// </summary>
        private static FileInfo GetDynamicConfigMappingFileFromUrlOrDefault(string packageDirectoryUrl)
        {
            Logger.LogEntry(nameof(GetDynamicConfigMappingFileFromUrlOrDefault));
            try
            {
                HtmlDocument webDir = GetWebDirectoryDom(packageDirectoryUrl);
                var anchors = webDir.DocumentNode.SelectNodes("//a");
                // SelectNodes gives null rather than an empty collection when the listing has no
                // links.
                if (anchors == null)
                {
                    return null;
                }

                var entry = anchors.FirstOrDefault(a => a.InnerText.Equals("ctxAppVDynamicConfigurations.cfg", StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    // GetTempFileName creates an empty file in the temp folder that DownloadFile
                    // then overwrites; that location is what lets the callers' finally blocks
                    // recognise and delete it.
                    var temp = Path.GetTempFileName();
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "DynamicConfiguration mapping file found at: {0}", entry.Attributes["href"].Value), nameof(GetDynamicConfigMappingFileFromUrlOrDefault));
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.DownloadFile(FormatConfigFileURL(packageDirectoryUrl, entry.Attributes["href"].Value), temp);
                    }
                    return new FileInfo(temp);
                }

                var previousDir = anchors.FirstOrDefault(a => a.InnerText.Equals("[To Parent Directory]", StringComparison.OrdinalIgnoreCase));
                if (previousDir != null)
                {
                    return GetDynamicConfigMappingFileFromUrlOrDefault(FormatConfigFileURL(packageDirectoryUrl, previousDir.Attributes["href"].Value));
                }
                Logger.LogMessage("No DynamicConfiguration mapping file was found", nameof(GetDynamicConfigMappingFileFromUrlOrDefault));
                return null;
            }
            catch (WebException web)
            {
                // A failure to list or download at any level is logged and ends the whole search
                // with null.
                Logger.LogError("Could not read the mapping file Url.", web, nameof(GetDynamicConfigMappingFileFromUrlOrDefault));
                return null;
            }
            finally
            {
                Logger.LogExit(nameof(GetDynamicConfigMappingFileFromUrlOrDefault));
            }
        }

        /// <summary>
        /// Reads the whole mapping file and returns every regex match in it; the pattern is not
        /// anchored to line starts, so any text that fits it counts as an entry.
        /// </summary>
        private static MatchCollection ReadDynamicConfigMappingFileEntries(FileInfo mappingFile)
        {
            Logger.LogMessage("Entering Method", nameof(ReadDynamicConfigMappingFileEntries));
            try
            {
                var text = string.Empty;
                using (var sr = mappingFile.OpenText())
                {
                    text = sr.ReadToEnd();
                }

                MatchCollection entryPairs;
                /*Regex explained:
                  1) Pkg:path
                  2) Pkg_Name pair:path
                  3) Pkg_Sid pair:path*/
                var regex = new Regex(@"(?<PackageGuid>[0-9A-Fa-f]{8}[-]?(?:[0-9A-Fa-f]{4}[-]?){3}[0-9A-Fa-f]{12})_?(?<Name>\w*[\s]?\w*)?(?<Sid>|S-\d-\d+-(\d+-){1,14}\d+)?\s*:\s*(?<Path>.*)");
                entryPairs = regex.Matches(text);

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Entries found in mapping file: {0}", entryPairs.Count), nameof(ReadDynamicConfigMappingFileEntries));
                return entryPairs;
            }
            finally
            {
                Logger.LogExit(nameof(ReadDynamicConfigMappingFileEntries));
            }
        }    
        

        /// <summary>
        /// Finds the user object whose sAMAccountName equals Environment.UserName, loads its
        /// tokenGroups and translates each binary SID to an account name. SIDs that fail to
        /// translate are skipped; any other failure, such as no user being found, returns the
        /// groups gathered so far, possibly none.
        /// </summary>
        private static Dictionary<SecurityIdentifier, NTAccount> getCurrentUserGroups()
        {
            var groups = new Dictionary<SecurityIdentifier, NTAccount>();
            try
            {
                Logger.LogEntry(nameof(getCurrentUserGroups));
                using (DirectorySearcher dirSearcher = new DirectorySearcher() { Filter = string.Format(CultureInfo.CurrentCulture, "(&(objectClass=user)(sAMAccountName={0}))", Environment.UserName) })
                {
                    var user = dirSearcher.FindOne().GetDirectoryEntry();
                    // tokenGroups is computed on request, so it must be named in RefreshCache
                    // before Properties exposes it.
                    user.RefreshCache(new string[] { "tokenGroups" });
                    for (var c = 0; c < user.Properties["tokenGroups"].Count; c++)
                    {
                        // Each value is a binary SID, read from offset 0.
                        var sid = new SecurityIdentifier((byte[])user.Properties["tokenGroups"][c], 0);
                        try
                        {
                            NTAccount ntAccount = (NTAccount)sid.Translate(typeof(NTAccount));
                            groups.Add(sid, ntAccount);
                        }
                        catch (Exception e)
                        {
                            Logger.LogError("An exception was caught and ignored", e, nameof(getCurrentUserGroups));
                        }
                    }

                    return groups;
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Unable to enumerae User Groups", e, nameof(getCurrentUserGroups));
                return groups;
            }
            finally
            {
                Logger.LogExit(nameof(getCurrentUserGroups));
            }
        }

        /// <summary>
        /// Determine whether the mapping file config file has changed to see if we need to update the server config file.
        /// </summary>
        /// <param name="existing">Current server config file.</param>
        /// <param name="candidateFilePath">Mapping file candidate to overwrite the server config file.</param>
        /// <param name="candidate">File collected using the file path of the mapping candiate.</param>
        /// <returns>true when the candidate file was written later than the existing file.</returns>
        public static bool ConfigNeedsUpdating(FileSystemInfo existing, string candidateFilePath, out FileSystemInfo candidate)
        {
            try
            {
                Logger.LogEntry(nameof(ConfigNeedsUpdating));
                candidate = null;
                // With no candidate path, candidate stays null and the final comparison returns
                // true whenever the existing file exists.
                if (!string.IsNullOrEmpty(candidateFilePath))
                {
                    // A missing existing file always needs the candidate: it is fetched,
                    // downloaded if web hosted, and true is returned.
                    if (existing == null || !existing.Exists)
                    {
                        candidate = FetchConfigFileOrDefault(candidateFilePath);
                        return true;
                    }

                    // For a web candidate, the listing's timestamp is compared, and the file is
                    // downloaded only when it is newer.
                    if (IsWebHosted(candidateFilePath))
                    {
                        try
                        {
                            var webDir = GetWebDirectoryDom(candidateFilePath);

                            var entry = webDir.DocumentNode.SelectNodes("//a")
                                .SingleOrDefault(a => a.InnerText.Equals(Path.GetFileName(candidateFilePath), StringComparison.OrdinalIgnoreCase));
                            if (entry != null)
                            {
                                // The listing text before the link holds the timestamp followed by
                                // other columns; the loop trims one character at a time from the
                                // end until DateTime.TryParse, using the current culture, accepts
                                // the prefix. If no prefix parses, temp ends as DateTime.MinValue
                                // and the result is false.
                                var dateCandidate = entry.PreviousSibling.InnerText;
                                DateTime temp = DateTime.MinValue;
                                for (var i = dateCandidate.Length; i > 0; i--)
                                {
                                    if (DateTime.TryParse(dateCandidate.Substring(0, i), out temp))
                                    {
                                        break;
                                    }
                                }

                                // The parsed time has an unspecified kind, so ToUniversalTime
                                // treats it as this machine's local time.
                                if (existing.LastWriteTimeUtc < temp.ToUniversalTime())
                                {
                                    candidate = DownloadConfigFile(new Uri(candidateFilePath));
                                    return true;
                                }
                                return false;
                            }
                        }
                        catch (WebException web)
                        {
                            Logger.LogError("Could not read the mapping file Url.", web, nameof(ConfigNeedsUpdating));
                            return false;
                        }
                    }
                    else
                    {
                        // A local candidate is only wrapped; the comparison below checks its
                        // existence and write time.
                        candidate = new FileInfo(candidateFilePath);
                    }
                }

                // Reached for local candidates, and for web candidates whose link is missing from
                // the listing, where candidate is still null.
                return ConfigNeedsUpdating(existing, candidate);
            }
            finally
            {
                Logger.LogExit(nameof(ConfigNeedsUpdating));
            }
        }

        /// <summary>
        /// Gets the config file at the given path, downloading it to a temporary file when it is web hosted.
        /// </summary>
        /// <param name="configFilePath">Path or Url of the config file.</param>
        /// <returns>The config file, or null when no path is given.</returns>
        public static FileSystemInfo FetchConfigFileOrDefault(string configFilePath)
        {
            if(string.IsNullOrEmpty(configFilePath))
            {
                return null;
            }
            // Building the Uri first means a relative path throws UriFormatException here before
            // any file is touched.
            Uri mappingCandidateUri = new Uri(configFilePath);

            if (!IsWebHosted(configFilePath))
            {
                return new FileInfo(configFilePath);
            }
            return DownloadConfigFile(mappingCandidateUri);
        }

        /// <summary>
        /// Downloads into a fresh temp file; the caller owns the returned file and nothing here
        /// deletes it.
        /// </summary>
        private static FileSystemInfo DownloadConfigFile(Uri configFileUri)
        {
            var mappingCandidateTempFilePath = Path.GetTempFileName();
            using (WebClient webClient = new WebClient())
            {
                webClient.DownloadFile(configFileUri, mappingCandidateTempFilePath);
            }
            return new FileInfo(mappingCandidateTempFilePath);
        }

        /// <summary>
        /// Decides by Uri scheme alone: http and https are web sources, while local and UNC paths
        /// parse with the file scheme. The string must be an absolute path or URL, or the Uri
        /// constructor throws.
        /// </summary>
        private static bool IsWebHosted(string configFilePath)
        {
            var sourceUri = new Uri(configFilePath);
            return (sourceUri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                    || sourceUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Treats missing files as absent, then gives false when neither exists, true when exactly
        /// one exists, and otherwise true only when the candidate was written later. Example:
        /// existing written at 10:00 UTC and candidate at 10:05 UTC gives true; equal times give
        /// false.
        /// </summary>
        private static bool ConfigNeedsUpdating(FileSystemInfo existing, FileSystemInfo candidate)
        {
            if (existing != null && !existing.Exists)
            {
                existing = null;
            }

            if (candidate != null && !candidate.Exists)
            {
                candidate = null;
            }

            if ((existing ?? candidate) == null)
            {
                return false;
            }

            // XOR is true when exactly one of the two is absent; past this point both are present.
            if (existing == null ^ candidate == null)
            {
                return true;
            }

            if (existing.LastWriteTimeUtc < candidate.LastWriteTimeUtc)
            {
                return true;
            }

            return false;
        }

        private static HtmlDocument GetWebDirectoryDom(string url)
        {
            string webDir;
            if (Path.HasExtension(url))
            {
                var packageName = Path.GetFileName(url);
                webDir = url.Replace(packageName, string.Empty);
            }
            else
            {
                webDir = url;
            }

            byte[] data = null;
            using (WebClient webClient = new WebClient())
            {
                data = webClient.DownloadData(webDir);
            }

            // The response bytes are decoded as UTF-8 whatever charset the server declares.
            var htmlString =  System.Text.Encoding.UTF8.GetString(data);
            HtmlDocument webDirHtml = new HtmlDocument();
            webDirHtml.LoadHtml(htmlString);
            return webDirHtml;
        }
    }
}
