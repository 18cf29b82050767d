/*
 * Checks the packaged application types built from start details strings, and the isolation groups
 * that collect them. A start details string is a set of semicolon-separated fields whose first
 * field names the kind, and SingleAdminHelper.MakePackagedApplication picks the type from that
 * field. The constructors reject malformed GUIDs, versions and paths, naming the parameter at
 * fault. The internal constants are shared with the other test classes as policies and package
 * identities.
 */
using System;
using System.Linq;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.VirtApp.Tests
{
    public class PackagedApplicationTests
    {
        internal const string PackageGuid = "42f9490a-163f-3b5f-875f-529afd624570";
        internal const string VersionGuid = "a62e76c5-26cf-453c-8de8-47ef0958ca98";
        /// <summary>
        /// The fields are kind, source path, package GUID, version GUID and application id.
        /// </summary>
        internal const string AppVStartDetails = @"AppV;\\server\share\Reader.appv;" + PackageGuid + ";" + VersionGuid + ";Reader";
        /// <summary>
        /// The fields are kind, source path, package name, publisher, version and application id.
        /// </summary>
        internal const string MsixStartDetails = @"Msix;\\server\share\Notes.msix;Contoso.Notes;CN=Contoso;1.2.0.0;Notes";
        /// <summary>
        /// The fields are kind, a package root URL whose last segment is the package full name, and
        /// application id.
        /// </summary>
        internal const string AppAttachStartDetails = "AppAttach;http://127.0.0.1:8080/AppAttach/Contoso.Notes_1.2.0.0_x64__8wekyb3d8bbwe;Notes";
        /// <summary>
        /// The fields are kind, disk path, target executable, link index and application id.
        /// </summary>
        internal const string FlexAppStartDetails = @"FlexApp;\\server\share\Notes.vhdx;C:\Notes\notes.exe;2;Notes";

        [Fact]
        public void MakePackagedApplication_MakesTheKindTheStartDetailsName()
        {
            var appV = Assert.IsType<AppVApplication>(SingleAdminHelper.MakePackagedApplication(AppVStartDetails.Split(';')));
            Assert.Equal((PackageGuid, VersionGuid, "Reader", @"\\server\share\Reader.appv"), (appV.PackageGuid, appV.VersionGuid, appV.ApplicationIdentifier, appV.SourcePath));

            var msix = Assert.IsType<MsixApplication>(SingleAdminHelper.MakePackagedApplication(MsixStartDetails.Split(';')));
            Assert.Equal(("Contoso.Notes", "CN=Contoso", "1.2.0.0", "Notes"), (msix.PackageName, msix.Publisher, msix.Version, msix.ApplicationIdentifier));

            var appAttach = Assert.IsType<AppAttachApplication>(SingleAdminHelper.MakePackagedApplication(AppAttachStartDetails.Split(';')));
            Assert.Equal(("AppAttach", "Contoso.Notes_1.2.0.0_x64__8wekyb3d8bbwe", "Notes"), (appAttach.ParentFolder, appAttach.PackageFullName, appAttach.ApplicationIdentifier));

            var flexApp = Assert.IsType<FlexAppApplication>(SingleAdminHelper.MakePackagedApplication(FlexAppStartDetails.Split(';')));
            Assert.Equal((@"C:\Notes\notes.exe", "Notes", "2"), (flexApp.Target, flexApp.ApplicationIdentifier, flexApp.LinkIndex));

            // StartDetailsPolicy gives back the string the application was built from, unchanged.
            Assert.Equal(FlexAppStartDetails, flexApp.StartDetailsPolicy);
            // An unknown kind in the first field throws ArgumentException.
            Assert.Throws<ArgumentException>(() => SingleAdminHelper.MakePackagedApplication("Unknown;x".Split(';')));
        }

        [Fact]
        public void Constructors_RejectInvalidValuesAndPaths()
        {
            // Each failure names the offending parameter. The cases are a malformed GUID, a
            // malformed version, a local Unix-style path, and an http source for FlexApp.
            Assert.Throws<ArgumentException>("packageGuid", () => new AppVApplication("AppV;http://host/a.appv;not-a-guid;" + VersionGuid + ";A"));
            Assert.Throws<ArgumentException>("sourcePath", () => new AppVApplication(PackageGuid, VersionGuid, "A", "/srv/local/a.appv"));
            Assert.Throws<ArgumentException>("version", () => new MsixApplication("Msix;http://host/a.msix;Name;CN=P;not-a-version;A"));
            Assert.Throws<ArgumentException>("sourcePath", () => new FlexAppApplication("FlexApp;http://host/a.vhdx;t;1;A"));
            Assert.Throws<ArgumentException>("packageRootPath", () => new AppAttachApplication("/srv/local/AppAttach/Pkg", "A"));

            // Packages staged under WindowsApps are not checked.
            Assert.Equal("Name", new MsixApplication("Name", "CN=P", "any", "A", @"C:\Program Files\WindowsApps\Name").PackageName);
        }

        [Fact]
        public void StartDetailsPolicy_IsSetOnceAndEqualityIgnoresCase()
        {
            var application = new AppVApplication(AppVStartDetails);
            // The setter keeps the first value, so assigning after construction leaves the
            // original start details in place.
            application.StartDetailsPolicy = "changed";
            Assert.Equal(AppVStartDetails, application.StartDetailsPolicy);

            // App-V equality compares the two GUIDs without regard to case. The identifier and
            // source path need not match.
            Assert.Equal(application, new AppVApplication(PackageGuid.ToUpperInvariant(), VersionGuid));
            Assert.NotEqual(application, new AppVApplication(PackageGuid, Guid.NewGuid().ToString()));
            // MSIX packages that differ only in version are not equal.
            Assert.NotEqual<PackagedApplication>(new MsixApplication(MsixStartDetails), new MsixApplication(MsixStartDetails.Replace("1.2.0.0", "1.3.0.0")));
            Assert.Equal<PackagedApplication>(new FlexAppApplication(FlexAppStartDetails), new FlexAppApplication(FlexAppStartDetails.Replace("Notes;", "Other;")));
        }

        [Fact]
        public void IsolationGroup_ParsesItsPolicyAndKeepsDistinctPackages()
        {
            var policy = "7d7f2a9e-4a5b-4c1d-9f00-1b2c3d4e5f60;XD-Office ;Office apps|" + AppVStartDetails + "|" + MsixStartDetails;
            var group = new IsolationGroup(policy);
            // Adds each member named in the policy, then the App-V package a second time. The
            // duplicate is dropped, which leaves two packages.
            foreach (var startDetails in policy.Split('|').Skip(1).Append(AppVStartDetails))
            {
                group.AddPackage(SingleAdminHelper.MakePackagedApplication(startDetails.Split(';')));
            }

            // The VDA name loses its trailing space, and Name also drops the XD- prefix.
            Assert.Equal(("7d7f2a9e-4a5b-4c1d-9f00-1b2c3d4e5f60", "Office", "XD-Office", "Office apps"), (group.GroupId, group.Name, group.VdaName, group.Description));
            Assert.Equal(2, group.Packages.Count);
            Assert.Equal("Reader", group.AppVPackages.Single().ApplicationIdentifier);
            Assert.Equal("Notes", group.MsixPackages.Single().ApplicationIdentifier);
            // A group built from a VDA name alone derives Name in the same way.
            Assert.Equal("Office", new IsolationGroup(null, "XD-Office").Name);
        }
    }
}
