/*
 * Manages App-V packages, MSIX packages and AppAttach disk images on the local machine. It builds
 * PowerShell command text, runs it through the RunScript instance held by the PowerShellRunner
 * base, and reads properties off the returned PSObjects. Every caller-supplied value placed inside
 * a script first passes through EscapeSingleQuoted or EscapeDoubleQuoted, chosen to match the
 * quotes around it. Package state comes partly from cmdlets and partly from folders: the App-V
 * store under PackageInstallationRoot, the per-user App-V catalog, and the WindowsApps install
 * folder. For AppAttach, the disk is mounted first, then the package is staged through a junction,
 * then it is registered, and each step returns true early when its work is already done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using Obrotro.VirtApp.Studio.PowerShellManager;
using System.Text.RegularExpressions;
using PowerShellManager = Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// Instance members run scripts through this.RunScript from the base class. IsPublishedForUser
    /// takes its runner as a parameter instead. GetRegistryBinaryObjectStrings and
    /// IsPublishedToUser run no PowerShell at all.
    /// </summary>
    public class PowerShellHelper : PowerShellRunner
    {
        /// <summary>
        /// These names are combined into the machine policy path and value names that
        /// GetRegistryBinaryObjectStrings reads.
        /// </summary>
        public const string PolicySubKeyAppLibrary = "AppLibrary";
        public const string PolicySubKeyAppVServers = "AppVServers";
        public const string PolicyValueApplicationStartDetails = "ApplicationStartDetails";
        public const string PolicyValueMsixStartDetails = "MsixStartDetails";
        public const string PolicyValueAppAttachStartDetails = "AppAttachStartDetails";
        /// <summary>
        /// Unlike its neighbours this name is private, so callers reach the isolation group value
        /// only through BlobType.IsolationGroup.
        /// </summary>
        private const string PolicyValueIsolationGroup = "IsolationGroup";
        /// <summary>
        /// Static, so every instance shares it. IsAppVPackageAddedToComputer fills it on first use
        /// with the expanded PackageInstallationRoot. While the setting comes back empty it stays
        /// empty and is queried again on the next call.
        /// </summary>
        private static string _packageCatalogLocation;

        /// <summary>
        /// The runner is handed to the base class, which exposes it to the instance methods as
        /// RunScript.
        /// </summary>
        public PowerShellHelper(RunScript runScript) : base(runScript)
        {
        }

        /// <summary>
        /// When App-V or msix policy is given the current configuration this function allows the user to retrieve the current data that is seen by PowerShell 
        /// and change their behavior as necessary to handle the different configurations properly.
        /// </summary>
        /// <returns>A list of strings that have been serialized into AppVApplication.</returns>
        public static List<string> GetRegistryBinaryObjectStrings(BlobType blobType)
        {
            // A BlobType outside the switch leaves both names null. For AppVServers only valueKey
            // stays null, so Registry.GetValue reads the key's default value.
            string subKey = null;
            string valueKey = null;

            switch (blobType)
            {
                case BlobType.ApplicationStartDetails:
                    subKey = PolicySubKeyAppLibrary;
                    valueKey = PolicyValueApplicationStartDetails;
                    break;
                case BlobType.AppVServers:
                    subKey = PolicySubKeyAppVServers;
                    break;
                case BlobType.IsolationGroup:
                    subKey = PolicySubKeyAppLibrary;
                    valueKey = PolicyValueIsolationGroup;
                    break;
                case BlobType.MsixStartDetails:
                    subKey = PolicySubKeyAppLibrary;
                    valueKey = PolicyValueMsixStartDetails;
                    break;
                case BlobType.AppAttachStartDetails:
                    subKey = PolicySubKeyAppLibrary;
                    valueKey = PolicyValueAppAttachStartDetails;
                    break;
            }

            // The list is returned empty whenever the key or value is missing or unreadable, so
            // callers never receive null.
            var applicationBlobStrings = new List<string>();
            try
            {
                // First try getting the machine policy if it exists.
                var policyValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\" + subKey, valueKey, null);
                if (policyValue != null)
                {
                    // The cast expects a multi-string value. Any other value type throws before
                    // AddRange runs, and the catch below then returns the list still empty.
                    applicationBlobStrings.AddRange((string[])policyValue);
                }
            }
            catch (Exception)
            {
                // An exception is thrown if the key does not exist, or is not in the correct format. PowerShell will just return 
                // a null value if the key cannot be read so ignoring exceptions will ensure our behavior is the same. 
                return applicationBlobStrings;
            }

            return applicationBlobStrings;
        }

        /// <summary>
        /// This is a lazy iterator, so nothing runs until it is enumerated. Each enumeration
        /// queries the configuration setting again and rescans the folders.
        /// </summary>
        public IEnumerable<AppVApplication> ExistingPackages
        {
            get
            {
                // The appv package installation root directory contains all packages that we will want to track.
                string appVPackageStoreLocation = GetAppVConfigurationSetting("PackageInstallationRoot");
                // An empty setting yields no packages. If the folder named by the setting does not
                // exist, GetDirectories throws during enumeration.
                if (!string.IsNullOrEmpty(appVPackageStoreLocation))
                {
                    // PackageInstallationRoot value contains system environment variable like %SystemDrive%
                    appVPackageStoreLocation = Environment.ExpandEnvironmentVariables(appVPackageStoreLocation);

                    DirectoryInfo appvPackageStore = new DirectoryInfo(appVPackageStoreLocation);
                    var appvPackageDirectories = appvPackageStore.GetDirectories();

                    foreach (var packageDirectory in appvPackageDirectories)
                    {
                        // Each version of each package will be in its own sub folder under the package id folder.
                        var versionDirectories = packageDirectory.GetDirectories();
                        foreach (var versionDirectory in versionDirectories)
                        {
                            // One AppVApplication is produced per package/version folder pair. For
                            // example, root\P1\V1 and root\P1\V2 give two entries that share
                            // package id P1.
                            yield return new AppVApplication(packageDirectory.Name, versionDirectory.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This function checks to see if a package is published for the current user session that PowerShell is running under.
        /// </summary>
        /// <param name="packageGuid">The GUID string as defined in the appv package file.</param>
        /// <returns>true if the package is published to current user</returns>
        public static bool IsPublishedForUser(string packageGuid, ref string versionGuid, RunScript runScript)
        {
            // Every method that calls LogEntry pairs it with LogExit in a finally block, so the
            // exit is logged even when the method throws.
            PowerShellManager.Logger.LogEntry();

            try
            {
                // Unlike IsAppVPackageAddedToComputer, this query has no -all switch and no folder
                // check. The outcome rests only on whether the cmdlet returns anything.
                string powerShellCommand = string.Format(CultureInfo.CurrentCulture, "Get-AppvClientPackage -PackageId '{0}'", EscapeSingleQuoted(packageGuid));

                // When versionGuid is empty, no -VersionId filter is added. Any version of the
                // package then matches, and its version is written back through the ref parameter.
                if (!string.IsNullOrEmpty(versionGuid))
                {
                    powerShellCommand += string.Format(CultureInfo.CurrentCulture, " -VersionId '{0}'", EscapeSingleQuoted(versionGuid));
                }
                else
                {
                    PowerShellManager.Logger.LogMessage("No versionID was sent to Get-AppVClientPackage");
                }

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script {0}", powerShellCommand));

                // Error lines are logged but do not affect the result. Only the count of returned
                // objects decides it.
                var scriptResult = runScript.Invoke(powerShellCommand, out var errors);

                errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Package count is {0}", scriptResult.Count));

                if (scriptResult.Count > 0)
                {
                    // Only the first returned package is examined, and the cast expects VersionId
                    // to hold a Guid.
                    var packageVersionGuidValue = (Guid)scriptResult[0].Properties["VersionId"].Value;

                    // set it so we can get back the version guid if we didn't get it when calling this function
                    versionGuid = string.IsNullOrEmpty(versionGuid) ? packageVersionGuidValue.ToString() : versionGuid;

                    // The comparison ignores case, so a caller's uppercase GUID still matches the
                    // lowercase form from Guid.ToString. A mismatch is only logged and the method
                    // still returns true.
                    if (!string.IsNullOrEmpty(versionGuid) &&
                        !packageVersionGuidValue.ToString().Equals(versionGuid, StringComparison.CurrentCultureIgnoreCase))
                    {
                        PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Different version id returned in package sync status check. Package indicated itself as version {0} while we expected it to be {1}", packageVersionGuidValue.ToString(), versionGuid));
                    }

                    return true;
                }

                return false;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        /// <summary>
        /// Runs <see cref="TryUnpublishPackageForUser(string, string, string)"/>
        /// </summary>
        public bool TryUnpublishPackageForUser(string packageGuid, string versionGuid)
        {
            // A null SID means no -UserSID switch is appended, so only the user running the
            // command is targeted.
            return TryUnpublishPackageForUser(packageGuid, versionGuid, null);
        }

        /// <summary>
        /// Unpublishes the specified app-v package from the current session.
        /// </summary>
        /// <param name="packageGuid">The package identifier to unpublish.</param>
        /// <param name="versionGuid">The version id of the package to unpublish.</param>
        /// <param name="userSid">The users sid user to unpublish for. If not provided unpublishes for user running the command only</param>
        public bool TryUnpublishPackageForUser(string packageGuid, string versionGuid, string userSid)
        {
            // Both ids sit inside double quotes, hence EscapeDoubleQuoted rather than the
            // single-quote variant.
            string command = string.Format(CultureInfo.InvariantCulture, "Unpublish-AppvClientPackage -PackageId \"{0}\" -VersionId \"{1}\"",
                EscapeDoubleQuoted(packageGuid),
                EscapeDoubleQuoted(versionGuid));

            // Example: with SID S-1-5-21-1 the command ends with -UserSID "S-1-5-21-1". With null
            // or empty, that switch is left off.
            if (!string.IsNullOrEmpty(userSid))
            {
                command = string.Format(CultureInfo.InvariantCulture, "{0} -UserSID \"{1}\"", command, EscapeDoubleQuoted(userSid));
            }

            // The list starts empty so the catch block has something to iterate even if Invoke
            // throws before filling it.
            var errors = new List<string>();
            try
            {
                this.RunScript.Invoke(command, out errors);

                if (errors.Any())
                {
                    // One error matching the not-published text or code is enough to count the
                    // call as successful, because there is nothing left to unpublish. Any other
                    // errors reported alongside it are ignored.
                    bool packageNotPublished = errors.Where(e => e.Contains("package is not published to the target of the operation")
                                                              || e.Contains("0200000509")).Any();

                    // Only a not-published error returns true. Any other error output returns
                    // false, which tells the caller to stop its cleanup for now.
                    if (packageNotPublished)
                    {
                        PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Package '{0} {1}' is not published to user'", packageGuid, versionGuid));
                        return true;
                    }
                    else
                    {
                        PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "There were errors while trying to unpublished package '{0} {1}'. Aborting the package cleanup process until next time", packageGuid, versionGuid));
                        return false;
                    }

                }

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Successfully unpublished package '{0} {1}'", packageGuid, versionGuid));
                return true;
            }
            catch (Exception exc)
            {
                // A thrown exception with the same not-published text or code is also treated as
                // success. It is still logged at error level.
                if (exc.Message.Contains("package is not published to the target of the operation") || exc.Message.Contains("0200000509"))
                {
                    PowerShellManager.Logger.LogError(string.Format(CultureInfo.InvariantCulture, "Failed to unpublish package '{0}'. Not attempting to remove or delete until this operation is successful", packageGuid), exc);
                    return true;
                }

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.CurrentCulture, "Failed to unpublish package '{0} {1}' - {2}. Not attempting to remove or delete until this operation is successful", packageGuid, versionGuid, exc.Message));
                // These are whatever error lines Invoke had written before it threw, possibly
                // none.
                foreach (var error in errors)
                {
                    PowerShellManager.Logger.LogError(error);
                }
                return false;
            }
        }

        /// <summary>
        /// This function checks to see if a package is published to the computer.
        /// </summary>
        /// <param name="packageGuid">The GUID string as defined in the appv package file.</param>
        /// <param name="versionGuid">The GUID string as defined in the appv package version file.</param>
        /// <returns>true if the package is installed to the computer</returns>
        public bool IsAppVPackageAddedToComputer(string packageGuid, string versionGuid)
        {
            // The appv package installation root directory contains all packages that we will want to track.
            _packageCatalogLocation = String.IsNullOrEmpty(_packageCatalogLocation) ? GetAppVConfigurationSetting("PackageInstallationRoot") : _packageCatalogLocation;
            // Expansion runs on every call. Once the value holds no %…% tokens, this leaves it
            // unchanged.
            _packageCatalogLocation = Environment.ExpandEnvironmentVariables(_packageCatalogLocation);

            // This uses the same root\package\version layout that ExistingPackages walks. Example:
            // root D:\Store, package A, version B gives D:\Store\A\B.
            var packageStoreLocation = Path.Combine(_packageCatalogLocation, string.Format(CultureInfo.CurrentCulture, @"{0}\{1}", packageGuid, versionGuid));

            // The folder check runs first, so the cmdlet is never invoked for a package whose
            // files are absent from the store.
            var result = Directory.Exists(packageStoreLocation);

            PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"Package Guid={0} Version={1} exists at package catalog ('{2}') = {3}", packageGuid, versionGuid, packageStoreLocation, result));
            if (result)
            {
                // A true result needs both the store folder and at least one object returned by
                // the cmdlet. A folder with no matching client package gives false.
                string powerShellCommand = string.Format(CultureInfo.CurrentCulture, "Get-AppvClientPackage -all -PackageId '{0}' -VersionId '{1}'", EscapeSingleQuoted(packageGuid), EscapeSingleQuoted(versionGuid));

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script {0}", powerShellCommand));

                var scriptResult = this.RunScript.Invoke(powerShellCommand, out var errors);

                errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));

                if (scriptResult.Any())
                {
                    // we got something back so it should have been published
                    PowerShellManager.Logger.LogMessage("The package is present on the machine.");
                    return true;
                }

                PowerShellManager.Logger.LogMessage("The package is not present on the machine.");
                return false;
            }

            return false;

        }


        /// <summary>
        /// This function checks to see if the msixPackage is registered for the user.
        /// </summary>
        public bool IsMsixPackageRegisteredForUser(string packageName, string publisher, string version)
        {
            // A package counts as registered whenever GetMsixPackage returns an object. Because
            // that method turns exceptions into null, a failed query reads as not registered.
            PowerShellManager.Logger.LogEntry();

            try
            {
                var scriptResultObject = GetMsixPackage(packageName, publisher, version);

                return scriptResultObject != null;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }


        /// <summary>
        /// This function checks to see if the msixPackage is registered for the user.
        /// </summary>
        public bool IsMsixPackageRegisteredForUser(string packageFullName)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // GetMsixPackageByFullName catches nothing, so a failing query propagates out of
                // this overload. The other overload would return false instead.
                var scriptResultObject = GetMsixPackageByFullName(packageFullName);

                return scriptResultObject != null;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        /// <summary>
        /// Checks if a disk is mounted of not
        /// </summary>
        /// <returns>true if mounted, false if not</returns>
        public bool IsAppAttachDiskMounted(string appAttachDiskPath)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // A disk that cannot be read raises InvalidOperationException rather than
                // returning false. Single also throws when the Attached property is absent.
                var diskImage = GetDiskImage(appAttachDiskPath);

                bool result;
                if (diskImage != null)
                {
                    result = (bool)diskImage.Properties.Single(p => p.Name == "Attached").Value;
                }
                else
                {
                    throw new InvalidOperationException("The specified disk could not be read");
                }

                return result;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }


        /// <summary>
        /// This function allows us to retrieve the actual PowerShell object for a given installed MSIX package.
        /// </summary>
        public PSObject GetMsixPackage(IEnumerable<string> startDetails)
        {
            // The start details are copied into an array to build the MsixApplication whose name,
            // publisher and version drive the lookup.
            return GetMsixPackage(new MsixApplication(startDetails.ToArray()));
        }


        /// <summary>
        /// This function allows us to retrieve the actual PowerShell object for a given installed MSIX package.
        /// </summary>
        public PSObject GetMsixPackage(MsixApplication msixApplication, bool AllUsers = false)
        {
            // The AllUsers flag is passed through, so -AllUsers is added only when the caller asks
            // for it.
            return GetMsixPackage(msixApplication.PackageName, msixApplication.Publisher, msixApplication.Version, AllUsers);
        }

        /// <summary>
        /// This function allows us to retrieve the actual PowerShell object for a given installed MSIX package.
        /// </summary>
        public PSObject GetMsixPackage(string packageName, string publisher, string version, bool allUsers = false)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // This PowerShell command will check for any version, publisher, and package family name.
                var psCommand = "Get-AppxPackage -Name \"" + EscapeDoubleQuoted(packageName) + "\"";

                if (!string.IsNullOrEmpty(publisher))
                {
                    psCommand += " -Publisher \"" + EscapeDoubleQuoted(publisher) + "\"";
                }

                if (allUsers)
                {
                    psCommand += " -AllUsers";
                }
                // If the version is specified then append a where statement to filter for only the specified version.
                if (!string.IsNullOrEmpty(version))
                {
                    psCommand += " | Where { $_.Version -eq \"" + EscapeDoubleQuoted(version) + "\" }";
                }

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script {0}", psCommand));

                var scriptResult = this.RunScript.Invoke(psCommand, out var errors);

                errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Package count is {0}", scriptResult.Count));

                // Only the first matching package is returned, or null when none match.
                return scriptResult.FirstOrDefault();
            }
            catch (Exception exc)
            {
                // Any exception also yields null, so callers cannot tell a failed query from a
                // missing package.
                PowerShellManager.Logger.LogError("The PowerShell command failed to execute. ", exc);
                return null;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        /// <summary>
        /// This function allows us to retrieve the actual PowerShell object for a given installed MSIX package by PackageFullName.
        /// </summary>
        public PSObject GetMsixPackageByFullName(string packageFullName)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // This PowerShell command will check for any version, publisher, and package family name.
                var psCommand = "Get-AppxPackage | Where { $_.PackageFullName -eq \"" + EscapeDoubleQuoted(packageFullName) + "\" }";

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script {0}", psCommand));

                var scriptResult = this.RunScript.Invoke(psCommand, out var errors);

                errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Package count is {0}", scriptResult.Count));

                return scriptResult.FirstOrDefault();
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        /// <summary>
        /// This function allows us to retrieve the actual PowerShell object for a given disk image (VHD).
        /// </summary>
        public PSObject GetDiskImage(string diskImagePath)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // The path is embedded in double quotes. The first matching image is returned, or
                // null when none is found. No exception is caught here.
                var psCommand = $"Get-DiskImage -ImagePath \"{EscapeDoubleQuoted(diskImagePath)}\"";

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script {0}", psCommand));

                var scriptResult = this.RunScript.Invoke(psCommand, out var errors);

                errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The diskImage count is {0}", scriptResult.Count));

                return scriptResult.FirstOrDefault();
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }


        /// <summary>
        /// This function can be used to add an msix package on to the system for the current user
        /// </summary>
        public bool TryAddMsixPackage(string msixStartDetails)
        {
            // The start-details string is parsed into an MsixApplication, whose SourcePath is what
            // gets added.
            return TryAddMsixPackage(new MsixApplication(msixStartDetails));
        }

        /// <summary>
        /// This function can be used to add an msix package on to the system for the current user
        /// </summary>
        private bool TryAddMsixPackage(MsixApplication msixApplication)
        {
            // When this exact name, publisher and version is already registered, the short-circuit
            // || skips TryAddAppxPackage entirely.
            var alreadyAdded = IsMsixPackageRegisteredForUser(msixApplication.PackageName, msixApplication.Publisher, msixApplication.Version);

            return alreadyAdded || TryAddAppxPackage(msixApplication);
        }

        /// <summary>
        /// This function can be used to add an appx package to the system for the current user.
        /// </summary>
        private bool TryAddAppxPackage(MsixApplication package)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // The source path is single-quoted, so only quote characters need escaping.
                var command = string.Format(CultureInfo.InvariantCulture, @"Add-AppxPackage -Path '{0}'", EscapeSingleQuoted(package.SourcePath));

                PowerShellManager.Logger.LogMessage($" Calling Pipeline Invoke for script: {command}");

                this.RunScript.Invoke(command, out var errors);

                // Any error line makes the add count as failed, even if the package was partly
                // added.
                if (errors.Any())
                {
                    PowerShellManager.Logger.LogMessage("Errors were encountered when adding the package.");
                    errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));
                    return false;
                }

                PowerShellManager.Logger.LogMessage("Package was added succusfully.");
                return true;
            }
            catch (Exception exc)
            {
                PowerShellManager.Logger.LogError("The PowerShell command failed to execute. ", exc);
                return false;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        /// <summary>
        /// This function can be used to mount an AppAttach disk (VHD) for an AppAttach msix package on to the system for the current user
        /// </summary>
        /// <param name="diskImagePath"></param>
        public bool TryMountAppAttachDisk(string diskImagePath, bool withDriveLetter, out string driveLetter, out bool alreadyMounted)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // Both outputs are set before any work, so every return path hands back defined
                // values.
                driveLetter = string.Empty;
                alreadyMounted = false;

                var diskImage = GetDiskImage(diskImagePath);
                if (diskImage == null)
                {
                    PowerShellManager.Logger.LogError("AppAttach disk could not be read.");
                    return false;
                }

                // An attached disk is not remounted. With withDriveLetter set, its drive letter is
                // looked up from the disk Number, and it can come back empty if the disk was
                // mounted without one.
                if ((bool)diskImage.Properties["Attached"].Value)
                {
                    PowerShellManager.Logger.LogMessage("AppAttach Disk was found already mounted.");
                    alreadyMounted = true;
                    if (withDriveLetter)
                    {
                        driveLetter = GetDriveLetter(Convert.ToInt32(diskImage.Properties["Number"].Value));
                    }
                    return true;
                }

                // The mount is always read-only. Example: with withDriveLetter false, the command
                // ends -Access ReadOnly -NoDriveLetter. With true, the trailing argument is empty
                // so Windows may assign a letter.
                var command = string.Format(CultureInfo.InvariantCulture, @"Mount-DiskImage -ImagePath ""{0}"" -Access ReadOnly {1}", EscapeDoubleQuoted(diskImagePath), withDriveLetter ? string.Empty : "-NoDriveLetter");

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script: {0}", command));

                var scriptResult = this.RunScript.Invoke(command, out var errors);

                if (errors.Any())
                {
                    PowerShellManager.Logger.LogMessage("Errors were encountered when mounting the AppAttach Disk.");
                    errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));
                    return false;
                }

                // The drive letter is read from the Number property of the first object the mount
                // returns. If nothing is returned, driveLetter stays empty but the mount still
                // counts as successful.
                if (scriptResult.Any() && withDriveLetter)
                {
                    driveLetter = GetDriveLetter(Convert.ToInt32(scriptResult.First().Properties["Number"].Value));
                }

                PowerShellManager.Logger.LogMessage("AppAttach Disk was mounted successfully.");
                return true;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        public string GetDriveLetter(int diskNumber)
        {
            // The pipeline goes from disk number to its partitions to their volumes, so several
            // volume objects can come back.
            var command = string.Format(CultureInfo.InvariantCulture, @"Get-Disk -Number {0} | Get-Partition | Get-Volume", diskNumber);

            var scriptResult = this.RunScript.Invoke(command, out var errors);

            if (errors.Any())
            {
                PowerShellManager.Logger.LogMessage("Errors were encountered when mounting the AppAttach Disk.");
                errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));
                return string.Empty;
            }

            // The first volume with a non-empty DriveLetter wins. Convert.ToString turns a null
            // value into an empty string, so volumes without a letter are skipped, and the result
            // is empty when none has one.
            var driveLetter = scriptResult.Select(volume => Convert.ToString(volume.Properties["Driveletter"].Value, CultureInfo.InvariantCulture)).FirstOrDefault(letter => !string.IsNullOrEmpty(letter)) ?? string.Empty;

            if (string.IsNullOrEmpty(driveLetter))
            {
                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "No drive letter was found for disk number {0}. It may have been previously mounted with no drive letter.", diskNumber));
            }

            return driveLetter;
        }


        /// <summary>
        /// This function can be used to dismount an AppAttach disk (VHD) for an AppAttach msix package on to the system for the current user
        /// </summary>
        /// <param name="diskImagePath"></param>
        public bool TryDismountAppAttachDisk(string diskImagePath)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // The command is sent whether or not the disk is currently mounted. Only error
                // output turns the result into false, and exceptions propagate to the caller.
                var command = string.Format(CultureInfo.InvariantCulture, @"Dismount-DiskImage -ImagePath '{0}'", EscapeSingleQuoted(diskImagePath));

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script: {0}", command));

                this.RunScript.Invoke(command, out var errors);

                if (errors.Any())
                {
                    PowerShellManager.Logger.LogMessage("Errors were encountered when dismounting the AppAttach Disk.");
                    errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));
                    return false;
                }

                PowerShellManager.Logger.LogMessage("AppAttach Disk was dismounted successfully.");
                return true;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        /// <summary>
        /// This function can be used to stage an AppAttach msix package on to the system for it to be ready to be registered.
        /// </summary>
        /// <param name="package"></param>
        public bool TryStageAppAttachMsixPackage(AppAttachApplication package)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // Formulate the junction folder to circumvent the Appx (path length > 255) in C:\Program Files\WindowsApps'
                var vhdLetter = GetAppAttachVolumePath(package.SourcePath);
                var packageFolder = vhdLetter + "\\" + Path.Combine(package.ParentFolder, package.PackageFullName);

                // The folder is fixed and created on demand. CreateDirectory also creates any
                // missing parent folders.
                var junctionRootPath = @"C:\temp\AppAttach";

                if (!Directory.Exists(junctionRootPath))
                {
                    Directory.CreateDirectory(junctionRootPath);
                }

                var junctionPath = Path.Combine(junctionRootPath, package.PackageFullName);
                var junctionLink = new DirectoryInfo(junctionPath);
                // An existing folder at this path is reused as the junction without checking where
                // it points. The junction target is the volume root returned above.
                if (!junctionLink.Exists)
                {
                    using var p = new System.Diagnostics.Process();
                    PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Making junction file '{0}' to MSIX Package folder '{1}' On AppAttach Disk", junctionPath, packageFolder));

                    p.StartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = string.Format(CultureInfo.InvariantCulture, @"/c mklink /j ""{0}"" ""{1}""", junctionPath.Replace("\"", string.Empty), vhdLetter.Replace("\"", string.Empty))
                    };
                    p.Start();
                    // The call waits for mklink to finish so the junction exists before the
                    // staging script resolves the path through it.
                    p.WaitForExit();
                }

                // A staged package appears as WindowsApps\PackageFullName. If that folder already
                // exists, staging is skipped.
                var installPath = Path.Combine(@"C:\Program Files\WindowsApps\", package.PackageFullName);
                if (Directory.Exists(installPath))
                {
                    PowerShellManager.Logger.LogMessage("The package was already staged");
                    return true;
                }

                var command =
                        $@"
[Windows.Management.Deployment.PackageManager,Windows.Management.Deployment,ContentType=WindowsRuntime] | Out-Null
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$asTask = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where {{ $_.ToString() -eq 'System.Threading.Tasks.Task`1[TResult] AsTask[TResult,TProgress](Windows.Foundation.IAsyncOperationWithProgress`2[TResult,TProgress])'}})[0]
$asTaskAsyncOperation = $asTask.MakeGenericMethod([Windows.Management.Deployment.DeploymentResult], [Windows.Management.Deployment.DeploymentProgress])

$packageManager = [Windows.Management.Deployment.PackageManager]::new()
    
$path = ""{EscapeDoubleQuoted(Path.Combine(junctionPath, package.ParentFolder, package.PackageFullName))}""
$path = ([System.Uri]$path).AbsoluteUri
  
$asyncOperation = $packageManager.StagePackageAsync($path, $null, ""StageInPlace"")
                                                                                                                    
$task = $asTaskAsyncOperation.Invoke($null, @($asyncOperation))
While(-Not $task.IsCompleted)
{{
    Start-Sleep -Milliseconds 500
}}

if ($task.IsFaulted)
{{
    throw $task.Exception.InnerExceptions
}}";
                    PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script: {0}", command));

                // A fault rethrown by the script reaches this method either as error lines or as
                // an exception, and both paths return false.
                this.RunScript.Invoke(command, out var errors);

                if (errors.Any())
                {
                    PowerShellManager.Logger.LogError("Errors were encountered when staging the Msix AppAttach Package.");
                    errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));
                    return false;
                }

                // Success is judged by the install folder appearing. Staging can finish without
                // errors and still leave nothing behind, for example when the package signature is
                // not trusted.
                if (Directory.Exists(installPath))
                {
                    PowerShellManager.Logger.LogMessage("The MSIX AppAttch Package was staged succusfully.");
                    return true;
                }

                PowerShellManager.Logger.LogError("The Msix AppAttach Package staging was not sucessful, but no specific error was encountered. Ensure that the appropriate certificates are installed on the machine. See the event logs at 'Applications and Services Logs\\Microsoft\\Windows\\AppxDeployment-Server' for more information.");
                return false;
            }
            catch (Exception exc)
            {
                PowerShellManager.Logger.LogError("The Msix AppAttach Package staging encountered an error.", exc);
                return false;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        /// <summary>
        /// This function can be used to register a staged an AppAttach msix package on to the system for the current user
        /// </summary>
        /// <param name="package"></param>
        public bool TryRegisterAppAttachMsixPackage(AppAttachApplication package)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // A package already registered under this full name is not registered again.
                if (IsMsixPackageRegisteredForUser(package.PackageFullName))
                {
                    return true;
                }

                // Registration reads the manifest inside the staged WindowsApps folder, so staging
                // must have succeeded first.
                var installPath = Path.Combine(@"C:\Program Files\WindowsApps\", package.PackageFullName, "AppxManifest.xml");
                var command = "Add-AppxPackage -Path \"" + EscapeDoubleQuoted(installPath) + "\" -DisableDevelopmentMode -Register";

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script: {0}", command));

                this.RunScript.Invoke(command, out var errors);

                if (errors.Any())
                {
                    PowerShellManager.Logger.LogError("Errors were encountered when registering the Msix AppAttach Package.");
                    errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));
                    return false;
                }

                PowerShellManager.Logger.LogMessage("The Msix AppAttach Package was registered succusfully.");
                return true;
            }
            catch (Exception exc)
            {
                PowerShellManager.Logger.LogError("Errors were encountered when registering the Msix AppAttach Package.", exc);
                return false;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        private string GetAppAttachVolumePath(string diskImagePath)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // This looks for a volume whose backing image path equals the given path.
                // PowerShell's -eq compares strings case-insensitively.
                var command = string.Format(CultureInfo.InvariantCulture, @"Get-Volume | Where {{ (Get-DiskImage -Volume $_).ImagePath -eq '{0}' }}", EscapeSingleQuoted(diskImagePath));

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script: {0}", command));

                var scriptResult = this.RunScript.Invoke(command, out var errors);
                // With no exact match, a second query compares file names only. Example:
                // \\host\share\App.vhdx matches a disk mounted from C:\cache\App.vhdx, because
                // both end in App.vhdx.
                if (scriptResult.Count == 0)
                {
                    PowerShellManager.Logger.LogEntry("No volumes were found on the full image path. Falling back to matching just the actual VHD file Name");
                    command = string.Format(CultureInfo.InvariantCulture, @"Get-Volume | Where {{ [System.IO.Path]::GetFileName((Get-DiskImage -Volume $_).ImagePath) -eq  [System.IO.Path]::GetFileName('{0}') }}", EscapeSingleQuoted(diskImagePath));

                    PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script: {0}", command));

                    scriptResult = this.RunScript.Invoke(command, out errors);
                }

                // When the fallback query ran, its errors replace those of the first query, so
                // only the last query's errors are checked.
                if (errors.Any())
                {
                    errors.ForEach(o => PowerShellManager.Logger.LogMessage(o));
                    throw new InvalidOperationException("Errors were encountered when trying to find the AppAttach volume path.");
                }

                if (scriptResult.Count == 0)
                {
                    throw new InvalidOperationException("The AppAtach volume could not be found.");
                }

                // Single throws when more than one volume matches, for example two mounted images
                // that share a file name in the fallback case.
                var path = scriptResult.Single().Properties["Path"].Value.ToString();
                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "AppAttach volume path is '{0}'", path));

                return path;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        public string GetAppVConfigurationSetting(string setting)
        {
            // A null or empty setting name is rejected before any PowerShell runs.
            if (string.IsNullOrEmpty(setting))
            {
                throw new ArgumentNullException("setting");
            }

            // Error output is discarded, so a failing query simply produces an empty string.
            var psCommand = string.Format(CultureInfo.CurrentCulture, "Get-AppVClientConfiguration '{0}'", EscapeSingleQuoted(setting));
            var scriptResult = this.RunScript.Invoke(psCommand, out _);

            string value = string.Empty;

            // Every returned object is scanned, and the last property named exactly Value wins.
            // With no match, the result stays empty.
            foreach (var psObject in scriptResult)
            {
                foreach (var property in psObject.Properties)
                {
                    if (property.Name.Equals("Value"))
                    {
                        value = property.Value.ToString();
                    }
                }
            }

            PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Got '{0}' as value for setting '{1}'", value, setting));
            return value;
        }

        public bool HasAppVPublishingServerConfigured()
        {
            // True whenever the cmdlet returns at least one publishing server. Error output is
            // ignored.
            bool result = this.RunScript.Invoke("Get-AppVPublishingServer", out _).Any();

            PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing Server Configured = {0}", result));

            return result;
        }

        /// <summary>
        /// Publication is checked through the per-user catalog folder on disk, not through
        /// PowerShell.
        /// </summary>
        public static bool IsPublishedToUser(AppVApplication package, NTAccount user)
        {
            PowerShellManager.Logger.LogEntry();

            try
            {
                // %appdata% is left unexpanded here because it must be resolved against the target
                // user's profile, not the caller's.
                var userPackageCatalogLocation = $@"%appdata%\Microsoft\AppV\Client\Catalog\Packages";
                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "UserPackageCatalogLocation = '{0}'", userPackageCatalogLocation));

                bool publishedToUser;
                // Example: CORP\jdoe gives username jdoe and domain CORP. Without a backslash
                // neither pattern matches, so both variables hold the whole account name.
                string username = Regex.Replace(user.ToString(), @".*\\(.*)", @"$1");
                string userDomain = Regex.Replace(user.ToString(), @"(.*)\\.*", @"$1");

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"username = '{0}' domain = '{1}'", username, userDomain));
                // The identity is built from the user@domain form. Its Token is only handed to the
                // expansion call, and the thread itself never switches identity here.
                using (var impersonationContext = new WindowsIdentity(string.Format(CultureInfo.CurrentCulture, @"{0}@{1}", username, userDomain)))
                {
                    PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, @"Successfully impersonated username = '{0}@{1}'", username, userDomain));

                    // Build a string buffer to expand the environment string properly for the for the user
                    StringBuilder strPath = new StringBuilder(256);
                    StringBuilder stringToExpand = new StringBuilder(userPackageCatalogLocation);
                    NativeMethods.ExpandEnvironmentStringsForSpecificUser(impersonationContext.Token, stringToExpand, strPath, strPath.Capacity);
                    userPackageCatalogLocation = strPath.ToString();                 

                    // Tripled braces put literal braces around each GUID, so package A and version
                    // B give catalog\{A}\{B}. The machine store folders checked elsewhere have no
                    // braces.
                    var publishLocation = Path.Combine(userPackageCatalogLocation, string.Format(CultureInfo.CurrentCulture, @"{{{0}}}\{{{1}}}", package.PackageGuid, package.VersionGuid));
                    publishedToUser = Directory.Exists(publishLocation);
                    PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "publish path to look for is '{0}'",publishLocation));
                }

                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "isPublished for user '{0}\\{1}'= '{2}'", userDomain, username, publishedToUser));

                return publishedToUser;
            }
            finally
            {
                PowerShellManager.Logger.LogExit();
            }
        }

        /// <summary>
        /// This is a lazy iterator. The wmic query returns enabled accounts that are not local
        /// ones, and error output is not examined.
        /// </summary>
        public IEnumerable<string> GetUserSids()
        {
            string psCommand = "wmic userAccount Where \"LocalAccount = 'FALSE' and Disabled = 'FALSE'\" get sid";
            Collection<PSObject> scriptResult = this.RunScript.Invoke(psCommand, out List<string> errors);

            foreach (var user in scriptResult)
            {
                string text = user.ToString().Trim();

                // The wmic output includes its SID column header and blank lines, and both are
                // dropped so only SID values are yielded.
                if (!String.IsNullOrEmpty(text) && !String.Equals(text, "SID", StringComparison.OrdinalIgnoreCase))
                    yield return text;
            }
        }

        /// <summary>
        /// Escapes a value so that it can be placed inside a single-quoted PowerShell string.
        /// </summary>
        private static string EscapeSingleQuoted(string value)
        {
            // Null passes through unchanged, so callers embedding it produce an empty quoted
            // string.
            if (value == null)
            {
                return null;
            }

            // Inside single quotes PowerShell treats these typographic single quotes as quote
            // characters too. Each one is doubled, just like the ASCII apostrophe, so it stays
            // literal.
            return value.Replace("'", "''")
                        .Replace("\u2018", "\u2018\u2018")
                        .Replace("\u2019", "\u2019\u2019")
                        .Replace("\u201A", "\u201A\u201A")
                        .Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// Escapes a value so that it can be placed inside a double-quoted PowerShell string.
        /// </summary>
        private static string EscapeDoubleQuoted(string value)
        {
            if (value == null)
            {
                return null;
            }

            // The backtick is escaped first, so the backticks added by the later replacements are
            // not doubled. Example: a$b"c becomes a`$b`"c, which stops variable expansion and
            // keeps the quote literal.
            return value.Replace("`", "``")
                        .Replace("$", "`$")
                        .Replace("\"", "`\"")
                        .Replace("\u201C", "`\u201C")
                        .Replace("\u201D", "`\u201D")
                        .Replace("\u201E", "`\u201E");
        }

    }

}
