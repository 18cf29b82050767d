using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.VirtApp.Tests
{
    /// <summary>
    /// Dynamic configuration files of http-hosted packages, on the stand-in web share.
    /// </summary>
    public sealed class DynamicConfigurationTests : IDisposable
    {
        private readonly StubMachine _machine = new StubMachine();
        /// <summary>
        /// Saved so Dispose can restore the process-wide TMPDIR for other tests.
        /// </summary>
        private readonly string _previousTemp = Environment.GetEnvironmentVariable("TMPDIR");
        private readonly string _temp;
        private readonly string _web;
        private readonly string _url;
        private readonly Process _webShare;

        public DynamicConfigurationTests()
        {
            _web = Path.Combine(_machine.State, "web");
            Directory.CreateDirectory(Path.Combine(_web, "pkgs", "sub"));
            // Port 0 lets the system pick a free port; the listener is stopped at once so the web
            // share can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            _url = "http://127.0.0.1:" + port;
            _webShare = StubMachine.StartStandIn("WebShare", _web, port);
            // .NET takes the temp path from TMPDIR on Unix, so anything the helper downloads lands
            // in this folder.
            _temp = Directory.CreateDirectory(Path.Combine(_machine.State, "temp")).FullName;
            Environment.SetEnvironmentVariable("TMPDIR", _temp);

            // The mapping file sits in pkgs. It maps Other's GUID to a deployment config and
            // GUID_username to a user config. The first entry has spaces around the colon and the
            // second has none, so both forms must parse.
            File.WriteAllText(Path.Combine(_web, "pkgs", "ctxAppVDynamicConfigurations.cfg"),
                AppVClientTests.OtherPackageGuid + " : " + _url + "/configs/Other_DeploymentConfig.xml\n" +
                AppVClientTests.OtherPackageGuid + "_" + Environment.UserName + ":" + _url + "/configs/Other_UserConfig.xml\n");
            SetFeatures("True");
        }

        /// <summary>
        /// The SID that the library's stand-in gives the Unix user.
        /// </summary>
        private static string CurrentUserSid => "S-1-22-1-" + getuid();

        private AppVApplication Reader => new AppVApplication(PackagedApplicationTests.PackageGuid, PackagedApplicationTests.VersionGuid, "Reader", _url + "/pkgs/Reader.appv");

        /// <summary>
        /// Other lives in pkgs/sub, one folder below the mapping file, with no config file beside
        /// it.
        /// </summary>
        private AppVApplication Other => new AppVApplication(AppVClientTests.OtherPackageGuid, AppVClientTests.OtherVersionGuid, "Other", _url + "/pkgs/sub/Other.appv");

        private void SetFeatures(string enabled)
        {
            // Both feature values go under the feature key; "False" turns the lookups off.
            _machine.Write("registry.json", new Dictionary<string, Dictionary<string, string>>
            {
                [AppVFeatureSupport.FeatureKey] = new Dictionary<string, string> { ["DynamicUserConfigurationFileSupport"] = enabled, ["DynamicDeploymentConfigurationFileSupport"] = enabled }
            });
        }

        private string Share(string file, string content = "<config/>")
        {
            File.WriteAllText(Path.Combine(_web, "pkgs", file), content);
            return _url + "/pkgs/" + file;
        }

        [Fact]
        public void DeploymentConfiguration_IsFoundBesideThePackageOrInAMappingFile()
        {
            // A file named <package name>_DeploymentConfig.xml beside Reader's package is taken
            // directly.
            var besideReader = Share("Reader_DeploymentConfig.xml");

            Assert.Equal(besideReader, DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(Reader, DynamicConfigurationFileType.DeploymentConfiguration));
            // For Other, the entry from the mapping file in the parent folder is returned.
            Assert.Equal(_url + "/configs/Other_DeploymentConfig.xml", DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(Other, DynamicConfigurationFileType.DeploymentConfiguration));
            // Resolving URLs leaves no downloaded files in temp.
            Assert.Empty(Directory.EnumerateFiles(_temp));

            SetFeatures("False");
            // With the features off no path is returned, even though the file is still on the
            // share.
            Assert.Null(DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(Reader, DynamicConfigurationFileType.DeploymentConfiguration));
        }

        [Fact]
        public void UserConfiguration_PrefersTheCurrentUsersFile()
        {
            var generic = Share("Reader_UserConfig.xml");
            var byName = Share("Reader_" + Environment.UserName + "_UserConfig.xml");
            // User configs are looked up in order: a file with the user name, then one with the
            // user's SID, then the generic one.
            Assert.Equal(byName, DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(Reader, DynamicConfigurationFileType.UserConfiguration));

            File.Delete(Path.Combine(_web, "pkgs", "Reader_" + Environment.UserName + "_UserConfig.xml"));
            var bySid = Share("Reader_" + CurrentUserSid + "_UserConfig.xml");
            Assert.Equal(bySid, DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(Reader, DynamicConfigurationFileType.UserConfiguration));

            File.Delete(Path.Combine(_web, "pkgs", "Reader_" + CurrentUserSid + "_UserConfig.xml"));
            Assert.Equal(generic, DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(Reader, DynamicConfigurationFileType.UserConfiguration));

            // Other's user config comes from the GUID_username entry in the mapping file.
            Assert.Equal(_url + "/configs/Other_UserConfig.xml", DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(Other, DynamicConfigurationFileType.UserConfiguration));
            Assert.Empty(Directory.EnumerateFiles(_temp));
        }

        [Fact]
        public void ConfigNeedsUpdating_TakesANewerWebCandidate()
        {
            var candidateUrl = Share("Reader_DeploymentConfig.xml", "<newer/>");
            File.SetLastWriteTime(Path.Combine(_web, "pkgs", "Reader_DeploymentConfig.xml"), new DateTime(2026, 6, 1, 10, 30, 0));
            var existing = Path.Combine(_machine.State, "existing.xml");
            FileSystemInfo candidate;

            // With no existing file the candidate is needed and is downloaded; candidate is the
            // local copy holding the share's content.
            Assert.True(DynamicConfigurationFileHelper.ConfigNeedsUpdating(new FileInfo(existing), candidateUrl, out candidate));
            Assert.Equal("<newer/>", File.ReadAllText(candidate.FullName));

            File.WriteAllText(existing, "<older/>");
            File.SetLastWriteTime(existing, new DateTime(2026, 6, 1, 10, 0, 0));
            // The existing file is set to 10:00, older than the share's copy at 10:30 the same
            // day, so the candidate is taken.
            Assert.True(DynamicConfigurationFileHelper.ConfigNeedsUpdating(new FileInfo(existing), candidateUrl, out candidate));
            Assert.Equal("<newer/>", File.ReadAllText(candidate.FullName));

            File.SetLastWriteTime(existing, new DateTime(2026, 6, 1, 11, 0, 0));
            // At 11:00 the existing file is newer and is kept.
            Assert.False(DynamicConfigurationFileHelper.ConfigNeedsUpdating(new FileInfo(existing), candidateUrl, out candidate));

            // A local path is returned as it is, a URL is downloaded, and an empty path gives
            // null.
            Assert.Equal(existing, DynamicConfigurationFileHelper.FetchConfigFileOrDefault(existing).FullName);
            Assert.Equal("<newer/>", File.ReadAllText(DynamicConfigurationFileHelper.FetchConfigFileOrDefault(candidateUrl).FullName));
            Assert.Null(DynamicConfigurationFileHelper.FetchConfigFileOrDefault(string.Empty));

            // The candidate is gone from the share: there is no file to take.
            File.Delete(Path.Combine(_web, "pkgs", "Reader_DeploymentConfig.xml"));
            // The file is still reported as needing an update, but there is no candidate to take.
            Assert.True(DynamicConfigurationFileHelper.ConfigNeedsUpdating(new FileInfo(existing), candidateUrl, out candidate));
            Assert.Null(candidate);
        }

        [DllImport("libc")]
        private static extern uint getuid();

        public void Dispose()
        {
            // Restores TMPDIR, then kills the web share before disposing the stub machine whose
            // folder it serves.
            Environment.SetEnvironmentVariable("TMPDIR", _previousTemp);
            _webShare.Kill();
            _webShare.Dispose();
            _machine.Dispose();
        }
    }
}
