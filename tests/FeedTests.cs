/*
 * Tests how feed listings are fetched, cached on disk, added, listed and removed, and how package
 * archives are found through them. Several tests serve listings and archives from a LocalServer
 * and then dispose it, to show that the cached copy is used afterwards. User feeds live in the
 * shared settings, so each test that adds one clears them in a finally block, either with
 * RemoveAllRepos or by saving fresh Settings, and later tests see no leftovers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using Xunit;

namespace VRC.PackageManagement.Core.Tests
{
    public class FeedTests
    {
        /// <summary>
        /// Builds a minimal manifest with the id com.example.tool; url is the archive location and
        /// stays null when a test downloads nothing.
        /// </summary>
        private static VRCPackageManifest Tool(string version, string url = null)
        {
            return new VRCPackageManifest("com.example.tool", version, "Tool", "Tool", url: url);
        }

        [Fact]
        public void BuiltInFeedIsFetchedCachedAndReadBackWhenTheServerIsGone()
        {
            var cachePath = Path.Combine(Constants.ReposProvidersCacheDir, "vrc-official.json");
            var listing = JsonConvert.SerializeObject(TestSetup.ReadListing("official.json"), Settings.JsonWriteOptions);
            string url;
            using (var server = new LocalServer())
            {
                url = server.Url + "official";
                server.Files["official"] = Encoding.UTF8.GetBytes(listing);
                // Deleting the cache first makes the next Create read from the server rather than
                // from an older file, and the assertion after it shows that the fetch wrote a
                // cache.
                File.Delete(cachePath);

                Assert.True(VPMPackageProvider.Create(cachePath, url).HasPackageWithVersion("com.weldaria.worlds", "3.1.0"));
                Assert.True(File.Exists(cachePath));
            }

            // The server is gone here, so this provider can only be filled from the cache written
            // above; it still reports the url it was created with.
            var offline = VPMPackageProvider.Create(cachePath, url);
            Assert.True(offline.HasPackageWithVersion("com.weldaria.worlds", "3.0.0"));
            Assert.Equal(url, offline.Repo.url);

            Assert.True(Repos.Official.HasPackage("com.weldaria.core.vpm-resolver"));
            Assert.True(Repos.Curated.HasPackage("com.llealloo.audiolink"));
            // The official and curated providers come first in GetAll, in that order.
            Assert.Equal(new[] { Repos.Official, Repos.Curated }, Repos.GetAll.Take(2));
        }

        [Fact]
        public void InternalListsTheOtherCachedFeedsOnly()
        {
            var path = Path.Combine(Constants.ReposProvidersCacheDir, "other-feed.json");
            // Saves a listing with another id into the cache folder; Internal should list it, but
            // not the official or curated feeds whose packages are checked below.
            VPMPackageProvider.Create(path, null, new VRCRepoList(new[] { Tool("1.0.0") }) { id = "com.example.other" }).Save();
            try
            {
                var providers = Repos.Internal.ToList();
                Assert.Contains(providers, p => p.HasPackage("com.example.tool"));
                Assert.DoesNotContain(providers, p => p.HasPackage("com.weldaria.base") || p.HasPackage("com.llealloo.audiolink"));
            }
            finally
            {
                // Deleting the file in finally keeps the extra feed out of Internal for the other
                // tests.
                File.Delete(path);
            }
        }

        [Fact]
        public void UserRepoIsAddedWithItsHeadersFoundAndRemoved()
        {
            using var server = new LocalServer();
            server.Files["index.json"] = LocalServer.Listing("com.example.feed", Tool("1.0.0"));
            var url = new Uri(server.Url + "index.json");
            try
            {
                // The headers given here go out with the fetch, as the server's last recorded
                // request shows.
                Assert.True(Repos.AddRepo(url, new Dictionary<string, string> { { "X-Api-Key", "secret" } }));

                Assert.Equal("secret", server.Requests.Last()["X-Api-Key"]);
                var info = Assert.Single(Repos.GetAllRepoInfo());
                // The stored info takes its id from the listing and its url from the one passed
                // in.
                Assert.Equal(("com.example.feed", url.ToString()), (info.id, info.url));
                Assert.True(Repos.UserRepoExists("com.example.feed"));
                Assert.True(Repos.UserRepoExists(url));
                Assert.True(Repos.GetRepo("com.example.feed").HasPackage("com.example.tool"));
                Assert.Contains(Repos.User, p => p.HasPackage("com.example.tool"));
                // Adding the same url again, or a url the server cannot serve, returns false and
                // leaves a single entry.
                Assert.False(Repos.AddRepo(url));
                Assert.False(Repos.AddRepo(new Uri(server.Url + "missing.json")));
                Assert.Single(Repos.GetAllRepoInfo());

                // With the server disposed, User still lists the feed, so it is read from its
                // local copy.
                server.Dispose();
                Assert.Contains(Repos.User, p => p.HasPackage("com.example.tool"));

                Assert.True(Repos.RemoveRepo("com.example.feed"));
                // Removing the repo also deletes its local listing file.
                Assert.False(File.Exists(info.localPath));
                Assert.Empty(Repos.GetAllRepoInfo());
                Assert.Null(Repos.GetRepo("com.example.feed"));
            }
            finally
            {
                Repos.RemoveAllRepos();
            }
        }

        [Fact]
        public void UserRepoSavedWithoutAnIdGetsTheFeedsIdAndRemoveAllEmptiesTheList()
        {
            using var server = new LocalServer();
            server.Files["index.json"] = LocalServer.Listing("com.example.feed", Tool("1.0.0"));
            var settings = Settings.Load();
            // An entry with a url but no id is saved straight into settings, to show that the id
            // is filled in from the fetched listing.
            settings.userRepos.Add(new VPMPackageProvider.SerializableCreationInfo { url = server.Url + "index.json" });
            settings.Save();
            try
            {
                Assert.Contains(Repos.User, p => p.HasPackage("com.example.tool"));
                Assert.Equal("com.example.feed", Assert.Single(Repos.GetAllRepoInfo()).id);

                Repos.RemoveAllRepos();
                Assert.Empty(Repos.GetAllRepoInfo());
            }
            finally
            {
                Repos.RemoveAllRepos();
            }
        }

        [Fact]
        public void LocalRepoIsAddedFromAListingFileThatStaysUntouched()
        {
            var listingPath = Path.Combine(TestSetup.NewFolder(), "listing.json");
            File.WriteAllBytes(listingPath, LocalServer.Listing("com.example.local", Tool("1.0.0")));
            var original = File.ReadAllText(listingPath);
            try
            {
                // A blank path and a path to an absent file are both refused before the real
                // listing is added.
                Assert.False(Repos.AddLocalRepo(" "));
                Assert.False(Repos.AddLocalRepo(listingPath + ".missing"));
                Assert.True(Repos.AddLocalRepo(listingPath));

                var info = Assert.Single(Repos.GetAllRepoInfo());
                // A local feed has no url, and its stored copy sits at a different path from the
                // source file, whose text is checked unchanged after removal.
                Assert.Equal(("com.example.local", null), (info.id, info.url));
                Assert.NotEqual(listingPath, info.localPath);
                Assert.Contains(Repos.User, p => p.HasPackage("com.example.tool"));
                Assert.False(Repos.AddLocalRepo(listingPath));
                // An unrelated url does not match the local feed.
                Assert.False(Repos.UserRepoExists(new Uri("http://127.0.0.1:1/index.json")));

                Assert.True(Repos.RemoveRepo("com.example.local"));
                Assert.Empty(Repos.GetAllRepoInfo());
                Assert.Equal(original, File.ReadAllText(listingPath));
            }
            finally
            {
                Repos.RemoveAllRepos();
            }
        }

        [Fact]
        public async Task ArchiveIsDownloadedWithHeadersRecordedAndServedFromTheCache()
        {
            var server = new LocalServer();
            var tool = Tool("1.0.0", server.Url + "tool-1.0.0.zip");
            // Per-package headers are set on the version itself; the download should send both
            // these and the feed's headers.
            tool.headers = new Dictionary<string, string> { { "X-Package", "tool" } };
            server.Files["index.json"] = LocalServer.Listing("com.example.feed", tool);
            server.Files["tool-1.0.0.zip"] = LocalServer.Zip(tool);
            try
            {
                Assert.True(Repos.AddRepo(new Uri(server.Url + "index.json"), new Dictionary<string, string> { { "X-Api-Key", "secret" } }));

                var archive = await Repos.GetPackageArchive("com.example.tool", "1.0.0");

                Assert.Equal(".zip", archive.Extension);
                var request = server.Requests.Last();
                Assert.Equal(("secret", "tool"), (request["X-Api-Key"], request["X-Package"]));
                // The downloaded archive is recorded in the cache under that package version.
                Assert.Equal(archive.FullName, Repos.Cache.Load().GetIfExists(tool));

                server.Dispose();
                // The same path comes back after the server is gone, so the second call is
                // answered from the cache; this overload takes the manifest instead of an id and
                // version.
                Assert.Equal(archive.FullName, (await Repos.GetPackageArchive(tool)).FullName);
            }
            finally
            {
                // Disposing in finally stops the server even when an assertion fails before the
                // earlier dispose.
                server.Dispose();
                Repos.RemoveAllRepos();
            }
        }

        [Fact]
        public async Task FolderPackageFromTheUserPackageFoldersIsHandedOverAsItsFolder()
        {
            // A package found in the user package folders comes back as a DirectoryInfo for its
            // folder rather than an archive file, and a version it lacks gives null.
            var folder = Assert.Single(TestSetup.AddFolderPackages(new VRCPackageManifest("com.example.folder", "1.0.0", "Folder", "Folder")));
            try
            {
                var archive = await Repos.GetPackageArchive("com.example.folder", "1.0.0");

                Assert.IsType<DirectoryInfo>(archive);
                Assert.Equal(folder, archive.FullName);
                Assert.Null(await Repos.GetPackageArchive("com.example.folder", "2.0.0"));
            }
            finally
            {
                // Saving default Settings overwrites the settings file, resetting any package
                // folder list it held.
                new Settings().Save();
            }
        }
    }
}
