using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// One application inside a server package. Data is loaded on demand per flag and cached in
    /// this object's properties.
    /// </summary>
    public class AppVServerApplication
    {
        /// <summary>
        /// Each flag is a distinct power of two so flags can be OR-ed into a request and into
        /// m_DataFetched. A new flag must take an unused bit, for example 16384.
        /// </summary>
        private const int FtaFlag = 1;
        private const int IconFlag = 2;
        private const int CmdLineArgFlag = 4;
        private const int SeqLocFlag = 8;
        private const int UsersFlag = 16;
        private const int PkgNameFlag = 32;
        private const int WorkingDirFlag = 64;
        private const int VersionFlag = 128;
        private const int ExecPathFlag = 256;
        private const int NameFlag = 512;
        private const int TargetInPackageFlag = 1024;
        private const int PackageVersionFlag = 2048;
        private const int PkgVersionGuidFlag = 4096;
        private const int PackageDescriptionFlag = 8192;

        /// <summary>
        /// A set bit means the matching property already holds the fetched value. Bits are never
        /// cleared, so a cached value is never refreshed for this object's lifetime, even if it was
        /// null.
        /// </summary>
        private int m_DataFetched;
        private AppVPackageManifest m_appxManifest;
        private readonly AppVServerPackage m_appVServerPackage;
        private bool m_targetInPackage;

        public string Name { get; set; }
        public string PackageId { get; set; }
        public string AppId { get; set; }
        public string Version { get; set; }

        public string PackageDescription { get; set; }
        public string PackageVersionGuid { get; set; }
        public string PackageLocation { get; set; }
        public string PackageVersion { get; set; }

        public IEnumerable<string> Users { get; set; }
        public AppFta[] Ftas { get; set; }
        public IEnumerable<byte> Icon { get; set; }
        public string WorkingDir { get; set; }
        public string PackageName { get; set; }

        /// <summary>
        /// Replaces Ftas with count fresh empty AppFta objects; a count of 0 gives an empty array
        /// and a negative count throws. FtaFlag is not set here, so the next request for FtaFlag
        /// still fetches from the package and overwrites this array.
        /// </summary>
        public void InitFta(int count)
        {
            AppFta[] ftasArr = new AppFta[count];
            for (int i = 0; i < count; i++)
            {
                ftasArr[i] = new AppFta();
            }
            Ftas = ftasArr;
        }

        public string CmdLineArg { get; set; }
        public string ExecPath { get; set; }

        public AppVServerApplication()
        {

        }

        /// <summary>
        /// Constructor for a AppVServerApplication object
        /// </summary>
        /// <param name="appId">Application Id</param>
        /// <param name="appName">Application Name</param>
        /// <param name="packageLocation">Package Location</param>
        /// <param name="packageKey">Package 'GUID_HexId'</param>
        /// <param name="versionGuid">VersionGUID</param>
        /// <param name="packageVersion">PackageVersion</param>
        /// <param name="parentAppVServerPackage">AppVServerPackage for this application</param>
        public AppVServerApplication(string appId, string appName, string packageLocation, string packageKey, 
                                    string versionGuid, string packageVersion, AppVServerPackage parentAppVServerPackage)
        {
            Logger.LogEntry(".ctor");
            AppId = appId;
            Name = appName;
            PackageLocation = packageLocation;
            PackageId = packageKey;
            m_appVServerPackage = parentAppVServerPackage;
            PackageVersionGuid = versionGuid;
            PackageVersion = packageVersion;
            // PackageName and PackageDescription are copied once here. Later changes on the
            // package are not reflected unless PackageDescriptionFlag is requested before it is
            // cached.
            PackageName = parentAppVServerPackage.PackageName;
            //Never changes since its from same package
            m_DataFetched = PkgNameFlag | SeqLocFlag;

            PackageDescription = parentAppVServerPackage.Description;
            Logger.LogExit(".ctor");
        }


        /// <summary>
        /// This function is to get the Application data
        /// Data will be fetched as per the request
        /// </summary>
        /// <param name="request"> Type of data the consumer is looking for</param>
        /// <returns>AppVAppData object which contains the requested data</returns>
        public AppVAppData GetRequestedData(int request)
        {
            Logger.LogEntry("GetRequestedData");
            AppVAppData appData = null;

            try
            {
                appData = new AppVAppData();

                // The manifest is loaded once and reused. If loading throws, nothing is cached, so
                // the next call tries again.
                if (m_appxManifest == null)
                {
                    m_appxManifest = AppVPackageManifest.GetPkgManifest(PackageLocation);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("General Exception occurred while calling constructor.", e, "GetRequestedData", null);
                throw;
            }

            // Here we will get the appData which is as per the required data.
            if ((request & CmdLineArgFlag) != 0)
            {
                Logger.LogMessage("Fetching Argses", "GetRequestedData");
                // Here we will check if the requested value has already been fetched.
                // If so, we utilize the same values, else we make the call
                if ((m_DataFetched & CmdLineArgFlag) != 0)
                {
                    appData.Args = CmdLineArg;
                }
                else
                {
                    // We make the call and get the requested data
                    try
                    {
                        CmdLineArg = m_appVServerPackage.GetCmdLineArgs(AppId);
                        appData.Args = CmdLineArg;
                        m_DataFetched |= CmdLineArgFlag;
                    }
                    catch (NullReferenceException e)
                    {
                        Logger.LogError("Null Reference Exception occurred while fetching command line args.", e, "GetRequestedData", null);
                    }
                    catch (XmlException e)
                    {
                        Logger.LogError("Xml Exception occurred while fetching command line args.", e, "GetRequestedData", null);
                    }
                }
            }

            if ((request & FtaFlag) != 0)
            {
                Logger.LogMessage("Fetching Fta", "GetRequestedData");
                // Here we will check if the requested value has already been fetched.
                // If so, we utilize the same values, else we make the call
                if ((m_DataFetched & FtaFlag) != 0)
                {
                    appData.Ftas = Ftas;
                }
                else
                {
                    // We make the call and get the requested data
                    try
                    {
                        // A null result, which happens when the package has no deployment config,
                        // is cached with the flag set. A deployment config added afterwards is not
                        // seen by this object.
                        Ftas = m_appVServerPackage.GetFtas(AppId);
                        appData.Ftas = Ftas;
                        m_DataFetched |= FtaFlag;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("General Exception occurred while fetching ftas.", e, "GetRequestedData", null);
                        throw;
                    }
                }
            }


            if ((request & UsersFlag) != 0)
            {

                Logger.LogMessage("Fetching users", "GetRequestedData");
                // Here we will check if the requested value has already been fetched.
                // If so, we utilize the same values, else we make the call
                if ((m_DataFetched & UsersFlag) != 0)
                {
                    appData.Users = Users;
                }
                else
                {
                    // We make the call and get the requested data
                    try
                    {
                        // The same applies here: a null entitlement list is cached and not
                        // recomputed.
                        Users = m_appVServerPackage.GetEntitlements(AppId);
                        appData.Users = Users;
                        m_DataFetched |= UsersFlag;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("General Exception occurred while fetching users.", e, "GetRequestedData", null);
                        throw;
                    }
                }
            }
            if ((request & IconFlag) != 0)
            {
                Logger.LogMessage("Fetching Icon", "GetRequestedData");
                // Here we will check if the requested value has already been fetched.
                // If so, we utilize the same values, else we make the call
                if ((m_DataFetched & IconFlag) != 0)
                {
                    appData.Icon = Icon;
                }
                else
                {
                    // We make the call and get the requested data
                    try
                    {
                        Icon = m_appxManifest.GetIcon(AppId);
                        appData.Icon = Icon;
                        m_DataFetched |= IconFlag;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("General Exception occurred while fetching Icon.", e, "GetRequestedData", null);
                        throw;
                    }
                }
            }
            if ((request & ExecPathFlag) != 0)
            {
                Logger.LogMessage("Fetching Exec Path", "GetRequestedData");
                // Here we will check if the requested value has already been fetched.
                // If so, we utilize the same values, else we make the call
                if ((m_DataFetched & ExecPathFlag) != 0)
                {
                    appData.ExecPath = ExecPath;
                }
                else
                {
                    // These manifest lookups have no catch of their own. An exception propagates
                    // unlogged here and leaves the flag clear.
                    ExecPath = m_appxManifest.GetExecutablePath(AppId);
                    appData.ExecPath = ExecPath;
                    m_DataFetched |= ExecPathFlag;
                }
            }
            if ((request & WorkingDirFlag) != 0)
            {
                Logger.LogMessage("Fetching Working Directory", "GetRequestedData");
                // Here we will check if the requested value has already been fetched.
                // If so, we utilize the same values, else we make the call
                if ((m_DataFetched & WorkingDirFlag) != 0)
                {
                    appData.WorkingDir = WorkingDir;
                }
                else
                {
                    WorkingDir = m_appxManifest.GetWorkingDirectory(AppId);
                    appData.WorkingDir = WorkingDir;
                    m_DataFetched |= WorkingDirFlag;
                }
            }
            if ((request & VersionFlag) != 0)
            {
                Logger.LogMessage("Fetching Version", "GetRequestedData");
                // Here we will check if the requested value has already been fetched.
                // If so, we utilize the same values, else we make the call
                if ((m_DataFetched & VersionFlag) != 0)
                {
                    appData.Version = Version;
                }
                else
                {
                    Version = m_appxManifest.GetAppVersion(AppId);
                    appData.Version = Version;
                    m_DataFetched |= VersionFlag;
                }
            }
            if ((request & PackageVersionFlag) != 0)
            {
                Logger.LogMessage("Fetching PackageVersion", "GetRequestedData");
                // Here we will check if the requested value has already been fetched.
                // If so, we utilize the same values, else we make the call
                if ((m_DataFetched & PackageVersionFlag) != 0)
                {
                    appData.PackageVersion = PackageVersion;
                }
                else
                {
                    // Replaces the value given to the constructor with the manifest's value the
                    // first time this flag is requested.
                    PackageVersion = m_appxManifest.PackageVersion;
                    appData.PackageVersion = PackageVersion;
                    m_DataFetched |= PackageVersionFlag;
                }
            }
            if ((request & PkgVersionGuidFlag) != 0)
            {
                Logger.LogMessage("Fetching PackageVersionGuid", "GetRequestedData");
                if ((m_DataFetched & PkgVersionGuidFlag) != 0)
                {
                    appData.PackageVersionGuid = PackageVersionGuid;
                }
                else
                {
                    // Likewise replaces the constructor's versionGuid with the manifest's value on
                    // first request.
                    PackageVersionGuid = m_appxManifest.PackageVersionGuid;
                    appData.PackageVersionGuid = PackageVersionGuid;
                    m_DataFetched |= PkgVersionGuidFlag;
                }
            }
            if ((request & PackageDescriptionFlag) != 0)
            {
                Logger.LogMessage("AppVServerPackage::GetRequestedData - Fetching PackageDescription", "GetRequestedData");
                if ((m_DataFetched & PackageDescriptionFlag) != 0)
                {
                    appData.PackageDescription = PackageDescription;
                }
                else
                {
                    PackageDescription = m_appVServerPackage.Description;
                    appData.PackageDescription = PackageDescription;
                    m_DataFetched |= PackageDescriptionFlag;
                }
            }

            // This is fetched on every call regardless of the request. TargetInPackageFlag only
            // records that the value is cached, so passing it in a request changes nothing.
            Logger.LogMessage("Fetching TargetInPackage", "GetRequestedData");
            if ((m_DataFetched & TargetInPackageFlag) != 0)
            {
                appData.TargetInPackage = m_targetInPackage;
            }
            else
            {
                m_targetInPackage = m_appxManifest.GetTargetInPackage(AppId);
                appData.TargetInPackage = m_targetInPackage;
                m_DataFetched |= TargetInPackageFlag;
            }

            // These three fields have no cache check because their values are set in the
            // constructor.
            if ((request & PkgNameFlag) != 0)
            {
                Logger.LogMessage("Fetching Pkg Name", "GetRequestedData");
                appData.PackageName = PackageName;
            }
            if ((request & SeqLocFlag) != 0)
            {
                Logger.LogMessage("Fetching Sequence Location", "GetRequestedData");
                appData.SeqLoc = PackageLocation;
            }
            if ((request & NameFlag) != 0)
            {
                Logger.LogMessage("Fetching Name", "GetRequestedData");
                appData.Name = Name;
            }
            Logger.LogExit("GetRequestedData");
            return appData;
        }
    }
}
