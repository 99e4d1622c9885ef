/*
 * Checks how UnityProject inspects a project folder: whether it is valid, its editor version, its
 * installed packages, the SDK type detected from marker files, and which projects may be migrated
 * or added. Other tests add and remove packages while dependencies protect them, and preview the
 * change sets that installing or downgrading would cause. VpmManifest builds a minimal
 * vpm-manifest.json that lists one dependency. Tests that register extra folder packages save
 * default Settings again at the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using Xunit;
using static VRC.PackageManagement.Core.Tests.InstallTests;

namespace VRC.PackageManagement.Core.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// ("com.example.a", "1.0.0") gives { "dependencies": { "com.example.a": { "version":
        /// "1.0.0" } } }; id and version are inserted without escaping.
        /// </summary>
        private static string VpmManifest(string id, string version)
        {
            return "{ \"dependencies\": { \"" + id + "\": { \"version\": \"" + version + "\" } } }";
        }

        [Fact]
        public void ProjectIsInspected()
        {
            // A folder without project files is not a valid project.
            Assert.False(new UnityProject(TestSetup.NewFolder()).valid);

            var path = TestSetup.NewProject("2019.4.31f1");
            // One Unity package is listed in manifest.json, and one VPM package appears only in
            // the locked section, with no folder installed.
            TestSetup.Write(path, "Packages/manifest.json", "{ \"dependencies\": { \"com.unity.timeline\": \"1.2.0\" } }");
            TestSetup.Write(path, "Packages/vpm-manifest.json", "{ \"dependencies\": {}, \"locked\": { \"com.weldaria.base\": { \"version\": \"3.0.0\" } } }");
            var project = new UnityProject(path);

            Assert.True(project.valid);
            Assert.True(project.TryGetProjectVersion(out var version));
            Assert.Equal("2019.4.31f1", version);
            Assert.True(project.TryGetMajorProjectVersion(out var major));
            Assert.Equal(2019, major);
            // The test expects installed versions to come from the locked section, even though no
            // package folder exists.
            Assert.Equal(new Dictionary<string, string> { { "com.weldaria.base", "3.0.0" } }, project.GetInstalledVersions());
            // HasPackage finds the Unity package from manifest.json but not the locked VPM
            // package.
            Assert.True(project.HasPackage("com.unity.timeline"));
            Assert.False(project.HasPackage("com.weldaria.base"));
            // For a 2019 project the latest matching worlds version is 3.0.0; once
            // ProjectVersion.txt is deleted the major version is unknown and 3.1.0 is returned
            // instead.
            Assert.Equal("3.0.0", project.GetLatestPackageVersion("com.weldaria.worlds").Version);
            Assert.False(UnityProject.IsPreUPMProject(path));
            Assert.False(UnityProject.IsPreUPMProject(TestSetup.NewFolder()));

            File.Delete(Path.Combine(path, "ProjectSettings", "ProjectVersion.txt"));
            Assert.False(project.TryGetMajorProjectVersion(out _));
            Assert.Equal("3.1.0", project.GetLatestPackageVersion("com.weldaria.worlds").Version);
        }

        [Theory]
        [InlineData(UnityProject.ProjectSDKType.WorldVPM, "Packages/vpm-manifest.json", "com.weldaria.worlds")]
        [InlineData(UnityProject.ProjectSDKType.AvatarVPM, "Packages/vpm-manifest.json", "com.weldaria.avatars")]
        [InlineData(UnityProject.ProjectSDKType.StarterVPM, "Packages/vpm-manifest.json", "com.weldaria.base")]
        [InlineData(UnityProject.ProjectSDKType.WorldGit, "Packages/manifest.json", "{ \"dependencies\": { \"com.weldaria.worlds\": \"https://git.example/worlds.git\" } }")]
        [InlineData(UnityProject.ProjectSDKType.LegacySDK3World, "Assets/Udon/Udon.asmdef", "{}")]
        [InlineData(UnityProject.ProjectSDKType.LegacySDK3Avatar, "Assets/VRCSDK/Plugins/VRCSDK3A.dll", "")]
        [InlineData(UnityProject.ProjectSDKType.LegacySDK2, "Assets/VRCSDK/Plugins/VRCSDK2.dll", "")]
        [InlineData(UnityProject.ProjectSDKType.Unknown, "Assets/VRCSDK/Plugins/Other.dll", "")]
        public void SdkTypeFollowsTheProjectsFolders(UnityProject.ProjectSDKType expected, string file, string contents)
        {
            var path = TestSetup.NewProject();
            // For the vpm-manifest rows the third value is a package id, which VpmManifest wraps
            // at version 3.1.0; every other row writes its value as the file's contents.
            TestSetup.Write(path, file, file.EndsWith("vpm-manifest.json") ? VpmManifest(contents, "3.1.0") : contents);
            var project = new UnityProject(path);

            Assert.Equal(expected, project.GetSDKType());
            // Expected rules: a pre-UPM project is exactly one of the Legacy types; migration is
            // allowed for the legacy SDK3 world, the legacy SDK3 avatar and Unknown; every type
            // except LegacySDK2 may be added.
            Assert.Equal(expected.ToString().StartsWith("Legacy"), project.IsPreUPMProject());
            Assert.Equal(expected is UnityProject.ProjectSDKType.LegacySDK3World or UnityProject.ProjectSDKType.LegacySDK3Avatar or UnityProject.ProjectSDKType.Unknown,
                UnityProject.ProjectTypeCanBeMigrated(expected));
            Assert.Equal(expected != UnityProject.ProjectSDKType.LegacySDK2, UnityProject.ProjectTypeShouldBeAdded(expected));
        }

        [Fact]
        public void OnlyA2019VpmProjectCanBeVersionMigrated()
        {
            var project2019 = TestSetup.NewProject("2019.4.31f1");
            TestSetup.Write(project2019, "Packages/vpm-manifest.json", VpmManifest("com.weldaria.worlds", "3.0.0"));
            var project2022 = TestSetup.NewProject();
            TestSetup.Write(project2022, "Packages/vpm-manifest.json", VpmManifest("com.weldaria.worlds", "3.1.0"));
            var legacy2019 = TestSetup.NewProject("2019.4.31f1");
            TestSetup.Write(legacy2019, "Assets/Udon/Udon.asmdef", "{}");

            // Only the 2019 project with a vpm-manifest can move to a newer editor; a 2022 project
            // and a legacy 2019 project cannot.
            Assert.True(UnityProject.ProjectVersionCanBeMigrated(new UnityProject(project2019)));
            Assert.False(UnityProject.ProjectVersionCanBeMigrated(new UnityProject(project2022)));
            Assert.False(UnityProject.ProjectVersionCanBeMigrated(new UnityProject(legacy2019)));
        }

        [Fact]
        public void PackageIsRemovedUnlessItIsNeeded()
        {
            // Registers two folder packages, app depending on lib with "1.x"; the finally block
            // saves default Settings to undo this registration.
            TestSetup.AddFolderPackages(new VRCPackageManifest("com.example.app", "1.0.0", "", "") { vpmDependencies = new Dictionary<string, string> { { "com.example.lib", "1.x" } } },
                new VRCPackageManifest("com.example.lib", "1.0.0", "", ""));
            try
            {
                var project = new UnityProject(TestSetup.NewProject());
                Assert.True(project.AddVPMPackage("com.example.app"));
                Assert.True(project.AddVPMPackage("com.weldaria.base"));
                // Adding app also installs its dependency lib.
                Assert.Equal("1.0.0", InstalledVersion(project, "com.example.lib"));

                // Both removals return false, and lib stays locked after the refused attempt.
                Assert.False(project.RemoveVPMPackage("com.weldaria.base"));
                Assert.False(project.RemoveVPMPackage("com.example.lib"));
                Assert.Equal("1.0.0", LockedVersion(project, "com.example.lib"));

                // No installed package needs app, so it is removed from its folder, from
                // dependencies and from locked.
                Assert.True(project.RemoveVPMPackage("com.example.app"));
                Assert.False(Directory.Exists(project.GetFolderForVPMPackage("com.example.app")));
                var manifest = VPMProjectManifest.Load(project.Path);
                Assert.False(manifest.dependencies.ContainsKey("com.example.app") || manifest.locked.ContainsKey("com.example.app"));

                var rollback = TestSetup.NewFolder("rollback");
                // Forcing the removal with a rollback folder is expected to copy the package's
                // package.json there before the package is uninstalled.
                Assert.True(project.RemoveVPMPackage("com.weldaria.base", true, rollback));
                Assert.True(File.Exists(Path.Combine(rollback, "package.json")));
                Assert.Null(InstalledVersion(project, "com.weldaria.base"));
            }
            finally
            {
                new Settings().Save();
            }
        }

        [Fact]
        public void ChangesArePreviewed()
        {
            var project = new UnityProject(TestSetup.NewProject());
            // Adding worlds 3.0.0 to an empty project previews worlds and base as Added; sorting
            // by id in descending order gives the expected order.
            var added = project.GetPackageChanges("com.weldaria.worlds", "3.0.0");
            Assert.Equal(new[] { ("com.weldaria.worlds", PackageChangeset.ChangeType.Added), ("com.weldaria.base", PackageChangeset.ChangeType.Added) },
                added.Changes.Select(c => (c.Package.Id, c.Type)).OrderByDescending(c => c.Id));

            Assert.True(project.AddVPMPackage("com.weldaria.udonsharp"));
            Assert.True(project.AddVPMPackage("com.weldaria.worlds", "3.0.0"));
            // Upgrading worlds to 3.1.0 also upgrades base and is expected to list udonsharp as
            // Removed, with a null new version, and no package conflicts.
            var upgrade = project.GetPackageChanges("com.weldaria.worlds", "3.1.0");
            Assert.Equal(new[] { ("com.weldaria.worlds", "3.1.0", PackageChangeset.ChangeType.Upgraded), ("com.weldaria.udonsharp", null, PackageChangeset.ChangeType.Removed), ("com.weldaria.base", "3.1.0", PackageChangeset.ChangeType.Upgraded) },
                upgrade.Changes.Select(c => (c.Package.Id, c.NewVersion, c.Type)).OrderByDescending(c => c.Id));
            Assert.Empty(upgrade.PackageConflicts);

            Assert.True(project.AddVPMPackage("com.weldaria.worlds", "3.1.0"));
            // Downgrading base to 3.0.0 while worlds 3.1.0 requires "3.1.x" yields one package
            // conflict and one Unity version change from 2022.3 to 2019.4.
            var downgrade = project.GetPackageChanges(Repos.GetPackageWithVersionMatch("com.weldaria.base", "3.0.0"));
            Assert.Equal(PackageChangeset.ChangeType.Downgraded, Assert.Single(downgrade.Changes).Type);
            var conflict = Assert.Single(downgrade.PackageConflicts);
            Assert.Equal(("com.weldaria.worlds", "com.weldaria.base", "3.1.x", "3.0.0"), (conflict.Package.Id, conflict.ConflictingPackage, conflict.VersionConstraint, conflict.VersionRequired));
            var olderUnity = Assert.Single(downgrade.UnityVersionConflicts);
            Assert.Equal(("2022.3", "2019.4", PackageChangeset.ChangeType.Downgraded), (olderUnity.OldUnityVersion, olderUnity.NewUnityVersion, olderUnity.Type));

            // Adding worlds 3.1.0 to a 2019 project reports that it needs Unity 2022.3.
            var unityConflict = Assert.Single(new UnityProject(TestSetup.NewProject("2019.4.31f1")).GetPackageChanges("com.weldaria.worlds", "3.1.0").UnityVersionConflicts);
            Assert.Equal(("com.weldaria.worlds", "2022.3", PackageChangeset.ChangeType.Added), (unityConflict.Package.Id, unityConflict.NewUnityVersion, unityConflict.Type));
        }
    }
}
