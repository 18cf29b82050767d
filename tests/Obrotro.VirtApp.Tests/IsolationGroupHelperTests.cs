/*
 * Tests IsolationGroupHelper, which maps isolation-group policies onto App-V connection groups in
 * the client state. Each test builds a machine with three packages, three connection groups and
 * the XD-Office policy, then passes machine.RunScript to the helper. It compares the helper's
 * view, or the stored groups as summarized by GroupsInState, with the expected result. The tests
 * show that a changed group is replaced at the end of the list, and that groups no policy names
 * are disabled and removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.VirtApp.Tests
{
    public class IsolationGroupHelperTests
    {
        private const string OfficeGroupId = "7d7f2a9e-4a5b-4c1d-9f00-1b2c3d4e5f60";
        private const string OfficeVersionId = "00000000-0000-0000-0000-000000000001";
        private const string OldGroupId = "5e6f7a8b-9c0d-4e1f-8a2b-3c4d5e6f7a8b";
        private const string ThirdPackageGuid = "2d0a3f4e-5b6c-4d7e-8f90-a1b2c3d4e5f6";
        private const string ThirdVersionGuid = "3e1b4a5f-6c7d-4e8f-9a01-b2c3d4e5f6a7";
        /// <summary>
        /// Start details are semicolon-separated: type, package path, package GUID, version GUID,
        /// name.
        /// </summary>
        internal static readonly string OtherStartDetails = @"AppV;\\server\share\Other.appv;" + AppVClientTests.OtherPackageGuid + ";" + AppVClientTests.OtherVersionGuid + ";Other";
        private static readonly string ThirdStartDetails = @"AppV;\\server\share\Third.appv;" + ThirdPackageGuid + ";" + ThirdVersionGuid + ";Third";
        /// <summary>
        /// The policy format is GroupId;name;description followed by |-separated members. Reader is
        /// given by full start details and Other only by package GUID, which must be resolved
        /// through the ApplicationStartDetails policy.
        /// </summary>
        private static readonly string OfficePolicy = OfficeGroupId + ";XD-Office;Office apps|" + PackagedApplicationTests.AppVStartDetails + "|" + AppVClientTests.OtherPackageGuid;

        /// <summary>
        /// Builds a connection-group record with version OfficeVersionId and all flags false. Each
        /// member gets the version that belongs to its GUID, and any GUID other than Reader's or
        /// Third's gets Other's version.
        /// </summary>
        private static object Group(string groupId, string name, int priority, params string[] packageGuids)
        {
            return new
            {
                GroupId = groupId, VersionId = OfficeVersionId, Name = name, Priority = priority, InUse = false, IsEnabledToUser = false, UserPending = false,
                IsEnabledGlobally = false, GlobalPending = false, InUseByCurrentUser = false, PercentLoaded = 100,
                Packages = packageGuids.Select(guid => new { PackageId = guid, VersionId = guid == PackagedApplicationTests.PackageGuid ? PackagedApplicationTests.VersionGuid : guid == ThirdPackageGuid ? ThirdVersionGuid : AppVClientTests.OtherVersionGuid }).ToArray(),
            };
        }

        /// <summary>
        /// Three App-V packages, Third with no version; the connection groups XD-Office (Reader and Other), XD-Old and Manual; the policy of XD-Office.
        /// </summary>
        private static StubMachine MachineWithConnectionGroups()
        {
            // Third is written with a null version, and the Manual group reuses Third's package
            // GUID as its group id.
            var machine = new StubMachine();
            machine.Write("appv-client.json", new
            {
                Packages = new[]
                {
                    AppVClientTests.Package(PackagedApplicationTests.PackageGuid, PackagedApplicationTests.VersionGuid, "Reader", true),
                    AppVClientTests.Package(AppVClientTests.OtherPackageGuid, AppVClientTests.OtherVersionGuid, "Other", true),
                    AppVClientTests.Package(ThirdPackageGuid, ThirdVersionGuid, "Third", true, null),
                },
                ConnectionGroups = new[]
                {
                    Group(OfficeGroupId, "XD-Office", 0, PackagedApplicationTests.PackageGuid, AppVClientTests.OtherPackageGuid),
                    Group(OldGroupId, "XD-Old", 2, ThirdPackageGuid),
                    Group(ThirdPackageGuid, "Manual", 0, ThirdPackageGuid),
                },
            });
            // The policy lists only XD-Office, so XD-Old has no policy behind it.
            machine.WritePolicies(new Dictionary<string, string[]>
            {
                ["IsolationGroup"] = new[] { OfficePolicy },
                ["ApplicationStartDetails"] = new[] { PackagedApplicationTests.AppVStartDetails, OtherStartDetails, ThirdStartDetails },
            });
            return machine;
        }

        /// <summary>
        /// Summarizes each stored group as "name priority ids", with ids cut to four characters;
        /// for example, "XD-Office 0 42f9,0b8e" is Reader and Other.
        /// </summary>
        private static IEnumerable<string> GroupsInState(StubMachine machine)
        {
            return machine.Read("appv-client.json").GetProperty("ConnectionGroups").EnumerateArray()
                .Select(group => string.Format("{0} {1} {2}", group.GetProperty("Name").GetString(), group.GetProperty("Priority").GetInt32(),
                    string.Join(",", group.GetProperty("Packages").EnumerateArray().Select(package => package.GetProperty("PackageId").GetString()[..4]))));
        }

        [Fact]
        public void ExistingConnectionGroups_AreReadWithTheirPackagesAndPolicies()
        {
            using (var machine = MachineWithConnectionGroups())
            {
                var groups = new IsolationGroupHelper(machine.RunScript).IsolationGroupsOnMachine;

                // Only XD-Office and XD-Old come back, named without the XD- prefix; Manual is
                // left out.
                Assert.Equal(new[] { "Office", "Old" }, groups.Select(group => group.Name));
                var office = groups[0];
                // The policy string is matched to the group by GroupId.
                Assert.Equal((OfficeGroupId, OfficeVersionId, 0, OfficePolicy), (office.GroupId, office.VersionId, office.Priority, office.RawPolicyString));
                // Meta values are strings, so PercentLoaded 100 reads as "100".
                Assert.Equal("100", office.GetMetaValue(IsolationGroup.PercentLoadedConstant));
                Assert.Equal(new[] { "Reader", "Other" }, office.AppVPackages.Select(package => package.ApplicationIdentifier));
                Assert.Equal("True", office.AppVPackages.First().GetMetaValue(AppVApplication.IsPublishedToUserConstant));
                // Other, named in the policy by GUID only, gets its full start details from the
                // ApplicationStartDetails policy.
                Assert.Equal(new[] { PackagedApplicationTests.AppVStartDetails, OtherStartDetails }, office.Packages.Select(package => package.StartDetailsPolicy));
                Assert.Null(groups[1].RawPolicyString);
                var third = groups[1].AppVPackages.Single();
                // Third's null version reads back as an empty string.
                Assert.Equal((string.Empty, "True"), (third.GetMetaValue(AppVApplication.VersionConstant), third.GetMetaValue(AppVApplication.IsPublishedToUserConstant)));
            }
        }

        [Fact]
        public void SyncIsolationGroup_CreatesReplacesOrLeavesConnectionGroups()
        {
            using (var machine = MachineWithConnectionGroups())
            {
                var helper = new IsolationGroupHelper(machine.RunScript);
                var office = helper.IsolationGroupsFromRegistry.Single();
                // The registry policy yields two packages, Reader and Other.
                Assert.Equal(2, office.AppVPackages.Count());

                helper.SyncIsolationGroup(office);
                // The group on the machine already holds the same packages, so syncing it changes
                // nothing.
                Assert.Equal(new[] { "XD-Office 0 42f9,0b8e", "XD-Old 2 2d0a", "Manual 0 2d0a" }, GroupsInState(machine));

                var design = new IsolationGroup("8e9f0a1b-2c3d-4e5f-8a6b-7c8d9e0f1a2b;XD-Design;Design apps");
                design.AddPackage(new AppVApplication(OtherStartDetails));
                design.AddPackage(new AppVApplication(ThirdStartDetails));
                helper.SyncIsolationGroup(design);
                // A new group goes at the end with priority 3, one above the highest existing
                // priority of 2, and keeps the GroupId from its policy.
                Assert.Equal("XD-Design 3 0b8e,2d0a", GroupsInState(machine).Last());
                Assert.Equal("8e9f0a1b-2c3d-4e5f-8a6b-7c8d9e0f1a2b", design.GroupId);
                Assert.Contains(design, helper.IsolationGroupsOnMachine);

                var newOffice = new IsolationGroup(OfficePolicy);
                newOffice.AddPackage(new AppVApplication(PackagedApplicationTests.AppVStartDetails));
                newOffice.AddPackage(new AppVApplication(ThirdStartDetails));
                helper.SyncIsolationGroup(newOffice);
                var groups = machine.Read("appv-client.json").GetProperty("ConnectionGroups").EnumerateArray().ToArray();
                // A changed group is removed and re-added at the end with the next priority, 4,
                // and a new version id; the other groups keep their order.
                Assert.Equal(new[] { "XD-Old 2 2d0a", "Manual 0 2d0a", "XD-Design 3 0b8e,2d0a", "XD-Office 4 42f9,2d0a" }, GroupsInState(machine));
                Assert.NotEqual(OfficeVersionId, groups.Last().GetProperty("VersionId").GetString());

                var single = new IsolationGroup("9f0a1b2c-3d4e-4f5a-8b6c-7d8e9f0a1b2c;XD-Single;One app");
                single.AddPackage(new AppVApplication(ThirdStartDetails));
                helper.SyncIsolationGroup(single);
                // A group with only one package is not created, so there are still four groups.
                Assert.Equal(4, GroupsInState(machine).Count());

                var missing = new IsolationGroup("0a1b2c3d-4e5f-4a6b-8c7d-8e9f0a1b2c3d;XD-Missing;Missing app");
                missing.AddPackage(new AppVApplication(ThirdStartDetails));
                missing.AddPackage(new AppVApplication(@"AppV;\\server\share\Gone.appv;1b2c3d4e-5f6a-4b7c-8d9e-0f1a2b3c4d5e;2c3d4e5f-6a7b-4c8d-9e0f-1a2b3c4d5e6f;Gone"));
                var before = GroupsInState(machine).ToArray();
                helper.SyncIsolationGroup(missing);
                // Gone is not on the machine, so the group is skipped and the state stays as it
                // was.
                Assert.Equal(before, GroupsInState(machine));
            }
        }

        [Fact]
        public void ConnectionGroups_AreEnabledDisabledAndRemoved()
        {
            using (var machine = MachineWithConnectionGroups())
            {
                var helper = new IsolationGroupHelper(machine.RunScript);
                // Index 1 is XD-Old, since Manual is not among the tracked groups.
                var old = helper.IsolationGroupsOnMachine[1];

                Assert.True(helper.TryEnableConnectionGroup(OfficeGroupId, OfficeVersionId));
                Assert.True(machine.Read("appv-client.json").GetProperty("ConnectionGroups")[0].GetProperty("IsEnabledToUser").GetBoolean());
                // A version that does not match the group's version is refused.
                Assert.False(helper.TryEnableConnectionGroup(OfficeGroupId, OldGroupId));
                // XD-Old's GroupId with the wrong version finds no group to disable.
                Assert.False(helper.TryDisableConnectionGroup(new IsolationGroup(OldGroupId + ";XD-Gone;") { VersionId = OldGroupId }));

                helper.DisableRedundantIsolationGroupsOnVda(helper.IsolationGroupsOnMachine, helper.IsolationGroupsFromRegistry);
                // XD-Office, still in the policy, stays enabled; XD-Old is disabled; Manual keeps
                // its false flag.
                Assert.Equal(new[] { true, false, false }, machine.Read("appv-client.json").GetProperty("ConnectionGroups").EnumerateArray().Select(group => group.GetProperty("IsEnabledToUser").GetBoolean()));

                helper.RemoveRedundantIsolationGroupsOnVda();
                // XD-Old, which no policy names, is deleted from the state and from the tracked
                // list; Manual is left.
                Assert.Equal(new[] { "XD-Office 0 42f9,0b8e", "Manual 0 2d0a" }, GroupsInState(machine));
                Assert.DoesNotContain(old, helper.IsolationGroupsOnMachine);

                // A package file name alone is enough to find Reader in XD-Office.
                Assert.True(helper.IsApplicationInIsolationGroups("Reader.appv"));
                // Third is now only in Manual, which is not tracked, so it is not found.
                Assert.False(helper.IsApplicationInIsolationGroups(ThirdPackageGuid));
                // GUIDs match regardless of case, but a version that differs fails the match.
                Assert.True(helper.IsApplicationInIsolationGroups(AppVClientTests.OtherPackageGuid.ToUpperInvariant(), AppVClientTests.OtherVersionGuid));
                Assert.False(helper.IsApplicationInIsolationGroups(AppVClientTests.OtherPackageGuid, PackagedApplicationTests.VersionGuid));
            }
        }
    }
}
