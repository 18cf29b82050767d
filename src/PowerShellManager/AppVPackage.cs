using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Launch settings for one application of a package. Everything is stored as given except
    /// TargetInPackage, which is parsed from text.
    /// </summary>
    public class LauncherArg
    {
        public string AppId { get; set; }
        //Package 'GUID_HexId'
        public string PackageId { get; set; }
        public string AppVPublishingServer { get; set; }
        public string Args { get; set; }
        public string SeqLoc { get; set; }
        public bool TargetInPackage { get; set; }

        public LauncherArg(string appId, string packageId, string appVPublishingServer,string seqLocation, string targetInPackage, string args)
        {
            Logger.LogEntry(".ctor");
            AppId = appId;
            PackageId = packageId;
            AppVPublishingServer = appVPublishingServer;
            SeqLoc = seqLocation;
            Args = args;
            bool targetInPkg;
            // Accepts only "true" or "false", ignoring case and surrounding whitespace. Any other
            // text, or null, leaves TargetInPackage at its default of false without raising an
            // error.
            if (Boolean.TryParse(targetInPackage,out targetInPkg))
            {
                TargetInPackage = targetInPkg;
            }
            Logger.LogExit(".ctor");
        }
    }


    /// <summary>
    /// Result of AppVServerApplication.GetRequestedData. Only fields whose flags were requested are
    /// filled; the rest stay null or default. TargetInPackage is the exception: it is always
    /// filled, whatever was requested.
    /// </summary>
    public class AppVAppData
    {
        public string Name { get; set; }

        public IEnumerable<string> Users { get; set; }
        public AppFta[] Ftas { get; set; }
        public IEnumerable<byte> Icon { get; set; }
        public string WorkingDir { get; set; }
        public string PackageName { get; set; }
        public string Args { get; set; }
        public string Version { get; set; }
        public string PackageVersion { get; set; }
        public string PackageVersionGuid { get; set; }
        public string ExecPath { get; set; }
        public string SeqLoc { get; set; }
        public bool TargetInPackage { get; set; }

        public string PackageDescription { get; set; }
    }

    public class AppVPackageBase
    {
        #region instance variables

        /// <summary>
        /// Keyed by user group name. Each group can hold only one config, because AddUserConfig
        /// uses Add, which rejects a duplicate key.
        /// </summary>
        private readonly Dictionary<string, PkgUserConfig> _pkgUserConfig;
        #endregion

        #region properties
        public PkgDeploymentConfig PkgDeploymentConfig { get; private set; }
        //Instead of Ids  as keys it is appId to application since we will have multiple entries of applications with same appid to differenciate apps from different packages in same publishing server 
        public Dictionary<string, AppVServerApplication> AppIdsApplications { get; private set; }

        #endregion

        #region public methods
        public AppVPackageBase()
        {
            _pkgUserConfig = new Dictionary<string, PkgUserConfig>();
            AppIdsApplications = new Dictionary<string, AppVServerApplication>();
        }

        public string PackageLocation { get; set; }
        public string PackageGuid { get; set; }
        public string VersionGuid { get; set; }
        public string PackageName { get; set; }
        public string Description { get; set; }
        public string PackageVersion { get; set; }

        public bool DeployConfig { get; set; }
        public bool UserConfig { get; set; }
        public Dictionary<string, PkgUserConfig> PkgUserConfig
        {
            get
            {
                return _pkgUserConfig;
            }
        }

        /// <summary>
        /// Returns a new array on each call. The order follows the dictionary's enumeration and is
        /// not guaranteed to be the insertion order.
        /// </summary>
        public AppVServerApplication[] GetApplications()
        {
            return AppIdsApplications.Values.ToArray();
        }
        /// <summary>
        /// Converts the string parameter to the appropriate deployConfig objects and assigns it to corresponding properties
        /// </summary>
        /// <param name="deployConfig"></param>
        /// <returns>true|false indicating if package is edited</returns>
        public bool AddDeploymentConfig(string deployConfig)
        {
            Logger.LogEntry("AddDeploymentConfig");
            try
            {
                // The parsers take a stream, so the text is written into a memory stream first.
                // Disposing the writer also disposes this stream, so the config must be fully read
                // inside the using block.
                Stream inStream = new MemoryStream();
                using (var stream = new StreamWriter(inStream))
                {
                    stream.Write(deployConfig);
                    stream.Flush();
                    // The writer must be flushed before rewinding. Without it the buffered text
                    // may not have reached the stream yet, and the parser would read an empty or
                    // partial document.
                    inStream.Position = 0;
                    // The property is assigned only after parsing succeeds, so a failed parse
                    // leaves any earlier deployment config in place.
                    PkgDeploymentConfig = new PkgDeploymentConfig(inStream);
                    // This method never returns false: every failure surfaces as an exception.
                    return true;
                }
            }
            catch (InvalidConfigFileException e)
            {
                Logger.LogError("Error occurred while reading deploy config stream", e, "AddDeploymentConfig", null);
                throw;
            }
            catch (Exception e)
            {
                // log error
                Logger.LogError("Error occurred while adding deploy config stream", e, "AddDeploymentConfig", null);
                throw new InternalException("Error occurred while adding deploy config stream", e);
            }
            finally { Logger.LogExit("AddDeploymentConfig"); }
        }

        /// <summary>
        /// This function fetches the Ftas which were expected to be in the package.
        /// </summary>
        /// <param name="appId">AppId</param>
        /// <returns>AppFta[], an array of Ftas configured for the app</returns>
        public AppFta[] GetFtas(string appId)
        {
            Logger.LogEntry("GetFtas");
            try
            {
                // Returns null, not an empty array, when no deployment config has been added yet.
                // Callers must handle null Ftas.
                if (PkgDeploymentConfig != null)
                {
                    Logger.LogMessage("Fetching Fta", "GetFtas");
                    return PkgDeploymentConfig.GetFta(appId);
                }
                return null;
            }
            catch (ArgumentNullException e)
            {
                Logger.LogError("Argument Null Exception  occurred ", e, "GetFtas", null);
                throw;
            }
            finally { Logger.LogExit("GetFtas"); }
        }

        /// <summary>
        /// This function fetches the command line arguments which were expected to be in the package in order to make the package work. These are the args which the Admin will send in deployment wizard.
        /// </summary>
        /// <param name="appId">AppId, key to get the command line args</param>
        /// <returns>Cmd Line Args</returns>
        public string GetCmdLineArgs(string appId)
        {
            Logger.LogEntry("GetCmdLineArgs");
            try
            {
                Logger.LogMessage("Fetching Cmd Line Args", "GetCmdLineArgs");
                // Without a deployment config the result is null rather than an empty string.
                if (PkgDeploymentConfig == null)
                {
                    Logger.LogMessage("Package Deployment Config is Null", "GetCmdLineArgs");
                    return null;
                }

                return PkgDeploymentConfig.GetCmdLineArgs(appId);
            }
            finally { Logger.LogExit("GetCmdLineArgs"); }
        }

        /// <summary>
        /// Converts the string parameter to the appropriate userConfig objects and 
        /// assigns it to corresponding properties
        /// </summary>
        /// <param name="userConfig"></param>
        /// <returns>true|false indicating if package is edited</returns>
        public bool AddUserConfig(string userConfig, string userGroup)
        {
            Logger.LogEntry("AddUserConfig");
            try
            {
                Stream inStream = new MemoryStream();
                // Same write, flush and rewind sequence as in AddDeploymentConfig, for the same
                // reasons.
                using(var writer = new StreamWriter(inStream))
                {
                    writer.Write(userConfig);
                    writer.Flush();
                    inStream.Position = 0;
                    var config = new PkgUserConfig(inStream, userGroup);
                    // Add throws if userGroup is null or already has a config. The general catch
                    // below then wraps that in InternalException and keeps the existing entry.
                    PkgUserConfig.Add(userGroup, config);
                    return true;
                }
            }
            catch (InvalidConfigFileException e)
            {
                Logger.LogError("Invalid Config File Exception  occurred.", e, "AddUserConfig", null);
                throw;
            }
            catch (Exception e)
            {
                Logger.LogError("Error occurred while adding user config stream", e, "AddUserConfig", null);
                throw new InternalException("Error occurred while adding user config stream", e);
            }
            finally { Logger.LogExit("AddUserConfig"); }
        }
        #endregion
    }

    /// <summary>
    /// Package as listed on a publishing server. Its applications are created in the constructor
    /// and keep a reference back to this object.
    /// </summary>
    public class AppVServerPackage : AppVPackageBase
    {
        /// <summary>
        /// GetEntitlements looks each of these names up directly in PkgUserConfig. A user name only
        /// picks up a user config when it exactly matches a user group key.
        /// </summary>
        private readonly string[] _users;

        public string PackageKey { get; set; }
        // Package Id
        public string Id { get; set; }

        #region Public Functions

        /// <summary>
        /// Returns the stored array itself, not a copy. Changes made by a caller affect later
        /// GetEntitlements results.
        /// </summary>
        public string[] GetUsers()
        {
            return _users;
        }

        /// <summary>
        /// Constructor for a AppVServerPackage object
        /// </summary>
        /// <param name="packageName">Package Name</param>
        /// <param name="packageGuid">PackageGUID</param>
        /// <param name="versionGuid">VersionGUID</param>
        /// <param name="packageVersion">PackageVersion</param>
        /// <param name="packageId">Package hex id</param>
        /// <param name="packageLocation">file sys path of Package</param>
        /// <param name="appIdsAndNames">Dictionary of ApplicationIds asKeys and Names as AppNames</param>
        /// <param name="packageUsers">privileged users in package</param>
        /// <param name="description">Package description</param>
        public AppVServerPackage(string packageName,
                                                        string packageGuid,
                                                        string versionGuid,
                                                        string packageVersion,
                                                        string packageId,
                                                        string packageLocation,
                                                        Dictionary<string, string> appIdsAndNames,
                                                        string[] packageUsers,
                                                        string description)
        {
            Logger.LogEntry(".ctor");

            try
            {
                PackageName = packageName;
                PackageGuid = packageGuid;
                VersionGuid = versionGuid;
                PackageVersion = packageVersion;
                Id = packageId;
                PackageLocation = packageLocation;
                Description = description;
                _users = packageUsers;
                DeployConfig = false;
                UserConfig = false;

                var builder = new StringBuilder();
                // Key format is packageGuid + "_" + packageId; for example, a guid "G" and id "1F"
                // give "G_1F". A null part contributes nothing, leaving just "_" plus the other
                // part.
                builder.Append(packageGuid).Append('_').Append(packageId);
                PackageKey = builder.ToString();

                // Must be checked before CreateApplications, which enumerates the dictionary.
                if (appIdsAndNames == null)
                {
                    string errorMsg = "Dictionary<> parameters to constructor of AppVServerPackage is null";
                    Logger.LogError(errorMsg, null, ".ctor", null);
                    throw new ArgumentNullException("appIdsAndNames", errorMsg);
                }
                AppIdsApplications.Clear();

                // Must run after PackageName and Description are assigned, because each
                // application copies them from this package in its constructor. Each application
                // gets the same "GUID_HexId" string as PackageKey for its PackageId.
                CreateApplications(builder.ToString(), VersionGuid, PackageVersion, PackageLocation, appIdsAndNames);
                return;
            }
            finally { Logger.LogExit(".ctor"); }
        }
        #endregion


        #region private helper functions
        /// <summary>
        /// Gets the users the app is exposed to, given the deployement config and user config.
        /// App will be shown to the user if atleast one user group is included without exclusion or excluded without inclusion
        /// Exceptional Scenario: There could be a case where no user config is present. In this case then based upon the inclusions exclusion criteria in deploy config it decides what to return.
        /// </summary>
        /// <param name="appId">The handle to the App</param>
        /// <returns>the users the app is exposed to, or null if there are none</returns>
        public IEnumerable<string> GetEntitlements(string appId)
        {
            Logger.LogEntry("GetEntitlements");

            try
            {
                if (PkgDeploymentConfig != null)
                {
                    bool appIdExcludedInDCfg = false;
                    Logger.LogMessage("Fetching  Deploy Config Disabled Apps", "GetEntitlements");
                    string[] appIdsDisabledInDCfg = PkgDeploymentConfig.GetDisabledAppIds();
                    if (appIdsDisabledInDCfg != null)
                    {
                        // Exact, case-sensitive comparison of appId strings.
                        appIdExcludedInDCfg = Array.Exists(appIdsDisabledInDCfg, a => a == appId);
                    }

                    var users = new List<string>();

                    foreach (var user in this._users)
                    {
                        PkgUserConfig userConfig;
                        if (PkgUserConfig.TryGetValue(user, out userConfig))
                        {
                            bool appIdExcludedInUCfg = false;
                            Logger.LogMessage("Fetching User Config Disabled Apps", "GetEntitlements");
                            string[] appIdsDisabledInUCfg = userConfig.GetDisabledAppIds();
                            if (appIdsDisabledInUCfg != null)
                            {
                                appIdExcludedInUCfg = Array.Exists(appIdsDisabledInUCfg, a => a == appId);
                            }
                            bool appIdPresentInUCfg = false;
                            Logger.LogMessage("Fetching User Config Enabled Apps", "GetEntitlements");
                            string[] appIdsEnabledInUCfg = userConfig.GetEnabledAppIds();
                            if (appIdsEnabledInUCfg != null)
                            {
                                appIdPresentInUCfg = Array.Exists(appIdsEnabledInUCfg, a => a == appId);
                            }

                            // Enabled in the user config wins over any disable. Otherwise the app
                            // must be absent from both disabled lists.
                            if (appIdPresentInUCfg || (!appIdExcludedInDCfg && !appIdExcludedInUCfg))
                            {
                                users.Add(user);
                            }
                        }
                        else
                        {
                            //Only the user config is not present we shoudl rely on the deploy config file.
                            if (!appIdExcludedInDCfg)
                            {
                                users.Add(user);
                            }
                        }

                    }
                    return users.Any() ? users : null;
                }
                return null;
            }
            finally { Logger.LogExit("GetEntitlements"); }
        }

        /// <summary>
        /// Creates our Application object from the input
        /// </summary>
        /// <param name="packageKey">Package GUID_HexId</param>
        /// <param name="versionGuid">Version</param>
        /// <param name="packageLocation">Package Location</param>
        /// <param name="appIdsAndNames">Set of Application Ids and Corresponding Names in Package</param>
        protected void CreateApplications(string packageKey, string versionGuid, string packageVersion, 
                                                    string packageLocation, Dictionary<string, string> appIdsAndNames)
        {
            Logger.LogEntry("CreateApplications");

            try
            {
                foreach (var appIdAndName in appIdsAndNames)
                {
                    //Points to the same package object
                    var app = new AppVServerApplication(appIdAndName.Key, appIdAndName.Value, packageLocation, packageKey,
                                                                                versionGuid, packageVersion, this);
                    AppIdsApplications.Add(appIdAndName.Key, app);
                }
                return;
            }
            finally { Logger.LogExit("CreateApplications"); }
        }
        #endregion
    }
}
