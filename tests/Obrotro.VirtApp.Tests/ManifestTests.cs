/*
 * Checks how App-V and AppX manifests are read. It covers XmlParser over a manifest stream, the
 * static path helpers, AppVPackageManifest and AppxPackageManifest over packages built with
 * machine.Zip or folders under machine.State, and AppVServerPackage once deployment and user
 * configurations are added. Manifests come from test data files or from the sample package in the
 * repository's example folder. Tests that write files open their own StubMachine in a using block
 * and build every package inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Xunit;

namespace Obrotro.VirtApp.Tests
{
    public class ManifestTests
    {
        /// <summary>
        /// Application ids are the manifest's tokenized paths, not short names. The braced token at
        /// the front is the kind of value ConvertToWindowsPath resolves in the path test below.
        /// </summary>
        private const string ReaderId = @"[{ProgramFilesX86}]\Reader\reader.exe";
        private const string ViewerId = @"[{ProgramFilesX86}]\Reader\viewer.exe";
        private static readonly string SamplePackage = Path.Combine(StubMachine.RepoRoot, "example", "SamplePackage");

        [Fact]
        public void XmlParser_ReadsAnAppVManifest()
        {
            using (var stream = File.OpenRead(StubMachine.DataFile("AppVManifest.xml")))
            {
                // The second argument names the kind of document the stream must hold. Passing
                // UserConfig.xml with the same argument throws in the next test.
                var parser = new XmlParser(stream, AppVXmlType.AppVManifest);

                Assert.Equal(("42f9490a-163f-3b5f-875f-529afd624570", "a62e76c5-26cf-453c-8de8-47ef0958ca98", "11.0.3.0"), (parser.PackageGuid, parser.PackageVersionGuid, parser.PackageVersion));
                // GetApplications maps each application id to its display name exactly as written,
                // stray underscore and space included. Its out value is discarded here.
                Assert.Equal(new Dictionary<string, string> { [ReaderId] = "Reader_ Pro", [ViewerId] = "Viewer" }, parser.GetApplications(out _));
                Assert.Equal(ReaderId, parser.GetTargetPath(ReaderId));
                // Reader's target path is its own id, while Viewer's target is reported as not
                // inside the package.
                Assert.False(parser.GetTargetInPackage(ViewerId));
                Assert.Equal(@"[{ProgramFilesX86}]\Reader", parser.GetWorkingDirectory(ReaderId));
                Assert.Equal("/n", parser.GetCmdLineArgs()[ReaderId]);
                Assert.Equal("Reads documents", parser.PackageProperties()["AppVPackageDescription"]);

                var shortcut = Assert.Single(parser.GetShortcuts());
                // The shortcut's icon is the target id with .0.ico appended. Its arguments and
                // working directory match what GetCmdLineArgs and GetWorkingDirectory give for
                // Reader.
                Assert.Equal(new Shortcut(@"[{Common Desktop}]\Reader.lnk", ReaderId, ReaderId + ".0.ico", "/n", @"[{ProgramFilesX86}]\Reader", "1", ReaderId), shortcut);

                // Associations come back grouped by application id and in manifest order. The .pdf
                // and .xpdf entries appear under both applications.
                var ftasByApp = parser.GetFileTypeAssociation();
                var ftas = ftasByApp[ReaderId];
                Assert.Equal(new[] { ".pdf:Reader.Pdf", ".xpdf:Reader.XPdf", ".txt:Reader.Txt" }, ftas.Select(fta => fta.Extension + ":" + fta.Name));
                Assert.Equal(new[] { ".pdf", ".xpdf" }, ftasByApp[ViewerId].Select(fta => fta.Extension));
                // Only the first two Reader associations are expected to share the PDF MIME type
                // and description; the .txt one is left unchecked.
                Assert.All(ftas.Take(2), fta => Assert.Equal(("application/pdf", "PDF Document"), (fta.MimeType, fta.Description)));
            }
        }

        [Fact]
        public void XmlParser_RejectsAManifestOfAnotherKind()
        {
            using (var stream = File.OpenRead(StubMachine.DataFile("UserConfig.xml")))
            {
                // ThrowsAny accepts an exception of any type, since only some failure is required
                // when the document is a user configuration rather than a manifest.
                Assert.ThrowsAny<Exception>(() => new XmlParser(stream, AppVXmlType.AppVManifest));
            }

            // PkgDeploymentConfig rejects the same file with the narrower
            // InvalidConfigFileException.
            Assert.Throws<InvalidConfigFileException>(() => new PkgDeploymentConfig(File.OpenRead(StubMachine.DataFile("UserConfig.xml"))));
        }

        [Fact]
        public void Paths_AreConvertedAndEncoded()
        {
            // With true, a known-folder token becomes a folder of the same name under Root\Vfs.
            // AppVPackageRoot maps to Root itself when false is passed.
            Assert.Equal(@"Root\Vfs\ProgramFilesX86\My App\a.exe", XmlParser.ConvertToWindowsPath(@"[{ProgramFilesX86}]\My App\a.exe", true));
            Assert.Equal(@"Root\bin\a.exe", XmlParser.ConvertToWindowsPath(@"[{AppVPackageRoot}]\bin\a.exe", false));
            // Per-user tokens resolve to the running user's real folders, so these expectations
            // are computed at run time. The token Local AppData contains a space.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\a.exe", XmlParser.ConvertToWindowsPath(@"[{AppData}]\a.exe", false));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\a.exe", XmlParser.ConvertToWindowsPath(@"[{Local AppData}]\a.exe", false));
            // GetEncodedPath turns backslashes into forward slashes and percent-encodes
            // characters, so a space becomes %20 and a plus sign becomes %2B.
            Assert.Equal("Root/Vfs/My%20App/a%2Bb.exe", XmlParser.GetEncodedPath(@"Root\Vfs\My App\a+b.exe"));
        }

        [Fact]
        public void AppVPackageManifest_ReadsAnAppvPackage()
        {
            using (var machine = new StubMachine())
            {
                var icon = new byte[] { 0, 0, 1, 0, 42 };
                // The package holds the App-V manifest under the entry name AppxManifest.xml. It
                // has an icon only for Reader, at the Vfs path of its id with .0.ico appended.
                var package = machine.Zip("Reader.appv", new Dictionary<string, byte[]>
                {
                    ["AppxManifest.xml"] = File.ReadAllBytes(StubMachine.DataFile("AppVManifest.xml")),
                    ["Root/VFS/ProgramFilesX86/Reader/reader.exe.0.ico"] = icon,
                });

                var manifest = AppVPackageManifest.GetPkgManifest(package);

                Assert.Equal(ReaderId, manifest.GetExecutablePath(ReaderId));
                Assert.Equal(("a62e76c5-26cf-453c-8de8-47ef0958ca98", "11.0.3.0", "2.0"), (manifest.PackageVersionGuid, manifest.PackageVersion, manifest.GetAppVersion(ViewerId)));
                Assert.Equal(icon, manifest.GetIcon(ReaderId));
                // Viewer has no icon entry in the zip, so GetIcon gives null instead of throwing.
                Assert.Null(manifest.GetIcon(ViewerId));
            }
        }

        [Fact]
        public void AppxPackageManifest_ReadsAFolderAndAnMsix()
        {
            using (var machine = new StubMachine())
            {
                var msix = machine.Zip("Notes.msix", new Dictionary<string, byte[]> { ["AppxManifest.xml"] = File.ReadAllBytes(Path.Combine(SamplePackage, "appxManifest.xml")), ["Tools/Viewer.exe"] = new byte[1] });
                // The parent of the created Tools folder is the package folder. Viewer.exe
                // therefore sits at Tools\Viewer.exe, as it does in the msix.
                var folder = Directory.CreateDirectory(Path.Combine(machine.State, "Notes", "Tools")).Parent.FullName;
                File.Copy(Path.Combine(SamplePackage, "appxManifest.xml"), Path.Combine(folder, "appxManifest.xml"));
                File.WriteAllBytes(Path.Combine(folder, "Tools", "Viewer.exe"), new byte[1]);

                // Both constructors, one over a folder and one over an .msix file, must give
                // identical answers.
                foreach (var manifest in new[] { new AppxPackageManifest(folder), new AppxPackageManifest(msix) })
                {
                    Assert.Equal(("Contoso.Notes", "CN=Contoso", "1.2.0.0"), (manifest.PackageName, manifest.PackagePublisher, manifest.PackageVersion));
                    Assert.Equal(new Dictionary<string, string> { ["Notes"] = "Contoso Notes", ["Viewer"] = "Notes Viewer" }, manifest.GetApplications());
                    Assert.Equal(@"Tools\Viewer.exe", manifest.GetExecutablePath("Viewer"));
                    Assert.True(manifest.TargetExistsInPackage(manifest.GetExecutablePath("Viewer")));
                    // No executable for Notes is written to either package, so the existence check
                    // fails for it.
                    Assert.False(manifest.TargetExistsInPackage(manifest.GetExecutablePath("Notes")));
                }

                // A manifest made of a single '<' byte cannot be parsed, and the constructor
                // throws ManifestException for it.
                var broken = machine.Zip("Broken.msix", new Dictionary<string, byte[]> { ["AppxManifest.xml"] = new byte[] { (byte)'<' } });
                Assert.Throws<ManifestException>(() => new AppxPackageManifest(broken));
            }
        }

        [Fact]
        public void AppVServerPackage_AppliesItsConfigurations()
        {
            using (var machine = new StubMachine())
            {
                var location = machine.Zip("Reader.appv", new Dictionary<string, byte[]> { ["AppxManifest.xml"] = File.ReadAllBytes(StubMachine.DataFile("AppVManifest.xml")) });
                // The arguments are name, package GUID, version GUID, version, 7 as given,
                // location, an id-to-name map, two group names and the description.
                var package = new AppVServerPackage("Reader", "42f9490a-163f-3b5f-875f-529afd624570", "a62e76c5-26cf-453c-8de8-47ef0958ca98", "11.0.3.0", "7", location,
                    new Dictionary<string, string> { [ReaderId] = "Reader", [ViewerId] = "Viewer" }, new[] { @"DOM\Readers", @"DOM\Others" }, "Reads documents");

                Assert.True(package.AddDeploymentConfig(File.ReadAllText(StubMachine.DataFile("DeploymentConfig.xml"))));
                // The user configuration is added for DOM\Readers only. Afterwards Reader is
                // entitled to both groups and Viewer only to DOM\Readers, with .pdf associated to
                // Reader and no associations for Viewer.
                Assert.True(package.AddUserConfig(File.ReadAllText(StubMachine.DataFile("UserConfig.xml")), @"DOM\Readers"));

                Assert.Equal(new[] { @"DOM\Readers", @"DOM\Others" }, package.GetEntitlements(ReaderId));
                Assert.Equal(new[] { @"DOM\Readers" }, package.GetEntitlements(ViewerId));
                Assert.Equal(".pdf", Assert.Single(package.GetFtas(ReaderId)).Extension);
                Assert.Null(package.GetFtas(ViewerId));
                Assert.Equal("/safe", package.GetCmdLineArgs(ReaderId));
                // A user configuration with an unexpected root element throws rather than making
                // AddUserConfig return false.
                Assert.Throws<InvalidConfigFileException>(() => package.AddUserConfig("<Other/>", @"DOM\Others"));

                // The OR of flags selects which fields GetRequestedData fills, and the assertions
                // below read those fields back.
                var data = package.AppIdsApplications[ReaderId].GetRequestedData(1 | 4 | 16 | 32 | 256 | 2048 | 4096 | 8192);
                Assert.Equal(("/safe", ReaderId, "11.0.3.0", "a62e76c5-26cf-453c-8de8-47ef0958ca98", "Reader", "Reads documents"),
                    (data.Args, data.ExecPath, data.PackageVersion, data.PackageVersionGuid, data.PackageName, data.PackageDescription));
                Assert.Equal(2, data.Users.Count());
                Assert.Equal(".pdf", Assert.Single(data.Ftas).Extension);
                Assert.True(data.TargetInPackage);
            }
        }
    }
}
