using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.VirtApp.Tests
{
    public class AppVClientTests
    {
        /// <summary>
        /// Internal so the dynamic-configuration and isolation-group tests can reuse Other's
        /// package and version GUIDs.
        /// </summary>
        internal const string OtherPackageGuid = "0b8e1d2c-3f4a-4b5c-8d6e-7f8091a2b3c4";
        internal const string OtherVersionGuid = "1c9f2e3d-4a5b-4c6d-9e7f-8091a2b3c4d5";

        /// <summary>
        /// An App-V client package as the stand-in keeps it.
        /// </summary>
        internal static object Package(string packageId, string versionId, string name, bool published, string version = "1.0")
        {
            // Path ends in <name>.appv and Version defaults to "1.0", so a caller passing null
            // gets a package with no version; the in-use and pending flags are always false.
            return new { PackageId = packageId, VersionId = versionId, Name = name, Path = @"\\server\share\" + name + ".appv", Version = version, IsPublishedToUser = published, UserPending = false, InUse = false, InUseByCurrentUser = false };
        }

        /// <summary>
        /// Reader, with the PackagedApplicationTests GUIDs, is published to the user and Other is
        /// not. The installation root points under the machine's state folder so tests can create
        /// package directories there, and one publishing server is configured.
        /// </summary>
        private static StubMachine MachineWithPackages()
        {
            var machine = new StubMachine();
            machine.Write("appv-client.json", new
            {
                Packages = new[]
                {
                    Package(PackagedApplicationTests.PackageGuid, PackagedApplicationTests.VersionGuid, "Reader", true),
                    Package(OtherPackageGuid, OtherVersionGuid, "Other", false),
                },
                Configuration = new { PackageInstallationRoot = Path.Combine(machine.State, "App-V"), AutoLoad = "1" },
                PublishingServers = new[] { new { Name = "Main", URL = "http://publishing:8081" } },
            });
            return machine;
        }

        [Fact]
        public void IsPublishedForUser_FindsPublishedPackagesOnly()
        {
            using (var machine = MachineWithPackages())
            {
                string versionGuid = null;
                // A published package returns true and writes its version GUID into the ref
                // argument, which starts out null.
                Assert.True(PowerShellHelper.IsPublishedForUser(PackagedApplicationTests.PackageGuid, ref versionGuid, machine.RunScript));
                Assert.Equal(PackagedApplicationTests.VersionGuid, versionGuid);

                // Even with Other's real version passed in, an unpublished package gives false.
                versionGuid = OtherVersionGuid;
                Assert.False(PowerShellHelper.IsPublishedForUser(OtherPackageGuid, ref versionGuid, machine.RunScript));
            }
        }

        [Fact]
        public void TryUnpublishPackageForUser_CountsAPackageNotPublishedAsDone()
        {
            using (var machine = MachineWithPackages())
            {
                var helper = new PowerShellHelper(machine.RunScript);

                // Unpublishing Reader with a user SID must clear its IsPublishedToUser flag in the
                // stored state, which the next line reads back.
                Assert.True(helper.TryUnpublishPackageForUser(PackagedApplicationTests.PackageGuid, PackagedApplicationTests.VersionGuid, "S-1-5-21-1"));
                Assert.False(machine.Read("appv-client.json").GetProperty("Packages")[0].GetProperty("IsPublishedToUser").GetBoolean());
                // Other was never published, so unpublishing it counts as success; pairing it with
                // Reader's version finds no such package and returns false.
                Assert.True(helper.TryUnpublishPackageForUser(OtherPackageGuid, OtherVersionGuid));
                Assert.False(helper.TryUnpublishPackageForUser(OtherPackageGuid, PackagedApplicationTests.VersionGuid));

                // A script runner that throws, as when a package is in use, must make the call
                // return false instead of letting the exception out.
                RunScript failing = (string script, out List<string> errors) => throw new InvalidOperationException("Package {" + OtherPackageGuid + "} is in use.");
                Assert.False(new PowerShellHelper(failing).TryUnpublishPackageForUser(OtherPackageGuid, OtherVersionGuid));
            }
        }

        [Fact]
        public void PackagesOnTheMachine_AreFoundUnderThePackageInstallationRoot()
        {
            using (var machine = MachineWithPackages())
            {
                var helper = new PowerShellHelper(machine.RunScript);
                // Package folders are <root>/<package>/<version>; Other's folder gets Reader's
                // version, so ExistingPackages must report the version found on disk, not the one
                // in client state.
                Directory.CreateDirectory(Path.Combine(machine.State, "App-V", PackagedApplicationTests.PackageGuid, PackagedApplicationTests.VersionGuid));
                Directory.CreateDirectory(Path.Combine(machine.State, "App-V", OtherPackageGuid, PackagedApplicationTests.VersionGuid));

                Assert.Equal(Path.Combine(machine.State, "App-V"), helper.GetAppVConfigurationSetting("PackageInstallationRoot"));
                // An unknown setting yields an empty string, not null.
                Assert.Equal(string.Empty, helper.GetAppVConfigurationSetting("Missing"));
                Assert.Equal(
                    new[] { new AppVApplication(PackagedApplicationTests.PackageGuid, PackagedApplicationTests.VersionGuid), new AppVApplication(OtherPackageGuid, PackagedApplicationTests.VersionGuid) }.OrderBy(a => a.PackageGuid),
                    helper.ExistingPackages.OrderBy(a => a.PackageGuid));

                // The check joins package and version with a Windows separator, which Linux keeps in one folder name.
                Directory.CreateDirectory(Path.Combine(machine.State, "App-V", PackagedApplicationTests.PackageGuid + "\\" + PackagedApplicationTests.VersionGuid));
                Directory.CreateDirectory(Path.Combine(machine.State, "App-V", OtherPackageGuid + "\\" + PackagedApplicationTests.VersionGuid));
                Assert.True(helper.IsAppVPackageAddedToComputer(PackagedApplicationTests.PackageGuid, PackagedApplicationTests.VersionGuid));
                // A folder for Other with Reader's version exists, yet the result is false, so the
                // folder alone does not decide it.
                Assert.False(helper.IsAppVPackageAddedToComputer(OtherPackageGuid, PackagedApplicationTests.VersionGuid));
                Assert.False(helper.IsAppVPackageAddedToComputer(OtherPackageGuid, OtherVersionGuid));
            }
        }

        [Fact]
        public void PublishingServersAndUserSids_AreReadFromTheClient()
        {
            using (var machine = MachineWithPackages())
            {
                var helper = new PowerShellHelper(machine.RunScript);
                // True because MachineWithPackages lists one publishing server.
                Assert.True(helper.HasAppVPublishingServerConfigured());

                machine.Write("users.json", new
                {
                    Accounts = new[]
                    {
                        new { Name = "alice", Sid = "S-1-5-21-1-1001", LocalAccount = false, Disabled = false },
                        new { Name = "bob", Sid = "S-1-5-21-1-1002", LocalAccount = false, Disabled = true },
                        new { Name = "admin", Sid = "S-1-5-21-2-500", LocalAccount = true, Disabled = false },
                    }
                });
                // Only alice comes back: bob is disabled and admin is a local account, so both are
                // left out.
                Assert.Equal(new[] { "S-1-5-21-1-1001" }, helper.GetUserSids());
            }

            using (var machine = new StubMachine())
            {
                // A machine with no client state written has no publishing server.
                Assert.False(new PowerShellHelper(machine.RunScript).HasAppVPublishingServerConfigured());
            }
        }
    }
}
