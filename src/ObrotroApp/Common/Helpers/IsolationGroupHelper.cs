/*
 * Keeps the machine's App-V connection groups and MSIX shared package containers in step with
 * isolation group definitions read from registry blobs, sending PowerShell commands through the
 * injected RunScript. The constructor queries the machine's prefixed connection groups and then
 * runs one more query per group to attach its packages. It then copies raw policy and per-package
 * start details from the matching registry group, and caches the result in
 * IsolationGroupsOnMachine. SyncIsolationGroup compares a wanted group with that cache by VdaName,
 * removes superseded or overlapping groups, writes a temporary XML definition and adds the new
 * group, updating the cache as removals and additions succeed. IsolationGroupsFromRegistry is not
 * cached, so every read parses the registry blobs again.
 */
using Obrotro.VirtApp.Studio.PowerShellManager;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Security;
using System.Text;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// Instances hold state: IsolationGroupsOnMachine is filled by the constructor and changed by
    /// the remove and create methods, so it stays accurate only if machine changes go through the
    /// same instance.
    /// </summary>
    public class IsolationGroupHelper : PowerShellRunner
    {
        public const int SupportedMaxMetadataCount = 3;

        /// <summary>
        /// Computed on every access by reading and parsing the registry blobs again, with nothing
        /// cached, so code that reads it inside a loop repeats the full parse and its logging each
        /// time.
        /// </summary>
        public List<IsolationGroup> IsolationGroupsFromRegistry => GetIsolationGroupsFromRegistry();
        /// <summary>
        /// Cache of groups on the machine. The constructor loads only connection groups into it; a
        /// shared package container enters it only when SyncIsolationGroup creates one. The remove
        /// and create methods take entries out or add them as their commands succeed.
        /// </summary>
        public List<IsolationGroup> IsolationGroupsOnMachine { get; set; }

        public IsolationGroupHelper(RunScript runScript) : base(runScript)
        {
            RunScript = runScript;
            // Loading here means that building a helper runs several PowerShell queries, and any
            // rethrown failure from them makes construction itself throw.
            IsolationGroupsOnMachine = GetExistingConnectionGroupsOnMachine();
        }

        /// <summary>
        /// Get all connection groups on the machine
        /// </summary>
        public List<IsolationGroup> GetExistingConnectionGroupsOnMachine()
        {
            Logger.LogEntry();
            try
            {
                var connectionGroupsOnMachine = new List<IsolationGroup>();
                Collection<PSObject> connectionGroups = null;
                try
                {
                    // The wildcard after IsolationGroup.Prefix limits the result to groups whose
                    // names start with that prefix.
                    string query = string.Format(CultureInfo.InvariantCulture,
                            "Get-AppvClientConnectionGroup -all | where Name -Like \"{0}*\"",
                            IsolationGroup.Prefix);

                    List<string> errors;
                    // Pipeline errors returned through errors are not examined; only a thrown
                    // exception counts as failure, and it is logged and rethrown to the caller.
                    connectionGroups = RunScript.Invoke(query, out errors);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Could not get existing connection groups - PowerShell failure", ex);
                    throw;
                }

                if (connectionGroups.Count > 0)
                {
                    // Each group starts from its name only, with no policy string; its metadata
                    // comes from the group object here, and packages and policies are added by the
                    // calls that follow.
                    connectionGroupsOnMachine =
                        connectionGroups.Select(
                            connectionGroup => new IsolationGroup(null, connectionGroup
                                    .Properties["Name"].Value.ToString())
                            {
                                OptionalMetadata = GetConnectionGroupOptionalMetaData(connectionGroup)
                            })
                            .ToList();
                }
                else
                {
                    Logger.LogMessage("No Connection groups found on the VDA");
                }

                // Order matters: packages must be attached first, because
                // AttachPoliciesFromRegistry looks up each registry package among the group's
                // packages to copy its start details across.
                AttachExistingConnectionGroupPackages(connectionGroupsOnMachine);
                AttachPoliciesFromRegistry(connectionGroupsOnMachine);
                connectionGroupsOnMachine.ForEach(
                    o => Logger.LogMessage(string.Format(
                        CultureInfo.InvariantCulture,
                        "Found Name={0}, GroupId={1}, VersionId={2}, packageCount={3}",
                        o.Name, o.GroupId, o.VersionId, o.Packages.Count)));
                return connectionGroupsOnMachine;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Get all shared package containers on the machine
        /// </summary>
        public List<IsolationGroup> GetExistingSharedPackageContainersOnMachine()
        {
            Logger.LogEntry();
            try
            {
                var sharedPackageContainersOnMachine = new List<IsolationGroup>();
                Collection<PSObject> sharedPackageContainers = null;
                try
                {
                    // Same flow as the connection group load, but against shared package
                    // containers; groups built here carry no optional metadata, so
                    // GetMaxConnectionGroupPriority would skip them.
                    string query = string.Format(
                        CultureInfo.InvariantCulture,
                        "Get-AppSharedPackageContainer -Name {0}*",
                        IsolationGroup.Prefix);

                    List<string> errors;
                    sharedPackageContainers = RunScript.Invoke(query, out errors);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Could not get existing connection groups - PowerShell failure", ex);
                    throw;
                }

                if (sharedPackageContainers.Count > 0)
                {
                    sharedPackageContainersOnMachine =
                        sharedPackageContainers.Select(
                            spc => new IsolationGroup(null, spc.Properties["Name"].Value.ToString()))
                            .ToList();
                }
                else
                {
                    Logger.LogMessage("No Shared Package Containers found on the VDA");
                }

                // Packages before policies, for the same reason as in the connection group load.
                AttachExistingSharedPackageContainerPackages(sharedPackageContainersOnMachine);
                AttachPoliciesFromRegistry(sharedPackageContainersOnMachine);
                sharedPackageContainersOnMachine.ForEach(
                    o => Logger.LogMessage(string.Format(
                        CultureInfo.InvariantCulture,
                        "Found Name={0}, GroupId={1}, VersionId={2}, packageCount={3}",
                        o.Name, o.GroupId, o.VersionId, o.Packages.Count)));
                return sharedPackageContainersOnMachine;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Fills RawPolicyString and per-package StartDetailsPolicy on machine groups from their
        /// registry counterparts. Matching is by name, ignoring case and trimming spaces on the
        /// registry name only. Missing registry groups, empty policies and unmatched packages are
        /// only logged, never thrown.
        /// </summary>
        public void AttachPoliciesFromRegistry(IEnumerable<IsolationGroup> isolationGroupsOnMachine)
        {
            Logger.LogEntry();
            try
            {
                foreach (var isolationGroupOnMachine in isolationGroupsOnMachine)
                {
                    // Groups that already hold a policy string are skipped, so calling this a
                    // second time neither overwrites them nor re-reads the registry for them.
                    if (string.IsNullOrEmpty(isolationGroupOnMachine.RawPolicyString))
                    {
                        // The registry is parsed again for each group still lacking a policy.
                        // SingleOrDefault throws InvalidOperationException if two registry entries
                        // share the trimmed name, which aborts the whole loop.
                        var isolationGroupFromRegistry =
                            IsolationGroupsFromRegistry.SingleOrDefault(
                                reg => reg.Name.Trim().Equals(isolationGroupOnMachine.Name, StringComparison.OrdinalIgnoreCase));

                        if (isolationGroupFromRegistry == null)
                        {
                            Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Could not find existing VDA isolation group details, '{0}' in registry!",
                                    isolationGroupOnMachine.Name));
                        }
                        else
                        {
                            // The policy string is copied even when it is empty; that case is only
                            // logged, and the package loop below still runs.
                            isolationGroupOnMachine.RawPolicyString = isolationGroupFromRegistry.RawPolicyString;
                            if (string.IsNullOrEmpty(isolationGroupOnMachine.RawPolicyString))
                            {
                                Logger.LogError(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Could not find policy details about VDA isolation group '{0}' in he registry!",
                                        isolationGroupOnMachine.Name));
                            }

                            // Registry packages drive this loop, so machine packages with no
                            // registry entry keep whatever StartDetailsPolicy they had. Matching
                            // uses the package type's Equals, and two equal packages on the
                            // machine make SingleOrDefault throw.
                            foreach (var package in isolationGroupFromRegistry.Packages)
                            {
                                var packageOnMachine =
                                    isolationGroupOnMachine.Packages.SingleOrDefault(p => p.Equals(package));

                                if (packageOnMachine == null)
                                {
                                    Logger.LogError(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Could not find package details from registry for package, '{0}' on VDA isolation group '{1}' in he registry. Possibly is new and still needs to be added to connection group",
                                            package.ApplicationIdentifier,
                                            isolationGroupOnMachine.Name));
                                }
                                else
                                {
                                    // Copied even when empty; the empty case is only logged.
                                    packageOnMachine.StartDetailsPolicy = package.StartDetailsPolicy;
                                    if (string.IsNullOrEmpty(packageOnMachine.StartDetailsPolicy))
                                    {
                                        Logger.LogError(
                                            string.Format(
                                                CultureInfo.InvariantCulture,
                                                "Could not find package policy details from registry  for package, '{0}' on VDA isolation group '{1}' in he registry!",
                                                package.ApplicationIdentifier,
                                                isolationGroupOnMachine.Name));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Runs one GetPackages query per group and appends an AppVApplication for each package
        /// returned. A failure for any group is logged and rethrown, so later groups get no
        /// packages and the constructor's load fails.
        /// </summary>
        private void AttachExistingConnectionGroupPackages(IEnumerable<IsolationGroup> existingIsolationGroups)
        {
            Logger.LogEntry();
            try
            {
                foreach (var isolationGroup in existingIsolationGroups)
                {
                    // VdaName goes through QuoteArgument so a name holding a single quote stays
                    // one argument; for example Team's becomes 'Team''s'.
                    var query = string.Format(
                        CultureInfo.InvariantCulture,
                        "(Get-AppvClientConnectionGroup -all -Name {0}).GetPackages()",
                        QuoteArgument(isolationGroup.VdaName));

                    Collection<PSObject> packages;
                    try
                    {
                        List<string> errors;
                        packages =
                            RunScript.Invoke(
                                query,
                                out errors);
                    }
                    catch (Exception)
                    {
                        // Only a message naming the group is logged, not the exception itself,
                        // before it is rethrown unchanged.
                        Logger.LogError(SingleAdminHelper.AsError(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Could not get the connection group packages.({0})",
                                    isolationGroup.VdaName)),
                            null,
                            "AttachExistingConnectionGroupPackages");
                        throw;
                    }

                    // An empty result is only logged; the group keeps an empty package list.
                    if (packages.Count > 0)
                    {
                        foreach (var package in packages)
                        {
                            // Each value is read with Value.ToString(), so a package object
                            // lacking one of these four properties, or holding null in one, throws
                            // and ends the whole load.
                            var packageId = package.Properties["PackageId"].Value.ToString();
                            var versionId = package.Properties["VersionId"].Value.ToString();
                            var path = package.Properties["Path"].Value.ToString();
                            var name = package.Properties["Name"].Value.ToString();

                            isolationGroup.AddPackage(
                                new AppVApplication(packageId, versionId, name, path)
                                {
                                    OptionalMetadata = SingleAdminHelper.GetAppVPackageOptionalMetadata(package)
                                });
                        }
                    }
                    else
                    {
                        Logger.LogMessage(string.Format(
                            CultureInfo.InvariantCulture,
                            "No connection group packages found.({0})",
                            isolationGroup.VdaName));
                    }
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Turns up to eleven named properties of a connection group object into string pairs, in
        /// the listed order. A property whose getter throws GetValueInvocationException is logged
        /// and left out, so the list can be shorter. Other exceptions are not caught here, such as
        /// the NullReferenceException from indexing a property the object does not have.
        /// </summary>
        private static List<KeyValuePair<string, string>> GetConnectionGroupOptionalMetaData(
            PSObject connectionGroup)
        {
            var optionalMetadata = new List<KeyValuePair<string, string>>();
            // The Priority entry in this list is what GetMaxConnectionGroupPriority later reads
            // back by key.
            var optionalMetadataFields = new[]
            {
                "InUse", "Priority", "GroupId",
                "VersionId", "Name", "IsEnabledToUser",
                "UserPending", "IsEnabledGlobally", "GlobalPending",
                "InUseByCurrentUser", "PercentLoaded"
            };

            foreach (var optionalMetadataField in optionalMetadataFields)
            {
                try
                {
                    optionalMetadata.Add(new KeyValuePair<string, string>(
                        optionalMetadataField,
                        connectionGroup.Properties[optionalMetadataField].Value.ToString()));
                }
                catch (GetValueInvocationException ex)
                {
                    Logger.LogMessage(string.Format(
                        CultureInfo.InvariantCulture,
                        "Error while trying to retrieve optional isolation group meta data: {0}",
                        ex.Message),
                        true,
                        nameof(GetConnectionGroupOptionalMetaData));
                }
            }

            return optionalMetadata;
        }

        /// <summary>
        /// Removes one connection group version by GroupId and VersionId and reports failure
        /// through the return value rather than exceptions. Only on success is the group taken out
        /// of IsolationGroupsOnMachine, through List.Remove, which matches with the group type's
        /// Equals.
        /// </summary>
        private bool TryRemoveConnectionGroup(IsolationGroup isolationGroup)
        {
            Logger.LogEntry();
            try
            {
                var query = string.Format(
                    CultureInfo.InvariantCulture,
                    "Remove-AppvClientConnectionGroup -GroupId {0} -VersionId {1}",
                    QuoteArgument(isolationGroup.GroupId),
                    QuoteArgument(isolationGroup.VersionId));

                List<string> errors;
                RunScript.Invoke(query, out errors);
                // Any entry in errors counts as failure and leaves the cache unchanged.
                if (errors.Any())
                {
                    foreach (var err in errors)
                    {
                        Logger.LogMessage(SingleAdminHelper.AsError(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pipeline error encountered: '{0}'", err)), nameof(TryRemoveConnectionGroup));
                    }

                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Could not remove connection group ({0})", isolationGroup.VdaName),
                        true,
                        nameof(TryRemoveConnectionGroup));

                    return false;
                }

                IsolationGroupsOnMachine.Remove(isolationGroup);

                Logger.LogMessage(string.Format(
                    CultureInfo.InvariantCulture,
                    "Successfully removed connection group '{0}'", isolationGroup.Name),
                    nameof(TryRemoveConnectionGroup));

                return true;
            }
            catch (Exception)
            {
                var dict = new Dictionary<string, object>()
                {
                    { "IsolationGroupName", isolationGroup.Name },
                    { "IsolationGroupVdaName", isolationGroup.VdaName },
                    { "GroupId", isolationGroup.GroupId },
                };

                Logger.LogMessage(string.Format(
                    CultureInfo.InvariantCulture,
                    "Could not remove connection group '{0}'", isolationGroup.VdaName), true, dict, nameof(TryRemoveConnectionGroup));
                return false;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Disables a connection group version and returns false on any pipeline error or
        /// exception, true otherwise. Unlike removal it does not touch IsolationGroupsOnMachine, so
        /// a disabled group stays in the cache and still takes part in SyncIsolationGroup's
        /// matching by VdaName and overlapping packages.
        /// </summary>
        public bool TryDisableConnectionGroup(IsolationGroup isolationGroup)
        {
            try
            {
                var query = string.Format(
                    CultureInfo.InvariantCulture,
                    "Disable-AppvClientConnectionGroup -GroupId {0} -VersionId {1}",
                    QuoteArgument(isolationGroup.GroupId),
                    QuoteArgument(isolationGroup.VersionId));

                List<string> errors = new List<string>();
                RunScript.Invoke(query, out errors);
                if (errors.Any())
                {
                    foreach (var err in errors)
                    {
                        Logger.LogMessage(SingleAdminHelper.AsError(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pipeline error encountered: '{0}'", err)), nameof(TryDisableConnectionGroup));
                    }
                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Could not disable connection group ({0})", isolationGroup.VdaName),
                        true,
                        nameof(TryDisableConnectionGroup));

                    return false;
                }
            }
            catch (Exception)
            {
                Logger.LogMessage(SingleAdminHelper.AsError(string.Format(
                    CultureInfo.InvariantCulture,
                    "Could not disable connection group '{0}'", isolationGroup.VdaName)),
                    nameof(TryDisableConnectionGroup));
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each container, reads its package family names and maps each one to the installed
        /// main-type packages with that family name, adding one MsixApplication per match. A family
        /// name with no installed main package adds nothing, and one that matches several installed
        /// packages adds several. Query failures are logged and rethrown, as in the connection
        /// group version.
        /// </summary>
        private void AttachExistingSharedPackageContainerPackages(IEnumerable<IsolationGroup> existingIsolationGroups)
        {
            Logger.LogEntry();
            try
            {
                foreach (var isolationGroup in existingIsolationGroups)
                {
                    // The doubled braces become literal braces in string.Format, forming the
                    // PowerShell script blocks; $pfn keeps the family name because $_ is rebound
                    // inside Where.
                    var query = string.Format(
                        CultureInfo.InvariantCulture,
                        "(Get-AppSharedPackageContainer -Name {0}).PackageFamilyNames | foreach-object {{ $pfn = $_; Get-AppxPackage -PackageTypeFilter Main | Where {{ $_.PackageFamilyName -eq $pfn }} }}",
                        QuoteArgument(isolationGroup.VdaName));

                    Collection<PSObject> packages;
                    try
                    {
                        List<string> errors;
                        packages = RunScript.Invoke(query, out errors);
                    }
                    catch (Exception)
                    {
                        Logger.LogError(SingleAdminHelper.AsError(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Could not get the Shared Package Conatiner's packages.({0})",
                                    isolationGroup.VdaName)),
                            null,
                            "AttachExistingSharedPackageContainerPackages");
                        throw;
                    }

                    if (packages.Count > 0)
                    {
                        foreach (var package in packages)
                        {
                            var name = package.Properties["Name"].Value.ToString();
                            var publisher = package.Properties["Publisher"].Value.ToString();
                            var version = package.Properties["Version"].Value.ToString();
                            var installLocation = package.Properties["InstallLocation"].Value.ToString();

                            isolationGroup.AddPackage(new MsixApplication(name, publisher, version, String.Empty, installLocation));
                        }
                    }
                    else
                    {
                        Logger.LogMessage(string.Format(
                            CultureInfo.InvariantCulture,
                            "No Shared package Conatiner packages found.({0})",
                            isolationGroup.VdaName));
                    }
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Removes a container by its VdaName, with the same contract as TryRemoveConnectionGroup:
        /// false on pipeline errors or exceptions, and the cache entry is removed only on success.
        /// </summary>
        private bool TryRemoveSharedPackageContainer(IsolationGroup isolationGroup)
        {
            Logger.LogEntry();
            try
            {
                var query = string.Format(
                    CultureInfo.InvariantCulture,
                    "Remove-AppSharedPackageContainer -Name {0}",
                    QuoteArgument(isolationGroup.VdaName));

                List<string> errors;
                RunScript.Invoke(query, out errors);
                if (errors.Any())
                {
                    foreach (var err in errors)
                    {
                        Logger.LogMessage(SingleAdminHelper.AsError(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pipeline error encountered: '{0}'", err)), nameof(TryRemoveSharedPackageContainer));
                    }

                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Could not remove Shared Package Container ({0})", isolationGroup.VdaName),
                        true,
                        nameof(TryRemoveSharedPackageContainer));

                    return false;
                }

                IsolationGroupsOnMachine.Remove(isolationGroup);

                Logger.LogMessage(string.Format(
                    CultureInfo.InvariantCulture,
                    "Successfully removed Shared Package Container'{0}'", isolationGroup.VdaName),
                    nameof(TryRemoveSharedPackageContainer));

                return true;
            }
            catch (Exception)
            {
                var dict = new Dictionary<string, object>()
                {
                    { "IsolationGroupName", isolationGroup.Name },
                    { "IsolationGroupVdaName", isolationGroup.VdaName },
                    { "GroupId", isolationGroup.GroupId },
                };

                Logger.LogMessage(string.Format(
                    CultureInfo.InvariantCulture,
                    "Could not remove Shared Package Container '{0}'", isolationGroup.VdaName), true, dict, nameof(TryRemoveSharedPackageContainer));
                return false;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Parses every isolation group blob string into an IsolationGroup. The whole string goes
        /// to the IsolationGroup constructor, while the '|'-separated segments after the first are
        /// read here as package entries and added in order. Empty blob strings are logged and
        /// skipped, so the result can hold fewer groups than there are blobs.
        /// </summary>
        private static List<IsolationGroup> GetIsolationGroupsFromRegistry()
        {
            var isolationGroupsFromRegistry = new List<IsolationGroup>();

            var isolationGroupStrings = PowerShellHelper.GetRegistryBinaryObjectStrings(BlobType.IsolationGroup);
            foreach (var isolationGroupString in isolationGroupStrings)
            {
                if (!string.IsNullOrEmpty(isolationGroupString))
                {
                    var startDetailsStrings = isolationGroupString.Split('|');

                    var isolationGroup = new IsolationGroup(isolationGroupString);
                    Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Isolation group in registry: Name={0}, Id={1}",
                                isolationGroup.Name,
                                isolationGroup.GroupId),
                            nameof(GetIsolationGroupsFromRegistry));

                    // Skip(1) leaves the first segment out of the package entries. Example: for
                    // the blob A|x;y|G, the entry x;y splits into two parts and is used as it is.
                    // The entry G is a single part, and if it parses as a GUID it is first
                    // expanded into a full start details policy.
                    foreach (var startDetailsString in startDetailsStrings.Skip(1))
                    {
                        var pair = startDetailsString;

                        var actualPair = pair.Split(';');
                        var packageFamilyName = actualPair[0];

                        Guid packageFamilyNameGuid;
                        // Expansion happens only for a lone GUID; a lone non-GUID such as abc
                        // keeps its text and is passed on as a one-part entry.
                        if (actualPair.Length == 1 &&
                            Guid.TryParse(packageFamilyName, out packageFamilyNameGuid))
                        {
                            pair = SingleAdminHelper.ExpandIdentifierToStartDetailsPolicy(packageFamilyName);
                        }

                        // This tests the length of the string, not the number of parts: a
                        // one-character entry, or an expansion that returned null or empty, is
                        // logged and skipped, while longer entries go on.
                        if (string.IsNullOrEmpty(pair) ||
                            pair.Length == 1)
                        {
                            Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "**Could not find Start Details Policy for application: {0}",
                                    packageFamilyName),
                                nameof(GetIsolationGroupsFromRegistry));
                            continue;
                        }

                        // The entry is split again because the expansion above may have replaced
                        // the original text with a ';'-separated policy.
                        var package = SingleAdminHelper.MakePackagedApplication(pair.Split(';'));
                        isolationGroup.AddPackage(package);

                        var dict = new Dictionary<string, object>()
                        {
                            { "ApplicationIdentifier", package.ApplicationIdentifier },
                            { "SourcePath", package.SourcePath }
                        };

                        Logger.LogMessage(string.Format(
                            CultureInfo.InvariantCulture,
                            "{0}: The ApplicationStartDetails in group are: Name={1}, SourcePath={2}",
                            isolationGroup.Name,
                            package.ApplicationIdentifier,
                            package.SourcePath), true, dict, nameof(GetIsolationGroupsFromRegistry));
                    }

                    isolationGroupsFromRegistry.Add(isolationGroup);
                }
                else
                {
                    Logger.LogMessage(string.Format(
                        CultureInfo.InvariantCulture,
                        $"The IsolationGroupStartDetails are empty"), nameof(GetIsolationGroupsFromRegistry));
                }
            }

            return isolationGroupsFromRegistry;
        }

        /// <summary>
        /// Brings the machine into line with one wanted group. Existing groups with the same
        /// VdaName are kept if the newest already has the same packages in the same order;
        /// otherwise they are removed. The new group is then created as a connection group, a
        /// shared package container, or both, by the kinds of packages it holds. The passed group
        /// is changed: ids are set on creation, and MSIX packages that fail to install are removed.
        /// </summary>
        public void SyncIsolationGroup(IsolationGroup newIsolationGroup)
        {
            Logger.LogEntry();
            try
            {
                // ToArray takes a snapshot, which is needed because RemoveIsolationGroups below
                // takes entries out of IsolationGroupsOnMachine while these groups are being
                // enumerated.
                IsolationGroup[] matchingConnectionGruopsOnMachine = IsolationGroupsOnMachine
                    .Where(ig => newIsolationGroup.VdaName.Equals(ig.VdaName, StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                if (matchingConnectionGruopsOnMachine.Any())
                {
                    // Picks the group with the greatest VersionId by Guid comparison; on a tie the
                    // earlier one stays, since only a strictly greater value replaces curMax. With
                    // a single match no parsing happens; otherwise a VersionId that is null or not
                    // a GUID makes new Guid throw and ends the sync.
                    var highestExistingIsolationGroupVersion = matchingConnectionGruopsOnMachine.Aggregate
                    (
                        (curMax, x) => new Guid(x.VersionId).CompareTo(new Guid(curMax.VersionId)) <= 0 ? curMax : x
                    );

                    // SequenceEqual is order-sensitive, so the same packages in a different order
                    // count as a change and lead to recreation.
                    if (newIsolationGroup.Packages.SequenceEqual(highestExistingIsolationGroupVersion.Packages))
                    {
                        // Older versions and duplicates are removed even when nothing new needs
                        // creating.
                        var toBeRemoved = matchingConnectionGruopsOnMachine.Where(o => o != highestExistingIsolationGroupVersion);
                        RemoveIsolationGroups(toBeRemoved);
                        Logger.LogMessage(string.Format(
                            CultureInfo.InvariantCulture,
                            "No need to update connection group - ({0}).",
                            PrintIsolationGroupDebugInfo(newIsolationGroup)),
                            nameof(SyncIsolationGroup));
                        return;
                    }

                    // The highest version goes too, since it is about to be superseded. Removal
                    // results are not checked, so a group that failed to go stays in the cache and
                    // can be counted as overlapping below.
                    RemoveIsolationGroups(matchingConnectionGruopsOnMachine);

                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Highest existing connection group on VDA which will be superceded = '{0}'",
                            PrintIsolationGroupDebugInfo(highestExistingIsolationGroupVersion)),
                        nameof(SyncIsolationGroup));

                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "New connection group to be created on VDA as its packages differ = '{0}'",
                            PrintIsolationGroupDebugInfo(newIsolationGroup)),
                        nameof(SyncIsolationGroup));
                }

                // Only exactly one package stops here. A group with no packages falls through, and
                // both creation branches below then do nothing because neither kind of package is
                // present.
                if (newIsolationGroup.Packages.Count == 1)
                {
                    Logger.LogMessage("New Isolation Group is not being created on the VDA because it contains only 1 package.", nameof(SyncIsolationGroup));
                    return;
                }

                // Computed after the removals above, so superseded groups that were removed no
                // longer count. ToArray freezes the result, so a group created later in this
                // method is not part of it. Contains matches with the package type's Equals.
                var existsInOtherConnectionGroups = IsolationGroupsOnMachine
                    .Where(ecg => ecg.Packages.Any(p => newIsolationGroup.Packages.Contains(p)))
                    .ToArray();

                if (newIsolationGroup.AppVPackages.Any())
                {
                    // Example: if the overlapping groups carry Priority values 2 and 5, the new
                    // group gets 6; if none has a usable Priority, it gets 0 + 1 = 1. With no
                    // overlap it stays 0.
                    int priority = 0;
                    if (existsInOtherConnectionGroups.Any())
                    {
                        priority = GetMaxConnectionGroupPriority(existsInOtherConnectionGroups) + 1;
                        Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Found existing connection groups with overlapping packages in it. Lowering new connection group ({0}) priority",
                                newIsolationGroup.VdaName),
                            nameof(SyncIsolationGroup));
                    }

                    // The returned path exists only when XML was written, hence the File.Exists
                    // check before adding.
                    var createIsolationGroupXml = CreateIsolationGroupXml(newIsolationGroup, priority, false);

                    if (File.Exists(createIsolationGroupXml))
                    {
                        var query = string.Format(
                                CultureInfo.InvariantCulture,
                                "Add-AppvClientConnectionGroup -Path \"{0}\"",
                                createIsolationGroupXml);

                        // On success CreateConnectionGroup has already set GroupId, VersionId and
                        // metadata on this same object, so the cache receives the filled-in group.
                        if (CreateConnectionGroup(query, ref newIsolationGroup))
                        {
                            IsolationGroupsOnMachine.Add(newIsolationGroup);

                            Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Updated connection group count to {0}",
                                    IsolationGroupsOnMachine.Count),
                                nameof(SyncIsolationGroup));
                        }

                        // The temporary file is deleted whether or not creation worked; a failed
                        // delete is only logged.
                        try
                        {
                            File.Delete(createIsolationGroupXml);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Unable to delete temporary Connection Group definition file", ex,
                                nameof(SyncIsolationGroup));
                        }
                    }
                }

                // This runs independently of the App-V branch, so a group holding both kinds of
                // package is created both as a connection group and as a shared package container.
                if (newIsolationGroup.MsixPackages.Any())
                {
                    // For MSIX, overlapping groups of any kind are removed outright instead of
                    // being given a priority. The snapshot holds only groups that existed before
                    // the creation above, so a connection group just created is not removed here.
                    if (existsInOtherConnectionGroups.Any())
                    {
                        RemoveIsolationGroups(existsInOtherConnectionGroups);
                    }

                    // ToList copies the sequence because failing packages are removed from
                    // newIsolationGroup.Packages inside this loop.
                    foreach (var msixApp in newIsolationGroup.MsixPackages.ToList())
                    {
                        var psHelper = new PowerShellHelper(RunScript);
                        if (psHelper.TryAddMsixPackage(msixApp.StartDetailsPolicy))
                        {
                            msixApp.PackageFamilyName = psHelper.GetMsixPackage(msixApp, false).Properties["PackageFamilyName"].Value.ToString();
                        }
                        else
                        {
                            Logger.LogMessage(
                                "The msix package could not be added for the user. It will be excluded from the Shared Package Container definition",
                                nameof(SyncIsolationGroup));
                            newIsolationGroup.Packages.Remove(msixApp);
                        }
                    }

                    // Count is over the whole Packages list, which can hold App-V as well as MSIX
                    // entries, as PrintIsolationGroupDebugInfo shows; packages removed in the loop
                    // above no longer count.
                    if (newIsolationGroup.Packages.Count < 2)
                    {
                        Logger.LogMessage("New Shared Package Container is not being created on the VDA because it has fewer than 2 valid packages.", nameof(SyncIsolationGroup));
                        return;
                    }

                    // Containers take no priority, so 0 is passed and the container branch of
                    // CreateIsolationGroupXml ignores it.
                    string createIsolationGroupXml = CreateIsolationGroupXml(newIsolationGroup, 0, true);

                    if (File.Exists(createIsolationGroupXml))
                    {
                        var query = string.Format(
                                CultureInfo.InvariantCulture,
                                "Add-AppSharedPackageContainer -Path \"{0}\"",
                                createIsolationGroupXml);

                        // On success only GroupId is set, from the container's Id; VersionId keeps
                        // whatever value it had.
                        if (CreateSharedPackageConatiner(query, ref newIsolationGroup))
                        {
                            IsolationGroupsOnMachine.Add(newIsolationGroup);
                        }

                        try
                        {
                            File.Delete(createIsolationGroupXml);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Unable to delete temporary Shared Package Container definition file", ex,
                                nameof(SyncIsolationGroup));
                        }
                    }
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Builds a one-line text of a group and its packages for logging. Packages are listed by
        /// type, App-V first, then MSIX, then app attach, so the order can differ from Packages,
        /// and packages of any other type are left out.
        /// </summary>
        private static string PrintIsolationGroupDebugInfo(IsolationGroup isolationGroup)
        {
            var packageInfo = new List<string>();

            isolationGroup.Packages.OfType<AppVApplication>().ToList().ForEach(application => packageInfo.Add(string.Format(CultureInfo.InvariantCulture, "{{ApplicationIdentifier='{0}', PackageGuid= '{1}', VersionGuid='{2}', SourcePath='{3}'}}", application.ApplicationIdentifier, application.PackageGuid, application.VersionGuid, application.SourcePath)));
            isolationGroup.Packages.OfType<MsixApplication>().ToList().ForEach(application => packageInfo.Add(string.Format(CultureInfo.InvariantCulture, "{{ApplicationIdentifier='{0}', SourcePath='{1}', publisher='{2}', PackageFamilyName='{3}'}}", application.ApplicationIdentifier, application.SourcePath, application.Publisher, application.PackageFamilyName)));
            isolationGroup.Packages.OfType<AppAttachApplication>().ToList().ForEach(application => packageInfo.Add(string.Format(CultureInfo.InvariantCulture, "{{ApplicationIdentifier='{0}', SourcePath='{1}',  ParentFolder='{2}',  PackageFamilyName='{3}'}}", application.ApplicationIdentifier, application.SourcePath, application.ParentFolder, application.PackageFamilyName)));

            return string.Format(
                CultureInfo.InvariantCulture,
                "Isolation Group {{Name='{0}', VdaName='{1}', GroupId='{2}', VersionId='{3}', Packages='{4}'}}",
                isolationGroup.Name,
                isolationGroup.VdaName,
                isolationGroup.GroupId,
                isolationGroup.VersionId,
                string.Join(",", packageInfo.ToArray()));
        }

        /// <summary>
        /// Removes each group by the kinds of packages it holds: App-V packages lead to a
        /// connection group removal, MSIX packages to a container removal, and a group with both
        /// gets both. A group with neither is left alone. Results are ignored, and successful
        /// removals change IsolationGroupsOnMachine, so callers must pass a copy rather than a live
        /// view of that list.
        /// </summary>
        private void RemoveIsolationGroups(IEnumerable<IsolationGroup> isolationGroups)
        {
            Logger.LogEntry();
            try
            {
                foreach (var isolationGroup in isolationGroups)
                {
                    if (isolationGroup.AppVPackages.Any())
                    {
                        TryRemoveConnectionGroup(isolationGroup);
                    }

                    if (isolationGroup.MsixPackages.Any())
                    {
                        TryRemoveSharedPackageContainer(isolationGroup);
                    }
                }
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Returns the largest integer Priority among the given groups' metadata, never below 0.
        /// Groups without metadata, or whose Priority is missing or not an integer, are skipped.
        /// Example: values "3", "abc" and none give 3; only negative values give 0.
        /// </summary>
        private static int GetMaxConnectionGroupPriority(IEnumerable<IsolationGroup> existsInOtherConnectionGroups)
        {
            Logger.LogEntry();
            try
            {
                int maxConnectionGroupPriority = 0;

                foreach (var connectionGroup in existsInOtherConnectionGroups)
                {
                    if (connectionGroup.OptionalMetadata == null)
                    {
                        Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Could not determine priority for the connection group '{0}' because it has no meta data associated with it. Assuming it has the highest priority({1})",
                                connectionGroup.VdaName,
                                0),
                            nameof(GetMaxConnectionGroupPriority));

                        continue;
                    }

                    // SingleOrDefault throws if Priority appears twice. When it is absent the
                    // default pair has a null Value, which TryParse rejects, so the group is
                    // skipped.
                    var priorityMetaData = connectionGroup.OptionalMetadata.SingleOrDefault(meta => meta.Key.Equals("Priority"));

                    int conGrpPriorityValue;
                    if (!int.TryParse(priorityMetaData.Value, out conGrpPriorityValue))
                    {
                        Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Could not determine priority for the connection group '{0}' because could not represent its priority as an integer. Assuming it has the highest priority({1})",
                                connectionGroup.VdaName,
                                0),
                            nameof(GetMaxConnectionGroupPriority));

                        continue;
                    }

                    if (conGrpPriorityValue > maxConnectionGroupPriority)
                    {
                        maxConnectionGroupPriority = conGrpPriorityValue;
                    }
                }

                Logger.LogMessage(string.Format(
                    CultureInfo.InvariantCulture,
                    "Determined new connection group priority is {0}", maxConnectionGroupPriority),
                    nameof(GetMaxConnectionGroupPriority));
                return maxConnectionGroupPriority;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Enables a connection group version and judges success only by whether the command
        /// returned an object. Pipeline errors are neither logged nor checked, and exceptions are
        /// not caught, so they reach the caller. The name shown in the log comes from the first
        /// returned object.
        /// </summary>
        public bool TryEnableConnectionGroup(string groupId, string versionId)
        {
            // Every format argument is a string, so using the current culture here does not change
            // the output.
            var query = string.Format(
                CultureInfo.CurrentCulture,
                "Enable-AppvClientConnectionGroup -GroupId {0} -VersionId {1}",
                QuoteArgument(groupId),
                QuoteArgument(versionId));

            List<string> errors;
            var results = RunScript.Invoke(query, out errors);
            if (results.Count > 0)
            {
                var name = results[0].Properties["Name"].Value.ToString();

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                        "The Connection Group, '{0}' was successfully enabled (GroupId='{1}' VersionId='{2}')",
                        name, groupId, versionId)
                        , nameof(TryEnableConnectionGroup));
                return true;
            }

            var dict = new Dictionary<string, object>()
            {
                { "GroupId", groupId },
                { "VersionId", versionId },
            };

            Logger.LogMessage(
                SingleAdminHelper.AsError("The Connection Group could not be enabled"), true, dict,
                nameof(TryEnableConnectionGroup));

            return false;
        }

        /// <summary>
        /// Runs the add command and copies the new group's ids and metadata from the first returned
        /// object into newIsolationGroup. Pipeline errors are logged but do not decide the outcome;
        /// a returned object means success. If nothing is returned, GroupId and VersionId are reset
        /// to null; if the call throws, they are reset too and the exception goes back to
        /// SyncIsolationGroup.
        /// </summary>
        private bool CreateConnectionGroup(string query, ref IsolationGroup newIsolationGroup)
        {
            Logger.LogEntry();
            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Creating Connection group '{0}'", newIsolationGroup.Name), nameof(CreateConnectionGroup));

                Collection<PSObject> results;
                List<string> errors;

                try
                {
                    errors = new List<string>();
                    results = RunScript.Invoke(query, out errors);
                    errors.ForEach((string e) => { Logger.LogMessage(SingleAdminHelper.AsError(e), nameof(CreateConnectionGroup)); });
                }
                catch (Exception ex)
                {
                    var dict = new Dictionary<string, object>()
                    {
                        { "IsolationGroupName", newIsolationGroup.Name },
                        { "IsolationGroupId", newIsolationGroup.GroupId },
                        { "VdaName", newIsolationGroup.VdaName },
                    };

                    Logger.LogMessage(SingleAdminHelper.AsError(
                        string.Format(CultureInfo.InvariantCulture, "Exception Caught while calling RunScript '{0}' /n ex.Message-{1} ex.TARGETSITE-{2}", query, ex.Message, ex.TargetSite)), true, dict,
                        nameof(CreateConnectionGroup));

                    // Clearing the ids means no caller sees ids on a group that was not created;
                    // the rethrow also skips the cache update in SyncIsolationGroup.
                    newIsolationGroup.GroupId = newIsolationGroup.VersionId = null;
                    throw;
                }

                if (results.Count > 0)
                {
                    newIsolationGroup.GroupId = results[0].Properties["GroupId"].Value.ToString();
                    newIsolationGroup.VersionId = results[0].Properties["VersionId"].Value.ToString();
                    newIsolationGroup.OptionalMetadata = GetConnectionGroupOptionalMetaData(results[0]);

                    var dict = new Dictionary<string, object>()
                    {
                        { "IsolationGroupName", newIsolationGroup.Name },
                        { "IsolationGroupId", newIsolationGroup.GroupId },
                        { "VdaName", newIsolationGroup.VdaName },
                    };

                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Successfully created connection group '{0}' (IDs {1}:{2})",
                            newIsolationGroup.Name, newIsolationGroup.GroupId, newIsolationGroup.VersionId),
                        true, dict,
                        nameof(CreateConnectionGroup));
                    return true;
                }

                newIsolationGroup.GroupId = newIsolationGroup.VersionId = null;
                return false;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Writes the definition for a connection group (flag false, App-V packages) or a shared
        /// package container (flag true, MSIX packages) to a new randomly named file in the temp
        /// folder and returns its path. When the chosen kind has no packages, nothing is written
        /// but the path is still returned, so callers test File.Exists and delete the file after
        /// use.
        /// </summary>
        private static string CreateIsolationGroupXml(IsolationGroup isolationGroup, int priority, bool sharedPackageContainer)
        {
            Logger.LogEntry();
            try
            {
                string destXML = null;

                if (!sharedPackageContainer && isolationGroup.AppVPackages.Any())
                {
                    var packagesString = string.Empty;
                    foreach (var package in isolationGroup.AppVPackages)
                    {
                        // Each package contributes two XML comments, holding its identifier and
                        // source path, and one Package element holding its package and version
                        // GUIDs.
                        packagesString +=
                            string.Format(
                                CultureInfo.CurrentCulture,
                                "<!-- Application name: {0} -->", package.ApplicationIdentifier);
                        packagesString +=
                            string.Format(
                                CultureInfo.CurrentCulture,
                                "<!-- Original source path : {0} -->", package.SourcePath);

                        packagesString +=
                            string.Format(
                                CultureInfo.CurrentCulture,
                                "<appv:Package PackageId=\"{0}\" VersionId=\"{1}\" IsOptional=\"false\" />",
                                package.PackageGuid, package.VersionGuid);

                        Logger.LogMessage(string.Format(
                            CultureInfo.InvariantCulture,
                            "Package Id is {0}, Version Id is {1}", package.PackageGuid, package.VersionGuid), nameof(CreateIsolationGroupXml));
                    }

                    // The group's current GroupId is reused as the connection group id, while each
                    // call makes a new version id from NativeMethods.NewSequentialId.
                    var connectionGroupGuid = isolationGroup.GroupId;
                    var connectionGroupVersionGuid = NativeMethods.NewSequentialId();

                    // The display name is VdaName, or Unnamed when Name is empty. It is escaped
                    // below with SecurityElement.Escape, so for example A&B becomes A&amp;B.
                    var connectionGroupName = string.IsNullOrEmpty(isolationGroup.Name) ? "Unnamed" : isolationGroup.VdaName;

                    Logger.LogMessage(string.Format(
                        CultureInfo.InvariantCulture,
                        "Connection Group Id is {0}, Connection Group Version Id is {1}", isolationGroup.GroupId, connectionGroupVersionGuid), nameof(CreateIsolationGroupXml));

                    // The placeholders are not in order: {0} is the group id, {1} the version, {4}
                    // the priority, {3} the display name and {2} the package elements.
                    destXML =
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "<?xml version=\"1.0\" encoding=\"UTF-8\"?> <appv:AppConnectionGroup xmlns=\"http://schemas.microsoft.com/appv/2014/virtualapplicationconnectiongroup\" xmlns:appv=\"http://schemas.microsoft.com/appv/2014/virtualapplicationconnectiongroup\" AppConnectionGroupId=\"{0}\" " + "VersionId=\"{1}\" Priority=\"{4}\" DisplayName=\"{3}\"> <appv:Packages>{2}" + "</appv:Packages></appv:AppConnectionGroup>",
                            connectionGroupGuid,
                            connectionGroupVersionGuid,
                            packagesString,
                            SecurityElement.Escape(connectionGroupName),
                            priority.ToString(CultureInfo.CurrentCulture));
                }

                // The flag makes the two branches exclusive, so at most one XML text is produced.
                if (sharedPackageContainer && isolationGroup.MsixPackages.Any())
                {
                    var packagesString = string.Empty;
                    foreach (var package in isolationGroup.MsixPackages)
                    {
                        // Each entry gives only the family name, so PackageFamilyName must already
                        // be set; SyncIsolationGroup sets it after adding each package.
                        packagesString +=
                            string.Format(
                                CultureInfo.CurrentCulture,
                                "<PackageFamily Name=\"{0}\"/> ", package.PackageFamilyName);
                    }

                    var connectionGroupName = string.IsNullOrEmpty(isolationGroup.Name) ? "Unnamed" : isolationGroup.VdaName;

                    Logger.LogMessage(string.Format(
                        CultureInfo.InvariantCulture,
                        "Shared Package Container Name is {0}", connectionGroupName), nameof(CreateIsolationGroupXml));

                    destXML =
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "<AppSharedPackageContainer Name=\"{0}\">{1}" + "</AppSharedPackageContainer>",
                            SecurityElement.Escape(connectionGroupName),
                            packagesString);
                }

                // GetRandomFileName only makes a random name and creates no file, so the existence
                // check below rarely finds anything to delete.
                var outputPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Logger.LogMessage(string.Format(
                    CultureInfo.InvariantCulture,
                    "Using Isolation Group output path: '{0}'", outputPath), nameof(CreateIsolationGroupXml));

                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                if (String.IsNullOrEmpty(destXML))
                {
                    Logger.LogMessage("There is no isolation group xml to create", nameof(CreateIsolationGroupXml));
                }
                else
                {
                    using (FileStream fs = File.Create(outputPath))
                    {
                        // The bytes are UTF-8, matching the encoding named in the XML declaration;
                        // GetBytes does not add a byte order mark.
                        byte[] info = new UTF8Encoding(true).GetBytes(destXML);
                        fs.Write(info, 0, info.Length);
                    }
                }

                return outputPath;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Same contract as CreateConnectionGroup, but for a shared package container: success sets
        /// only GroupId, from the returned Id property, and no metadata is read. A missing result
        /// or an exception resets GroupId and VersionId to null, and the exception is rethrown.
        /// </summary>
        private bool CreateSharedPackageConatiner(string query, ref IsolationGroup newIsolationGroup)
        {
            Logger.LogEntry();
            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Creating Shared Package Container '{0}'", newIsolationGroup.Name), nameof(CreateSharedPackageConatiner));

                Collection<PSObject> results;
                List<string> errors;

                try
                {
                    errors = new List<string>();
                    results = RunScript.Invoke(query, out errors);
                    errors.ForEach((string e) => { Logger.LogMessage(SingleAdminHelper.AsError(e), nameof(CreateSharedPackageConatiner)); });
                }
                catch (Exception ex)
                {
                    var dict = new Dictionary<string, object>()
                    {
                        { "IsolationGroupName", newIsolationGroup.Name },
                        { "IsolationGroupId", newIsolationGroup.GroupId },
                        { "VdaName", newIsolationGroup.VdaName },
                    };

                    Logger.LogMessage(SingleAdminHelper.AsError(
                        string.Format(CultureInfo.InvariantCulture, "Exception Caught while calling RunScript '{0} /n ex.Message-{1} ex.TARGETSITE-{2}", query, ex.Message, ex.TargetSite)), true, dict,
                        nameof(CreateSharedPackageConatiner));

                    newIsolationGroup.GroupId = newIsolationGroup.VersionId = null;
                    throw;
                }

                if (results.Count > 0)
                {
                    // VersionId is not touched on success, so it keeps whatever value the group
                    // had before.
                    newIsolationGroup.GroupId = results[0].Properties["Id"].Value.ToString();

                    var dict = new Dictionary<string, object>()
                    {
                        { "IsolationGroupName", newIsolationGroup.Name },
                        { "IsolationGroupId", newIsolationGroup.GroupId },
                        { "VdaName", newIsolationGroup.VdaName },
                    };

                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Successfully created Shared Package Conatiner '{0}' {1})",
                            newIsolationGroup.Name, newIsolationGroup.GroupId),
                        true, dict,
                        nameof(CreateSharedPackageConatiner));
                    return true;
                }

                newIsolationGroup.GroupId = newIsolationGroup.VersionId = null;
                return false;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// True when any registry group's raw policy string contains identifier as a substring,
        /// compared case-sensitively; a short identifier can therefore match inside a longer one.
        /// The registry is parsed again on every call.
        /// </summary>
        public bool IsApplicationInIsolationGroups(string identifier)
        {
            return IsolationGroupsFromRegistry.Select(ig => ig.RawPolicyString).Any(p => p.Contains(identifier));
        }

        /// <summary>
        /// Matches App-V packages in registry groups on both package and version GUID strings,
        /// ignoring case under the current culture; a matching package GUID with a different
        /// version does not count.
        /// </summary>
        public bool IsApplicationInIsolationGroups(string packageGuid, string versionGuid)
        {
            return IsolationGroupsFromRegistry.SelectMany(ig => ig.Packages.OfType<AppVApplication>()).Any(
                p =>
                    p.PackageGuid.Equals(packageGuid, StringComparison.CurrentCultureIgnoreCase) &&
                    p.VersionGuid.Equals(versionGuid, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Disables each machine group whose Name has no exact, case-sensitive match in the given
        /// registry list. Unlike AttachPoliciesFromRegistry, names are not trimmed or compared
        /// without case, so a name that differs only in case counts as redundant. Disable results
        /// are ignored and the cache is left as it is.
        /// </summary>
        public void DisableRedundantIsolationGroupsOnVda(List<IsolationGroup> existingIsolationGroupsOnVda, List<IsolationGroup> isolationGroupsInRegistry)
        {
            foreach (var existing in existingIsolationGroupsOnVda)
            {
                if (!isolationGroupsInRegistry.Exists(eigir => eigir.Name == existing.Name))
                {
                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Attempting to disable connection group '{0}'...", existing.Name),
                        nameof(DisableRedundantIsolationGroupsOnVda));

                    TryDisableConnectionGroup(existing);
                }
            }
        }

        /// <summary>
        /// Removes connection groups whose name has no exact match among the registry groups.
        /// Groups without App-V packages, such as shared package containers, are never removed
        /// here.
        /// </summary>
        public void RemoveRedundantIsolationGroupsOnVda()
        {
            // Iterating over an array copy is needed because successful removals take items out of
            // IsolationGroupsOnMachine during the loop.
            var onMachines = IsolationGroupsOnMachine.ToArray();
            for (int i = 0; i < onMachines.Length; i++)
            {
                var isolationGroupOnMachine = onMachines[i];
                // The registry is parsed again for every group checked.
                if (!IsolationGroupsFromRegistry.Exists(ig => ig.Name == isolationGroupOnMachine.Name))
                {
                    if (isolationGroupOnMachine.AppVPackages.Any())
                    {
                        Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Attempting to remove Connection Group '{0}'...", isolationGroupOnMachine.Name),
                            nameof(RemoveRedundantIsolationGroupsOnVda));

                        if (TryRemoveConnectionGroup(isolationGroupOnMachine))
                        {
                            IsolationGroupsOnMachine.Remove(isolationGroupOnMachine);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a PowerShell single-quoted string literal: EscapeSingleQuotedStringContent
        /// doubles embedded single quotes, so Team's becomes 'Team''s', and null becomes the
        /// literal ''.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }
    }
}
