/*
 * Drives the MSIX and App Attach helpers against a StubMachine. CommonFunctions and
 * PowerShellHelper add, look up and register packages and mount and dismount App Attach disks.
 * IsolationGroupHelper turns isolation groups into shared package containers and App-V connection
 * groups. Packages are placed on a share path with ShareMsix, and results are read back from
 * appx.json for packages and containers and from appv-client.json for connection groups.
 * PowerShellHelper and IsolationGroupHelper take machine.RunScript as their script runner; the
 * static CommonFunctions calls take no machine argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.VirtApp.Tests
{
    public class MsixTests
    {
        /// <summary>
        /// This is the registered full name of the sample package: name, version, architecture, an
        /// empty field and the publisher id, joined by underscores.
        /// </summary>
        private const string NotesFullName = "Contoso.Notes_1.2.0.0_x64__h91ms92gdsmmt";
        /// <summary>
        /// Start details for a second package, in the same field order as
        /// PackagedApplicationTests.MsixStartDetails. Its .msix is shared only in the container
        /// test.
        /// </summary>
        private const string SketchStartDetails = @"Msix;\\server\share\Sketch.msix;Contoso.Sketch;CN=Contoso;2.0.0.0;Sketch";
        private static readonly string SampleManifest = File.ReadAllText(Path.Combine(StubMachine.RepoRoot, "example", "SamplePackage", "appxManifest.xml"));

        /// <summary>
        /// Puts an .msix of the sample package, under another name and version if asked, on the mapped share.
        /// </summary>
        private static void ShareMsix(StubMachine machine, string windowsPath, string name = "Contoso.Notes", string version = "1.2.0.0")
        {
            // Renaming is plain text replacement on the whole sample manifest, so every occurrence
            // of the default name and version changes, not only the identity element.
            var manifest = SampleManifest.Replace("Contoso.Notes", name).Replace("1.2.0.0", version);
            // The zip is built under a fixed name and then moved to the path for the shared
            // location, creating that folder first.
            File.Move(machine.Zip("package.msix", new Dictionary<string, byte[]> { ["AppxManifest.xml"] = System.Text.Encoding.UTF8.GetBytes(manifest) }), CreateFolderFor(machine.MapPath(windowsPath)));
        }

        /// <summary>
        /// Creates the parent folder of path and returns path unchanged, so it can wrap a path
        /// argument inline.
        /// </summary>
        private static string CreateFolderFor(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        private static object Property(PSObject package, string name)
        {
            return package.Properties[name].Value;
        }

        [Fact]
        public void AddMsixPackage_AddsAPackageOnce()
        {
            using (var machine = new StubMachine())
            {
                ShareMsix(machine, @"\\server\share\Notes.msix");

                CommonFunctions.AddMsixPackage(PackagedApplicationTests.MsixStartDetails);
                // The .msix is deleted between the two adds. The second add still succeeds, which
                // shows a package already added is not fetched from its source again.
                File.Delete(machine.MapPath(@"\\server\share\Notes.msix"));
                CommonFunctions.AddMsixPackage(PackagedApplicationTests.MsixStartDetails);

                var package = CommonFunctions.GetMsixPackage(PackagedApplicationTests.MsixStartDetails.Split(';'));
                Assert.Equal((NotesFullName, "Contoso.Notes_h91ms92gdsmmt", @"C:\Program Files\WindowsApps\" + NotesFullName),
                    (Property(package, "PackageFullName"), Property(package, "PackageFamilyName"), Property(package, "InstallLocation")));
                // Sketch was never shared, so adding it throws the base Exception type and no
                // package is found for it afterwards.
                Assert.Throws<Exception>(() => CommonFunctions.AddMsixPackage(SketchStartDetails));
                Assert.Null(CommonFunctions.GetMsixPackage(SketchStartDetails.Split(';')));
            }
        }

        [Fact]
        public void RegisteredPackages_AreFoundByNamePublisherVersionOrFullName()
        {
            using (var machine = new StubMachine())
            {
                ShareMsix(machine, @"\\server\share\Notes.msix");
                var helper = new PowerShellHelper(machine.RunScript);
                // The full name is not registered for the user before TryAddMsixPackage, and it is
                // registered afterwards.
                Assert.False(helper.IsMsixPackageRegisteredForUser(NotesFullName));
                Assert.True(helper.TryAddMsixPackage(PackagedApplicationTests.MsixStartDetails));

                // Lookups succeed by start details, by name alone with null publisher and version,
                // and by full name. Any publisher or version that is given must match.
                Assert.Equal(NotesFullName, Property(helper.GetMsixPackage(new MsixApplication(PackagedApplicationTests.MsixStartDetails), true), "PackageFullName"));
                Assert.NotNull(helper.GetMsixPackage("Contoso.Notes", null, null));
                Assert.Null(helper.GetMsixPackage("Contoso.Notes", "CN=Contoso", "1.3.0.0"));
                Assert.Null(helper.GetMsixPackage("Contoso.Notes", "CN=Other", null));
                Assert.True(helper.IsMsixPackageRegisteredForUser("Contoso.Notes", "CN=Contoso", "1.2.0.0"));
                Assert.Equal("Contoso.Notes", Property(helper.GetMsixPackageByFullName(NotesFullName), "Name"));
                Assert.True(helper.IsMsixPackageRegisteredForUser(NotesFullName));
            }
        }

        [Fact]
        public void AppAttachDisks_AreMountedOnceAndDismounted()
        {
            using (var machine = new StubMachine())
            {
                const string Disk = @"\\server\share\disks\Notes.vhdx";
                const string OtherDisk = @"\\server\share\disks\Other.vhdx";
                File.WriteAllText(CreateFolderFor(machine.MapPath(Disk)), string.Empty);
                File.WriteAllText(machine.MapPath(OtherDisk), string.Empty);
                var helper = new PowerShellHelper(machine.RunScript);

                // The first mount of a disk gets D and reports that it was not already mounted.
                // Mounting it again gives the same letter with alreadyMounted true.
                Assert.True(helper.TryMountAppAttachDisk(Disk, true, out var driveLetter, out var alreadyMounted));
                Assert.Equal(("D", false), (driveLetter, alreadyMounted));
                Assert.True(helper.IsAppAttachDiskMounted(Disk));
                Assert.True(helper.TryMountAppAttachDisk(Disk, true, out driveLetter, out alreadyMounted));
                Assert.Equal(("D", true), (driveLetter, alreadyMounted));

                // With false as the second argument, no drive letter is returned for the other
                // disk.
                Assert.True(helper.TryMountAppAttachDisk(OtherDisk, false, out driveLetter, out alreadyMounted));
                Assert.Equal((string.Empty, string.Empty, "D"), (driveLetter, helper.GetDriveLetter(2), helper.GetDriveLetter(1)));

                // After dismounting, the disk no longer counts as mounted, and a fresh mount gets
                // D again.
                Assert.True(helper.TryDismountAppAttachDisk(Disk));
                Assert.False(helper.IsAppAttachDiskMounted(Disk));
                Assert.True(helper.TryMountAppAttachDisk(Disk, true, out driveLetter, out alreadyMounted));
                Assert.Equal("D", driveLetter);

                // For a disk file that does not exist, both Try methods return false, but
                // IsAppAttachDiskMounted throws InvalidOperationException.
                Assert.False(helper.TryMountAppAttachDisk(@"\\server\share\disks\Missing.vhdx", true, out driveLetter, out alreadyMounted));
                Assert.Throws<InvalidOperationException>(() => helper.IsAppAttachDiskMounted(@"\\server\share\disks\Missing.vhdx"));
                Assert.False(helper.TryDismountAppAttachDisk(@"\\server\share\disks\Missing.vhdx"));
            }
        }

        [Fact]
        public void AppAttachPackages_AreRegisteredOnceStaged()
        {
            using (var machine = new StubMachine())
            {
                // The publisher id in the full name is swapped so that the package matches
                // NotesFullName, whose folder under WindowsApps is written below.
                var package = new AppAttachApplication(PackagedApplicationTests.AppAttachStartDetails.Replace("8wekyb3d8bbwe", "h91ms92gdsmmt"));
                // Registering throws while no manifest is staged for the package.
                Assert.Throws<Exception>(() => CommonFunctions.RegisterAppAttachMsixPackage(package));

                // Staging needs cmd.exe's mklink and WinRT's PackageManager, which Linux lacks.
                Assert.False(new PowerShellHelper(machine.RunScript).TryStageAppAttachMsixPackage(package));

                // Writing the sample manifest into the WindowsApps folder named after the full
                // name is what lets the registrations below succeed.
                var staged = machine.MapPath(@"C:\Program Files\WindowsApps\" + NotesFullName + @"\AppxManifest.xml");
                File.WriteAllText(CreateFolderFor(staged), SampleManifest);
                CommonFunctions.RegisterAppAttachMsixPackage(package);
                // The second registration adds nothing, so appx.json still lists a single package.
                CommonFunctions.RegisterAppAttachMsixPackage(package);

                Assert.Equal(@"C:\Program Files\WindowsApps\" + NotesFullName, Property(CommonFunctions.GetAppAttachMsixPackage(package), "InstallLocation"));
                Assert.Single(machine.Read("appx.json").GetProperty("Packages").EnumerateArray());
            }
        }

        [Fact]
        public void SharedPackageContainers_AreReadAndSynced()
        {
            using (var machine = new StubMachine())
            {
                ShareMsix(machine, @"\\server\share\Notes.msix");
                ShareMsix(machine, @"\\server\share\Sketch.msix", "Contoso.Sketch", "2.0.0.0");
                // The policy holds the group id, VDA name and description, then each member's
                // start details after a bar.
                machine.WritePolicies(new Dictionary<string, string[]>
                {
                    ["IsolationGroup"] = new[] { "1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d;XD-Drawing;Drawing apps|" + PackagedApplicationTests.MsixStartDetails + "|" + SketchStartDetails },
                });
                var helper = new IsolationGroupHelper(machine.RunScript);
                // No containers exist until a group is synced.
                Assert.Empty(helper.GetExistingSharedPackageContainersOnMachine());

                var missing = new IsolationGroup("2b3c4d5e-6f7a-4b8c-9d0e-1f2a3b4c5d6e;XD-Missing;");
                missing.AddPackage(new MsixApplication(PackagedApplicationTests.MsixStartDetails));
                // The second member points at an .msix that was never shared. Syncing this group
                // creates no container at all, not even one holding Notes alone.
                missing.AddPackage(new MsixApplication(SketchStartDetails.Replace("Sketch.msix", "Gone.msix")));
                helper.SyncIsolationGroup(missing);
                Assert.Empty(machine.Read("appx.json").GetProperty("Containers").EnumerateArray());

                // The group read from the registry policy holds both shared packages, so syncing
                // it does create a container.
                var drawing = helper.IsolationGroupsFromRegistry.Single();
                helper.SyncIsolationGroup(drawing);
                var container = machine.Read("appx.json").GetProperty("Containers").EnumerateArray().Single();
                // The container takes the group's VDA name and id and lists both packages' family
                // names in policy order.
                Assert.Equal(("XD-Drawing", drawing.GroupId), (container.GetProperty("Name").GetString(), container.GetProperty("Id").GetString()));
                Assert.Equal(new[] { "Contoso.Notes_h91ms92gdsmmt", "Contoso.Sketch_h91ms92gdsmmt" }, container.GetProperty("PackageFamilyNames").EnumerateArray().Select(name => name.GetString()));

                // Reading containers back from the machine gives the group name without the XD-
                // prefix and the same raw policy string. Its members are rebuilt from their start
                // details.
                var onMachine = helper.GetExistingSharedPackageContainersOnMachine().Single();
                Assert.Equal(("Drawing", drawing.RawPolicyString), (onMachine.Name, onMachine.RawPolicyString));
                Assert.Equal(new[] { PackagedApplicationTests.MsixStartDetails, SketchStartDetails }, onMachine.MsixPackages.Select(package => package.StartDetailsPolicy));

                // A group of App-V and MSIX packages: a connection group of the App-V ones, a container of the MSIX ones.
                machine.Write("appv-client.json", new { Packages = new[] { AppVClientTests.Package(PackagedApplicationTests.PackageGuid, PackagedApplicationTests.VersionGuid, "Reader", true), AppVClientTests.Package(AppVClientTests.OtherPackageGuid, AppVClientTests.OtherVersionGuid, "Other", true) } });
                var mixed = new IsolationGroup("3c4d5e6f-7a8b-4c9d-8e0f-1a2b3c4d5e6f;XD-Mixed;Mixed apps");
                mixed.AddPackage(new AppVApplication(PackagedApplicationTests.AppVStartDetails));
                mixed.AddPackage(new AppVApplication(IsolationGroupHelperTests.OtherStartDetails));
                mixed.AddPackage(new MsixApplication(PackagedApplicationTests.MsixStartDetails));
                mixed.AddPackage(new MsixApplication(SketchStartDetails));
                helper.SyncIsolationGroup(mixed);
                // The single connection group holds two packages. appx.json then holds exactly one
                // container, named XD-Mixed, so the XD-Drawing container written earlier is no
                // longer listed.
                var group = machine.Read("appv-client.json").GetProperty("ConnectionGroups").EnumerateArray().Single();
                Assert.Equal(("XD-Mixed", 2), (group.GetProperty("Name").GetString(), group.GetProperty("Packages").GetArrayLength()));
                Assert.Equal("XD-Mixed", machine.Read("appx.json").GetProperty("Containers").EnumerateArray().Single().GetProperty("Name").GetString());
            }
        }
    }
}
