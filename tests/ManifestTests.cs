/*
 * Drives VPMProjectManifest against scratch projects made by TestSetup. The tests cover creating
 * and saving the manifest file, refusing to drop a locked package that another locked package
 * depends on, and resolving, nuking and reinstalling listed packages. They also cover reporting
 * and removing locked packages that no repository offers, and deleting legacy package folders.
 * Package versions are read back through the InstalledVersion and LockedVersion helpers imported
 * from InstallTests.
 */
using System.Collections.Generic;
using System.IO;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using Xunit;
using static VRC.PackageManagement.Core.Tests.InstallTests;

namespace VRC.PackageManagement.Core.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void ManifestIsCreatedSavedAndRefusesToDropANeededPackage()
        {
            var path = TestSetup.NewProject();
            // A fresh project has no manifest, but Exists still gives back the path where the
            // manifest would be; the next assertion shows that Load creates the file at exactly
            // that path.
            Assert.False(VPMProjectManifest.Exists(path, out var manifestPath));

            var manifest = VPMProjectManifest.Load(path);
            Assert.True(File.Exists(manifestPath));
            // app depends on lib with the range "1.x", so lib counts as needed as long as app
            // stays locked.
            manifest.locked.Add("com.example.app", new VPMProjectManifest.VPMPackageInfoMinimal { version = "1.0.0", dependencies = new Dictionary<string, string> { { "com.example.lib", "1.x" } } });
            manifest.locked.Add("com.example.lib", new VPMProjectManifest.VPMPackageInfoMinimal { version = "1.0.0" });
            manifest.Save();

            manifest = VPMProjectManifest.Load(path);
            // Without the force flag, removal returns false both for a package that another
            // package needs and for an id that is not locked.
            Assert.False(manifest.RemovePackage("com.example.lib"));
            Assert.False(manifest.RemovePackage("com.example.missing"));
            // The second argument forces the removal; after a reload only app remains locked, even
            // though app still lists lib as a dependency.
            Assert.True(manifest.RemovePackage("com.example.lib", true));
            Assert.Equal(new[] { "com.example.app" }, VPMProjectManifest.Load(path).locked.Keys);
        }

        [Fact]
        public void ListedPackagesAreResolvedNukedAndReinstalled()
        {
            var path = TestSetup.NewProject();
            // Only a dependencies section is written and there are no locked entries, so the
            // project starts out needing a resolve.
            TestSetup.Write(path, "Packages/vpm-manifest.json", "{ \"dependencies\": { \"com.weldaria.worlds\": { \"version\": \"3.1.0\" } } }");
            var project = new UnityProject(path);

            Assert.True(VPMProjectManifest.ResolveIsNeeded(path));
            Assert.True(VPMProjectManifest.CanResolveProject(path, out var availability));
            // Availability keys have the form "id @ version".
            Assert.True(availability["com.weldaria.worlds @ 3.1.0"].canResolve);

            Assert.True(VPMProjectManifest.Resolve(path));
            // Resolving installs the listed package and locks its dependency com.weldaria.base at
            // the same version, 3.1.0.
            Assert.Equal(("3.1.0", "3.1.0"), (InstalledVersion(project, "com.weldaria.worlds"), LockedVersion(project, "com.weldaria.base")));
            Assert.False(VPMProjectManifest.ResolveIsNeeded(path));

            // Nuke deletes the installed package folders but keeps the locked entries, which is
            // why a resolve is needed again afterwards.
            Assert.True(VPMProjectManifest.Nuke(path));
            Assert.Null(InstalledVersion(project, "com.weldaria.worlds"));
            Assert.Equal("3.1.0", LockedVersion(project, "com.weldaria.worlds"));
            Assert.True(VPMProjectManifest.ResolveIsNeeded(path));

            // Reinstall restores both the listed package and its dependency.
            Assert.True(VPMProjectManifest.Reinstall(path));
            Assert.Equal(("3.1.0", "3.1.0"), (InstalledVersion(project, "com.weldaria.worlds"), InstalledVersion(project, "com.weldaria.base")));
        }

        [Fact]
        public void UnavailablePackagesAreReportedAndCleanedUp()
        {
            var path = TestSetup.NewProject();
            // One locked package exists in the test repositories and the other does not, so only
            // the second should be reported as unresolvable.
            TestSetup.Write(path, "Packages/vpm-manifest.json",
                "{ \"dependencies\": {}, \"locked\": { \"com.weldaria.base\": { \"version\": \"3.1.0\" }, \"com.example.gone\": { \"version\": \"1.0.0\" } } }");

            Assert.False(VPMProjectManifest.CanResolveProject(path, out var availability));
            Assert.False(availability["com.example.gone @ 1.0.0"].canResolve);
            Assert.True(availability["com.weldaria.base @ 3.1.0"].canResolve);

            // The first cleanup removes the unavailable entry and returns true; the call at the
            // end finds nothing left to remove and returns false.
            Assert.True(VPMProjectManifest.CleanUpUnavailablePackages(path));
            Assert.Equal(new[] { "com.weldaria.base" }, VPMProjectManifest.Load(path).locked.Keys);
            Assert.True(VPMProjectManifest.CanResolveProject(path, out _));
            Assert.False(VPMProjectManifest.CleanUpUnavailablePackages(path));
        }

        [Fact]
        public void LegacyPackageFoldersAreDeleted()
        {
            var path = TestSetup.NewProject();
            var project = new UnityProject(path);
            Assert.True(project.AddVPMPackage("com.weldaria.worlds"));
            // Written by hand rather than installed; the test expects DeleteLegacyPackageFolders
            // to remove this folder while keeping the one that AddVPMPackage installed.
            TestSetup.Write(path, "Packages/com.weldaria.udonsharp/package.json", "{ \"name\": \"com.weldaria.udonsharp\", \"version\": \"1.0.0\" }");

            VPMProjectManifest.DeleteLegacyPackageFolders(path);

            Assert.False(Directory.Exists(Path.Combine(path, "Packages", "com.weldaria.udonsharp")));
            Assert.True(Directory.Exists(Path.Combine(path, "Packages", "com.weldaria.worlds")));
        }
    }
}
