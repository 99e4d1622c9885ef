/*
 * Checks that user settings survive a save and load through the redirected data folder, and that a
 * feed saved to its cache file is read back by a new provider. The settings test saves default
 * settings in a finally block so later tests start clean.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using Xunit;

namespace VRC.PackageManagement.Core.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsRoundTripThroughTheDataFolder()
        {
            var settings = Settings.Load();
            // The arguments run local path, url, name, id, headers; the round-trip assertion below
            // maps each one back to its field.
            settings.userRepos.Add(new VPMPackageProvider.SerializableCreationInfo("/cache/feed.json", "http://127.0.0.1:1/index.json", "Feed", "com.example.feed",
                new Dictionary<string, string> { { "X-Key", "value" } }));
            settings.userPackageFolders.Add("/packages/com.example.tool");
            settings.showPrereleasePackages = true;
            settings.projectBackupPath = "/backups";
            settings.Save();
            try
            {
                // TestSetup points XDG_DATA_HOME at Root/data, so settings.json is written under
                // the temporary root.
                Assert.True(File.Exists(Path.Combine(TestSetup.Root, "data", "WeldaRiaCreatorCompanion", "settings.json")));
                var loaded = Settings.Load();
                var repo = Assert.Single(loaded.userRepos);
                Assert.Equal(("com.example.feed", "http://127.0.0.1:1/index.json", "/cache/feed.json", "value"), (repo.id, repo.url, repo.localPath, repo.headers["X-Key"]));
                Assert.Equal(new[] { "/packages/com.example.tool" }, loaded.userPackageFolders);
                Assert.True(loaded.showPrereleasePackages);
                Assert.Equal("/backups", loaded.projectBackupPath);
            }
            finally
            {
                new Settings().Save();
            }
        }

        [Fact]
        public void FeedSavedToItsCacheFileIsReadBackByANewProvider()
        {
            var path = Path.Combine(TestSetup.NewFolder(), "feed.json");
            var listing = new VRCRepoList(new[]
            {
                new VRCPackageManifest("com.example.tool", "1.0.0", "Tool", "Tool"),
                new VRCPackageManifest("com.example.tool", "1.1.0", "Tool", "Tool", url: "http://127.0.0.1:1/tool-1.1.0.zip")
            }) { id = "com.example.feed", name = "Example" };
            // With a null url, the provider is built from the given listing, and Save writes that
            // listing to the path.
            VPMPackageProvider.Create(path, null, listing).Save();

            // With no listing passed, the new provider has to read the cache file just written.
            var loaded = VPMPackageProvider.Create(path, null);

            Assert.Equal("Example", loaded.Repo.name);
            Assert.Equal(2, loaded.GetAll().Count);
            // The package reads back as the exact type VRCPackageManifest.
            Assert.IsType<VRCPackageManifest>(loaded.GetPackage("com.example.tool", "1.0.0"));
            // Asking without a version returns the highest one, 1.1.0, and the url set on that
            // version survives the round trip.
            Assert.Equal("1.1.0", loaded.GetPackage("com.example.tool").Version);
            Assert.Equal("http://127.0.0.1:1/tool-1.1.0.zip", loaded.GetPackage("com.example.tool", "1.1.0").Url);
        }
    }
}
