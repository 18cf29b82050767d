/*
 * Checks values read from registry.json on a StubMachine: App-V feature toggles, enabled VDA
 * features with their fallback to a previous state, and policy blobs that identifiers are expanded
 * against. It ends with AppxPackageManifest turning an application's PNG logo into icon bytes.
 * Each registry test checks the result before anything is written, then writes values with
 * machine.Write or machine.WritePolicies and checks again.
 */
using System.Collections.Generic;
using System.IO;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using Xunit;

namespace Obrotro.VirtApp.Tests
{
    public class RegistryPolicyTests
    {
        [Fact]
        public void AppVFeatureSupport_ReadsTheFeatureToggle()
        {
            using (var machine = new StubMachine())
            {
                // With nothing written, the toggle reads as off.
                Assert.False(AppVFeatureSupport.IsFeatureEnabled(AppVFeature.DynamicUserConfigurationFileSupport));

                // Only the string True turns a feature on, so the value yes leaves
                // DynamicDeploymentConfigurationFileSupport off.
                machine.Write("registry.json", new Dictionary<string, Dictionary<string, string>>
                {
                    [AppVFeatureSupport.FeatureKey] = new Dictionary<string, string> { ["DynamicUserConfigurationFileSupport"] = "True", ["DynamicDeploymentConfigurationFileSupport"] = "yes" }
                });

                Assert.True(AppVFeatureSupport.IsFeatureEnabled(AppVFeature.DynamicUserConfigurationFileSupport));
                Assert.False(AppVFeatureSupport.IsFeatureEnabled(AppVFeature.DynamicDeploymentConfigurationFileSupport));
            }
        }

        [Fact]
        public void VdaFeatureEnabled_FallsBackToThePreviousState()
        {
            using (var machine = new StubMachine())
            {
                Assert.False(CommonFunctions.VdaFeatureEnabled("Publish"));

                // With only PreviousState present, its features count and are matched without
                // regard to case, so old finds Old.
                machine.Write("registry.json", new Dictionary<string, Dictionary<string, string[]>>
                {
                    [@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\VirtualDesktopAgent\PreviousState"] = new Dictionary<string, string[]> { ["EnabledFeatures"] = new[] { "Old" } },
                });
                Assert.True(CommonFunctions.VdaFeatureEnabled("old"));

                // Once the State key exists, PreviousState is no longer consulted, so Old reads as
                // off.
                machine.Write("registry.json", new Dictionary<string, Dictionary<string, string[]>>
                {
                    [@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\VirtualDesktopAgent\State\"] = new Dictionary<string, string[]> { ["EnabledFeatures"] = new[] { "Publish" } },
                    [@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\VirtualDesktopAgent\PreviousState"] = new Dictionary<string, string[]> { ["EnabledFeatures"] = new[] { "Old" } },
                });
                Assert.True(CommonFunctions.VdaFeatureEnabled("Publish"));
                Assert.False(CommonFunctions.VdaFeatureEnabled("Old"));
            }
        }

        [Fact]
        public void Policies_AreReadAndExpandedFromTheRegistry()
        {
            using (var machine = new StubMachine())
            {
                var isolationGroup = "7d7f2a9e-4a5b-4c1d-9f00-1b2c3d4e5f60;XD-Office;Office apps|" + PackagedApplicationTests.PackageGuid;
                machine.WritePolicies(new Dictionary<string, string[]>
                {
                    ["IsolationGroup"] = new[] { isolationGroup },
                    ["ApplicationStartDetails"] = new[] { PackagedApplicationTests.AppVStartDetails },
                    ["MsixStartDetails"] = new[] { PackagedApplicationTests.MsixStartDetails },
                });

                // Blobs are read back by type, and a type with no policy written gives an empty
                // list.
                Assert.Equal(new[] { isolationGroup }, PowerShellHelper.GetRegistryBinaryObjectStrings(BlobType.IsolationGroup));
                Assert.Empty(PowerShellHelper.GetRegistryBinaryObjectStrings(BlobType.AppAttachStartDetails));
                // Identifiers expand to the matching start details, either an App-V package GUID
                // in any case or an MSIX package name. A fragment of the version GUID matches
                // nothing.
                Assert.Equal(PackagedApplicationTests.AppVStartDetails, SingleAdminHelper.ExpandIdentifierToStartDetailsPolicy(PackagedApplicationTests.PackageGuid.ToUpperInvariant()));
                Assert.Equal(PackagedApplicationTests.MsixStartDetails, SingleAdminHelper.ExpandIdentifierToStartDetailsPolicy("Contoso.Notes"));
                Assert.Null(SingleAdminHelper.ExpandIdentifierToStartDetailsPolicy("a62e76c5"));
            }
        }

        [Fact]
        public void AppxPackageManifest_GetIconMakesAnIcoOfTheLogo()
        {
            using (var machine = new StubMachine())
            {
                var package = Path.Combine(machine.State, "Notes");
                Directory.CreateDirectory(Path.Combine(package, "Assets"));
                File.Copy(Path.Combine(StubMachine.RepoRoot, "example", "SamplePackage", "appxManifest.xml"), Path.Combine(package, "appxManifest.xml"));
                // The PNG from Png(44, 300) becomes the Notes logo, and a three-byte file becomes
                // the Viewer logo.
                var png = StubMachine.Png(44, 300);
                File.WriteAllBytes(Path.Combine(package, "Assets", "Notes150.scale-100.png"), png);
                File.WriteAllBytes(Path.Combine(package, "Assets", "Viewer150.scale-100.png"), new byte[] { 1, 2, 3 });

                var icon = new AppxPackageManifest(package).GetIcon("Notes");

                // The first eight bytes are fixed except the last two, which carry the numbers
                // given to Png. The second is stored as its low byte, since 300 % 256 is 44.
                Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 44, 300 % 256 }, icon[..8]);
                // From byte 22 onward, the icon is the PNG unchanged.
                Assert.Equal(png, icon[22..]);
                // The three-byte Viewer logo yields null instead of an icon.
                Assert.Null(new AppxPackageManifest(package).GetIcon("Viewer"));
            }
        }
    }
}
