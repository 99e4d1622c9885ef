/*
 * Tests how UnityProject edits Packages/manifest.json, how it refuses to remove a package that a
 * feed package depends on, how a git package update rewrites the manifest and lock file, where
 * packages are found, and how ProjectSettings.asset values are replaced. The Manifest helper
 * re-reads the file from disk, so each assertion checks what was actually written, not an
 * in-memory copy. Tests that add repos call Repos.RemoveAllRepos in finally blocks, because repos
 * are stored in the shared settings.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using Xunit;

namespace VRC.PackageManagement.Core.Tests
{
    public class UnityManifestTests
    {
        private static UnityProjectManifest Manifest(string path)
        {
            return JsonConvert.DeserializeObject<UnityProjectManifest>(File.ReadAllText(Path.Combine(path, "Packages", "manifest.json")));
        }

        [Fact]
        public void UnityManifestEntriesAreAddedAndRemovedKeepingScopedRegistries()
        {
            var path = TestSetup.NewProject();
            // A scoped registry is written into the manifest to check that package edits keep it.
            TestSetup.Write(path, "Packages/manifest.json",
                "{ \"dependencies\": {}, \"scopedRegistries\": [ { \"name\": \"Example\", \"url\": \"https://registry.example\", \"scopes\": [ \"com.example\" ] } ] }");
            var project = new UnityProject(path);

            project.AddGitPackage("com.example.git", "https://git.example/tool.git");
            // A local package is stored with a "file:" prefix before its relative path.
            project.AddLocalPackage("com.example.local", "../Local/Tool");
            project.AddUnityPackage("com.unity.timeline", "1.2.0");
            // Adding the same git id again replaces its entry with the new url and fragment,
            // instead of adding a second one.
            project.AddGitPackage("com.example.git", "https://git.example/tool.git#2.0.0");

            var manifest = Manifest(path);
            Assert.Equal(new Dictionary<string, string>
            {
                { "com.example.local", "file:../Local/Tool" }, { "com.unity.timeline", "1.2.0" }, { "com.example.git", "https://git.example/tool.git#2.0.0" }
            }, manifest.dependencies);
            // After four writes, the scoped registry is still there with its scopes.
            Assert.Equal(new[] { "com.example" }, Assert.Single(manifest.scopedRegistries).scopes);

            // RemoveGitPackage also removes a local "file:" entry. A second call returns false
            // because the id is gone.
            Assert.True(project.RemoveGitPackage("com.example.local"));
            Assert.False(project.RemoveGitPackage("com.example.local"));
            Assert.False(project.HasPackage("com.example.local"));
            Assert.Equal("https://registry.example", Assert.Single(Manifest(path).scopedRegistries).url);

            // A manifest that is not valid JSON yields a provider with no packages rather than an
            // exception.
            TestSetup.Write(path, "Packages/manifest.json", "{ not json");
            Assert.Empty(new UnityProject(path).Provider.GetAll());
        }

        [Fact]
        public void GitPackageNeededByAFeedPackageIsKeptUnlessForced()
        {
            var listingPath = Path.Combine(TestSetup.NewFolder(), "listing.json");
            var needsLib = new Dictionary<string, string> { { "com.example.lib", "1.0.0" } };
            // Both versions of the feed's app need lib 1.0.0, so lib counts as a dependency of a
            // package that is installed.
            File.WriteAllBytes(listingPath, LocalServer.Listing("com.example.local",
                new VRCPackageManifest("com.example.app", "1.0.0", "", "App", needsLib), new VRCPackageManifest("com.example.app", "1.1.0", "", "App", needsLib)));
            var path = TestSetup.NewProject();
            TestSetup.Write(path, "Packages/manifest.json", "{ \"dependencies\": { \"com.example.app\": \"1.0.0\", \"com.example.lib\": \"1.0.0\" } }");
            var project = new UnityProject(path);
            try
            {
                Assert.True(Repos.AddLocalRepo(listingPath));

                // Without the force flag, removal is refused because the feed's app depends on
                // lib; passing true removes it.
                Assert.False(project.RemoveGitPackage("com.example.lib"));
                Assert.True(project.HasPackage("com.example.lib"));
                Assert.True(project.RemoveGitPackage("com.example.lib", true));
                Assert.False(Manifest(path).dependencies.ContainsKey("com.example.lib"));
            }
            finally
            {
                // The added repo lives in the saved settings, so it is removed here to keep it out
                // of later tests.
                Repos.RemoveAllRepos();
            }
        }

        [Fact]
        public void GitPackageIsUpdatedAndPackagesAreFoundInTheFeedsAndThePackageCache()
        {
            var gitUrl = "https://github.com/example/tool.git";
            var listingPath = Path.Combine(TestSetup.NewFolder(), "listing.json");
            File.WriteAllBytes(listingPath, LocalServer.Listing("com.example.local", new VRCPackageManifest("com.example.git", "2.0.0", "From the feed", "Git Tool", url: gitUrl)));
            var secondListingPath = Path.Combine(TestSetup.NewFolder(), "listing.json");
            // A second feed offers the same git package with a different description, to show
            // which feed wins.
            File.WriteAllBytes(secondListingPath, LocalServer.Listing("com.example.second", new VRCPackageManifest("com.example.git", "2.0.0", "From the second feed", "Git Tool", url: gitUrl)));
            var path = TestSetup.NewProject();
            TestSetup.Write(path, "Packages/manifest.json", "{ \"dependencies\": { \"com.example.git\": \"" + gitUrl + "#1.0.0\", \"com.unity.timeline\": \"1.2.0\" } }");
            TestSetup.Write(path, "Packages/packages-lock.json",
                "{ \"dependencies\": { \"com.example.git\": { \"version\": \"" + gitUrl + "#1.0.0\", \"depth\": 0, \"source\": \"git\" }, \"com.unity.timeline\": { \"version\": \"1.2.0\", \"depth\": 0, \"source\": \"registry\" } } }");
            // A package.json in Library/PackageCache is the only place this project shows
            // timeline's description.
            TestSetup.Write(path, "Library/PackageCache/com.unity.timeline@1.2.0/package.json", "{ \"name\": \"com.unity.timeline\", \"version\": \"1.2.0\", \"description\": \"Timeline\" }");
            var project = new UnityProject(path);
            try
            {
                Assert.True(Repos.AddLocalRepo(listingPath));
                Assert.True(Repos.AddLocalRepo(secondListingPath));

                // The latest git package comes from the feeds, and the feed added first wins, as
                // the description check below shows.
                project.UpdateGitPackage(Repos.GetLatestPackage("com.example.git"));

                var locked = JsonConvert.DeserializeObject<UnityProjectLockManifest>(File.ReadAllText(project.PackageLockPath));
                // The update drops the git package's lock entry and keeps timeline's.
                Assert.Equal(new[] { "com.unity.timeline" }, locked.dependencies.Keys);
                // The manifest now holds the feed's url without the "#1.0.0" fragment.
                Assert.Equal(gitUrl, Manifest(path).dependencies["com.example.git"]);
                Assert.Equal("From the feed", project.Provider.GetPackage("com.example.git").Description);
                Assert.Equal("1.2.0", project.Provider.GetPackage("com.unity.timeline").Version);
                // Timeline's version and description are read from its package cache folder.
                Assert.Contains(project.Provider.GetAll(), p => p.Id == "com.unity.timeline" && p.Description == "Timeline");
                Assert.Null(project.Provider.GetPackage("com.example.missing"));

                var unopened = TestSetup.NewProject();
                TestSetup.Write(unopened, "Packages/manifest.json", "{ \"dependencies\": { \"com.example.git\": \"" + gitUrl + "#1.0.0\" } }");
                // This project has no packages-lock.json, yet the update still rewrites its
                // manifest. Removing from the lock provider returns false because there is no lock
                // file to change.
                new UnityProject(unopened).UpdateGitPackage(Repos.GetLatestPackage("com.example.git"));
                Assert.False(new VRC.PackageManagement.UnityProjectPackageLockProvider(unopened).RemovePackage(Repos.GetLatestPackage("com.example.git")));
                Assert.Equal(gitUrl, Manifest(unopened).dependencies["com.example.git"]);
            }
            finally
            {
                Repos.RemoveAllRepos();
            }
        }

        [Fact]
        public void ProjectSettingsValuesAreReplacedOnlyWhenEveryKeyExists()
        {
            var path = TestSetup.NewProject();
            var asset = TestSetup.Write(path, "ProjectSettings/ProjectSettings.asset", "PlayerSettings:\n  productName: Old\n  disableOldInputManagerSupport: 1\n");

            // Every key exists in the asset, so each value is replaced and the rest of the text
            // stays the same.
            Assert.True(UnityProject.UpdateProjectSettingsAsset(path, new Dictionary<string, string> { { "productName", "New" }, { "disableOldInputManagerSupport", "0" } }));
            Assert.Equal("PlayerSettings:\n  productName: New\n  disableOldInputManagerSupport: 0\n", File.ReadAllText(asset));

            // One missing key makes the call return false and leaves the file unchanged, so
            // productName stays New.
            Assert.False(UnityProject.UpdateProjectSettingsAsset(path, new Dictionary<string, string> { { "productName", "Other" }, { "missingKey", "1" } }));
            Assert.Contains("productName: New", File.ReadAllText(asset));
            // A folder with no ProjectSettings.asset returns false, even when the dictionary is
            // empty.
            Assert.False(UnityProject.UpdateProjectSettingsAsset(TestSetup.NewFolder(), new Dictionary<string, string>()));
        }
    }
}
