/*
 * Tests installing packages into fresh projects: adding, upgrading and downgrading, rolling back
 * after a failed install, removing legacy folders, files and packages, and refusing incompatible
 * or unknown ids. InstalledVersion reads the package.json inside the package's folder and
 * LockedVersion reads the locked section of the project's VPM manifest, so each test can check
 * both after a change. Tests that add user feeds or package folders reset them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using Xunit;

namespace VRC.PackageManagement.Core.Tests
{
    public class InstallTests
    {
        internal static string InstalledVersion(UnityProject project, string id)
        {
            var manifestPath = Path.Combine(project.GetFolderForVPMPackage(id), "package.json");
            // A package.json that does not exist means the package is not installed, which gives
            // null.
            return File.Exists(manifestPath) ? VRCPackageManifest.GetManifestAtPath(manifestPath).Version : null;
        }

        internal static string LockedVersion(UnityProject project, string id)
        {
            return VPMProjectManifest.Load(project.Path).locked.TryGetValue(id, out var info) ? info.version : null;
        }

        [Fact]
        public void WorldsIsInstalledWithItsDependencyIntoA2022Project()
        {
            var project = new UnityProject(TestSetup.NewProject());

            Assert.True(project.AddVPMPackage("com.weldaria.worlds"));

            // Adding worlds without a version takes 3.1.0 and brings base 3.1.0 along as its
            // dependency.
            Assert.Equal(("3.1.0", "3.1.0"), (InstalledVersion(project, "com.weldaria.worlds"), InstalledVersion(project, "com.weldaria.base")));
            Assert.Equal(("3.1.0", "3.1.0"), (LockedVersion(project, "com.weldaria.worlds"), LockedVersion(project, "com.weldaria.base")));
            var manifest = VPMProjectManifest.Load(project.Path);
            // Only the requested package is a direct dependency; base appears only in the locked
            // section, recorded under worlds as the range 3.1.x.
            Assert.Equal(new[] { "com.weldaria.worlds" }, manifest.dependencies.Keys);
            Assert.Equal("3.1.x", manifest.locked["com.weldaria.worlds"].dependencies["com.weldaria.base"]);
            // The Packages folder also gets a .gitignore that ignores every package folder except
            // those matching the core prefix.
            Assert.Equal(new[] { "/*/", "!com.weldaria.core.*/" }, File.ReadAllLines(Path.Combine(project.Path, "Packages", ".gitignore")));
            Assert.Equal(UnityProject.ProjectSDKType.WorldVPM, project.GetSDKType());
        }

        [Fact]
        public void InstalledPackageIsUpgradedAndDowngraded()
        {
            var project = new UnityProject(TestSetup.NewProject());
            Assert.True(project.AddVPMPackage("com.weldaria.worlds", "3.0.0"));
            Assert.Equal(("3.0.0", "3.0.0"), (LockedVersion(project, "com.weldaria.worlds"), LockedVersion(project, "com.weldaria.base")));

            // Adding a higher version over the installed one upgrades both worlds and its base
            // dependency.
            Assert.True(project.AddVPMPackage("com.weldaria.worlds", "3.1.0"));
            Assert.Equal(("3.1.0", "3.1.0"), (InstalledVersion(project, "com.weldaria.worlds"), InstalledVersion(project, "com.weldaria.base")));
            Assert.Equal(("3.1.0", "3.1.0"), (LockedVersion(project, "com.weldaria.worlds"), LockedVersion(project, "com.weldaria.base")));

            // UpdateVPMPackage with an older resolved manifest moves both packages back to 3.0.0.
            project.UpdateVPMPackage(Repos.GetPackageWithVersionMatch("com.weldaria.worlds", "3.0.0"));
            Assert.Equal(("3.0.0", "3.0.0"), (InstalledVersion(project, "com.weldaria.worlds"), InstalledVersion(project, "com.weldaria.base")));
            Assert.Equal(("3.0.0", "3.0.0"), (LockedVersion(project, "com.weldaria.worlds"), LockedVersion(project, "com.weldaria.base")));
        }

        [Fact]
        public void FailedUpgradeFromAUserFeedRollsBackToTheInstalledVersion()
        {
            using var server = new LocalServer();
            // Each version's archive url points at the local server: only 1.0.0 gets a real zip,
            // 1.1.0 gets no file at all and 1.2.0 is served bytes that are not a zip.
            VRCPackageManifest Tool(string version) => new VRCPackageManifest("com.example.tool", version, "Tool", "Tool", url: $"{server.Url}tool-{version}.zip");
            server.Files["index.json"] = LocalServer.Listing("com.example.feed", Tool("1.0.0"), Tool("1.1.0"), Tool("1.2.0"));
            server.Files["tool-1.0.0.zip"] = LocalServer.Zip(Tool("1.0.0"));
            server.Files["tool-1.2.0.zip"] = Encoding.UTF8.GetBytes("not a zip");
            try
            {
                Assert.True(Repos.AddRepo(new Uri(server.Url + "index.json")));
                var project = new UnityProject(TestSetup.NewProject());
                Assert.True(project.AddVPMPackage("com.example.tool", "1.0.0"));
                // The installed folder holds Runtime/Tool.cs from the archive.
                Assert.True(File.Exists(Path.Combine(project.GetFolderForVPMPackage("com.example.tool"), "Runtime", "Tool.cs")));

                foreach (var failing in new[] { "1.1.0", "1.2.0" })
                {
                    // Each failing version, whether its download is absent or unreadable, returns
                    // false and leaves the folder, the lock entry and the direct dependency at
                    // 1.0.0.
                    Assert.False(project.AddVPMPackage("com.example.tool", failing));
                    Assert.Equal("1.0.0", InstalledVersion(project, "com.example.tool"));
                    Assert.Equal("1.0.0", LockedVersion(project, "com.example.tool"));
                    Assert.Equal("1.0.0", VPMProjectManifest.Load(project.Path).dependencies["com.example.tool"].version);
                }
            }
            finally
            {
                Repos.RemoveAllRepos();
            }
        }

        [Fact]
        public void LegacyFoldersFilesAndPackagesAreRemovedWhenTheirReplacementIsAdded()
        {
            var path = TestSetup.NewProject();
            // The Udon folder and its meta file are written into Assets before udonsharp is added.
            TestSetup.Write(path, "Assets/Udon/Udon.asmdef", "{}");
            TestSetup.Write(path, "Assets/Udon.meta", "guid: 3cc58b3d9ee9c744f8af4e31a6c85eef");
            var project = new UnityProject(path);
            Assert.True(project.AddVPMPackage("com.weldaria.udonsharp"));

            // Adding worlds removes the Udon folder and meta file and uninstalls udonsharp
            // completely, both its folder and its lock entry.
            Assert.True(project.AddVPMPackage("com.weldaria.worlds"));

            Assert.False(Directory.Exists(Path.Combine(path, "Assets", "Udon")));
            Assert.False(File.Exists(Path.Combine(path, "Assets", "Udon.meta")));
            Assert.Null(InstalledVersion(project, "com.weldaria.udonsharp"));
            Assert.Null(LockedVersion(project, "com.weldaria.udonsharp"));
        }

        [Fact]
        public void EveryLegacyPackageTheProjectHasIsRemovedWhateverItsPlaceInTheList()
        {
            // The folder package lists audiolink second among its legacy packages and has a legacy
            // folder path that climbs out of Assets.
            TestSetup.AddFolderPackages(new VRCPackageManifest("com.example.link", "1.0.0", "Link", "Link")
                { legacyPackages = new List<string> { "com.example.oldlink", "com.llealloo.audiolink" }, legacyFolders = new Dictionary<string, string> { { "Assets/..", "" } } });
            try
            {
                var project = new UnityProject(TestSetup.NewProject());
                Assert.True(project.AddVPMPackage("com.llealloo.audiolink"));

                Assert.True(project.AddVPMPackage("com.example.link"));

                // Assets still exists even though the legacy folder entry resolves to the project
                // root.
                Assert.True(Directory.Exists(project.AssetsPath));
                Assert.Equal("1.0.0", LockedVersion(project, "com.example.link"));
                // audiolink is removed although it is not first in the legacy list.
                Assert.Null(InstalledVersion(project, "com.llealloo.audiolink"));
                Assert.Null(LockedVersion(project, "com.llealloo.audiolink"));
            }
            finally
            {
                new Settings().Save();
            }
        }

        [Fact]
        public void IncompatibleAndUnknownPackagesAreRefused()
        {
            var path = TestSetup.NewProject();
            // The project already depends on the avatars SDK, which makes worlds incompatible.
            TestSetup.Write(path, "Packages/vpm-manifest.json", "{ \"dependencies\": { \"com.weldaria.avatars\": { \"version\": \"3.1.0\" } } }");
            var project = new UnityProject(path);

            Assert.False(project.AddVPMPackage("com.weldaria.worlds"));
            Assert.False(project.AddVPMPackage("com.example.unknown"));
            // Refusal happens before anything is written: there is no package folder and no locked
            // entry.
            Assert.False(Directory.Exists(project.GetFolderForVPMPackage("com.weldaria.worlds")));
            Assert.Empty(VPMProjectManifest.Load(path).locked);
        }
    }
}
