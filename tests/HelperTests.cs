/*
 * Tests the library's helpers: copying and zipping folders with exclusion rules, hashing, Unity
 * version parsing, recognising projects and packages, reading meta files, installer metadata and
 * manifests, small string, Uri and dictionary extensions, the web client, and in-memory providers.
 * Tree builds the one source layout shared by the copy and zip tests. Files turns a folder into a
 * sorted list of relative paths with forward slashes, so the results compare the same on every
 * platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using Xunit;

namespace VRC.PackageManagement.Core.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Writes five files, each holding its own relative path as text: two at the top level, one
        /// two folders down, one under Excluded and one under a dot folder.
        /// </summary>
        private static string Tree()
        {
            var source = TestSetup.NewFolder("source");
            foreach (var file in new[] { "keep.txt", "skip.txt", "Sub/Deep/x.txt", "Excluded/y.txt", ".hidden/z.txt" })
                TestSetup.Write(source, file, file);
            return source;
        }

        private static string[] Files(string root)
        {
            // Ordinal sorting makes the order independent of culture: Sub/Deep/x.txt sorts before
            // keep.txt because capital S precedes lowercase k.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void DirectoryCopyHonoursExclusionsDotFoldersAndCancellation()
        {
            var source = Tree();
            var target = Path.Combine(TestSetup.NewFolder(), "target");

            // With Excluded and the separator-prefixed skip entry listed, and dot folders left out
            // by default, only x.txt and keep.txt are copied.
            source.DirectoryCopy(target, true, new List<string> { "Excluded", @"\skip.txt".FixFolderSlashes() });
            Assert.Equal(new[] { "Sub/Deep/x.txt", "keep.txt" }, Files(target));

            var withDots = Path.Combine(TestSetup.NewFolder(), "target");
            // With the third argument false only top-level files are copied, so even with dot
            // folders allowed the result is keep.txt and skip.txt.
            Utilities.DirectoryCopy(source, withDots, false, copyDotDirs: true);
            Assert.Equal(new[] { "keep.txt", "skip.txt" }, Files(withDots));
            // Copying again into the same target with recursion on adds the file from the dot
            // folder.
            Utilities.DirectoryCopy(source, withDots, true, copyDotDirs: true);
            Assert.Contains(".hidden/z.txt", Files(withDots));

            var cancelled = Path.Combine(TestSetup.NewFolder(), "target");
            // A token that is already cancelled stops the copy before the target folder is
            // created.
            Utilities.DirectoryCopy(source, cancelled, true, token: new CancellationToken(true));
            Assert.False(Directory.Exists(cancelled));
            // An absent source folder throws DirectoryNotFoundException instead of returning
            // quietly.
            Assert.Throws<DirectoryNotFoundException>(() => Utilities.DirectoryCopy(Path.Combine(source, "missing"), cancelled, true));
        }

        [Fact]
        public void ZipDirectoryAppliesFileAndFolderRules()
        {
            var source = Tree();
            var stream = new MemoryStream();
            // The third constructor argument is leaveOpen, so the MemoryStream stays readable
            // after the ZipArchive is disposed and has written its entries.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                zip.ZipDirectory(source, new[] { new Regex(@"^skip\.") }, new[] { new Regex("Excluded$"), new Regex(@"\.hidden$") });

            using var read = new ZipArchive(new MemoryStream(stream.ToArray()));
            // Entry names are expected with backslash separators, unlike the forward slashes of
            // the copy test.
            Assert.Equal(new[] { "Sub\\Deep\\x.txt", "keep.txt" }, read.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            // Zipping an absent folder throws a plain Exception; Assert.Throws demands that exact
            // type, not a subclass.
            Assert.Throws<Exception>(() => read.ZipDirectory(Path.Combine(source, "missing")));
        }

        [Fact]
        public void HashesAndUnityVersionsAreRead()
        {
            var file = TestSetup.Write(TestSetup.NewFolder(), "abc.txt", "abc");
            // Both helpers are given the text abc, one through a file and one as UTF-8 bytes; the
            // expected strings fix the output form of each.
            Assert.Equal("ungWv48Bz+pBQUDeXa4iI7ADYaOWF3qctBD/YfIAFa0=", Utilities.ComputeFileHash(file));
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Utilities.GetHashForBytes(Encoding.UTF8.GetBytes("abc")));

            // For 2022.3.6f1 the major version read is 2022.
            Assert.True(Utilities.TryGetMajorUnityVersion("2022.3.6f1", out var major));
            Assert.Equal(2022, major);
            // A blank string and a string whose first part is not a number both fail, and the
            // failed call leaves major at 0.
            Assert.False(Utilities.TryGetMajorUnityVersion(" ", out major));
            Assert.False(Utilities.TryGetMajorUnityVersion("beta.1", out major));
            Assert.Equal(0, major);
        }

        [Fact]
        public void FoldersAreRecognised()
        {
            var project = TestSetup.NewProject();
            var package = TestSetup.NewFolder("com.example.tool");
            var broken = TestSetup.NewFolder("broken");
            File.WriteAllText(Path.Combine(package, "package.json"), "{ \"name\": \"com.example.tool\", \"version\": \"1.0.0\" }");
            File.WriteAllText(Path.Combine(broken, "package.json"), "{ \"version\": \"1.0.0\" }");

            Assert.True(Utilities.FolderIsUnityProject(project));
            // A project's Packages folder and an absent path are not projects themselves.
            Assert.False(Utilities.FolderIsUnityProject(Path.Combine(project, "Packages")));
            Assert.False(Utilities.FolderIsUnityProject(Path.Combine(project, "missing")));
            Assert.True(Utilities.FolderIsVPMPackage(package));
            // A package.json without a name does not make a folder a VPM package, and a project
            // root is not one either.
            Assert.False(Utilities.FolderIsVPMPackage(broken));
            Assert.False(Utilities.FolderIsVPMPackage(project));

            Assert.True(Utilities.IsPathDirectory(project));
            Assert.False(Utilities.IsPathDirectory(Path.Combine(package, "package.json")));
            // For these relative paths the answer follows the text: no extension or a trailing
            // separator means a folder, so out/build.d/ counts while out/build.zip does not; null
            // is not a directory.
            Assert.True(Utilities.IsPathDirectory("out/build"));
            Assert.True(Utilities.IsPathDirectory("out/build.d/"));
            Assert.False(Utilities.IsPathDirectory("out/build.zip"));
            Assert.False(Utilities.IsPathDirectory(null));
        }

        [Fact]
        public void MetaFileAndInstallerMetadataAreRead()
        {
            var dir = TestSetup.NewFolder();
            // GuidMatchesFile compares the given guid against the guid line the meta file holds.
            var meta = MetaFile.GetMetaFileAtPath(TestSetup.Write(dir, "a.meta", "fileFormatVersion: 2\nguid: 3cc58b3d9ee9c744f8af4e31a6c85eef\nfolderAsset: yes\n"));
            Assert.True(meta.GuidMatchesFile("3cc58b3d9ee9c744f8af4e31a6c85eef"));
            Assert.False(meta.GuidMatchesFile("b031f928e5c709b4887f6513084aaa51"));
            // A guid value that does not parse and an absent file both give null rather than an
            // exception.
            Assert.Null(MetaFile.GetMetaFileAtPath(TestSetup.Write(dir, "b.meta", "guid: [unclosed")));
            Assert.Null(MetaFile.GetMetaFileAtPath(Path.Combine(dir, "missing.meta")));

            var installer = TestSetup.Write(dir, "Setup.exe", "installer");
            var metadata = new InstallerMetadata(installer);
            // Size is 9 because the file holds the nine characters of installer, and Hash matches
            // ComputeFileHash on the same file.
            Assert.Equal(("Setup.exe", 9L, Utilities.ComputeFileHash(installer)), (metadata.Name, metadata.Size, metadata.Hash));
            // Equality and the hash code follow the file: two readings of an unchanged file are
            // equal, and a reading after the content changes differs.
            Assert.True(metadata == new InstallerMetadata(installer));
            Assert.Equal(metadata.GetHashCode(), new InstallerMetadata(installer).GetHashCode());
            File.WriteAllText(installer, "installer2");
            Assert.True(metadata != new InstallerMetadata(installer));
            // Equals with null returns false rather than throwing.
            Assert.False(metadata.Equals(null));
        }

        [Fact]
        public void PackageManifestsAreReadSavedAndCompared()
        {
            var dir = TestSetup.NewFolder("com.example.tool");
            var path = TestSetup.Write(dir, "package.json", "{ \"name\": \"com.example.tool\", \"version\": \"1.0.0\", \"vpmDependencies\": { \"com.weldaria.base\": \"3.x\" } }");
            // LocalPath is set to the folder holding package.json, and the dependency ranges are
            // exposed through VPMDependencies.
            var manifest = (VRCPackageManifest)VRCPackageManifest.GetManifestAtPath(path);
            Assert.Equal((dir, "3.x"), (manifest.LocalPath, manifest.VPMDependencies["com.weldaria.base"]));
            // Malformed JSON and a manifest without a name both load as null.
            Assert.Null(VRCPackageManifest.GetManifestAtPath(TestSetup.Write(dir, "broken.json", "{ not json")));
            Assert.Null(VRCPackageManifest.GetManifestAtPath(TestSetup.Write(dir, "nameless.json", "{ \"version\": \"1.0.0\" }")));

            manifest.version = "1.1.0";
            manifest.hideInEditor = false;
            manifest.Save();
            var saved = File.ReadAllText(path);
            // Setting hideInEditor to false explicitly makes Save write the field, and reloading
            // shows the new version.
            Assert.Contains("\"hideInEditor\": false", saved);
            Assert.Equal("1.1.0", VRCPackageManifest.GetManifestAtPath(path).Version);

            var older = new VRCPackageManifest("com.example.tool", "1.0.0", "", "");
            // GetChangeType compares this manifest with the one given: 1.1.0 against 1.0.0 is
            // Upgraded and the reverse is Downgraded; an equal version or a different id throws
            // ArgumentException.
            Assert.Equal(PackageChangeset.ChangeType.Upgraded, manifest.GetChangeType(older));
            Assert.Equal(PackageChangeset.ChangeType.Downgraded, older.GetChangeType(manifest));
            Assert.Throws<ArgumentException>(() => older.GetChangeType(new VRCPackageManifest("com.example.tool", "1.0.0", "", "")));
            Assert.Throws<ArgumentException>(() => older.GetChangeType(new VRCPackageManifest("com.example.other", "2.0.0", "", "")));

            var withTimeline = new VRCPackageManifest("com.example.tool", "1.0.0", "", "", new Dictionary<string, string> { { "com.unity.timeline", "1.2.0" } });
            foreach (var sdk in new[] { "com.weldaria.worlds", "com.weldaria.avatars" })
            {
                var project = TestSetup.NewProject();
                TestSetup.Write(project, "Packages/vpm-manifest.json", "{ \"dependencies\": { \"" + sdk + "\": { \"version\": \"3.1.0\" } } }");
                // A manifest needing the Unity timeline can be added to a project holding either
                // the worlds or the avatars SDK at 3.1.0, and afterwards its Dependencies still
                // hold only that one entry.
                Assert.True(withTimeline.CanBeAddedTo(new UnityProject(project)));
            }
            Assert.Equal(new Dictionary<string, string> { { "com.unity.timeline", "1.2.0" } }, withTimeline.Dependencies);

            // UPMPackage reads name, version, unity and dependencies from a Unity package file; it
            // has no VPM dependencies, and copying it through the IVRCPackage constructor keeps
            // the Unity version.
            var upm = UPMPackage.FromPath(TestSetup.Write(dir, "upm.json", "{ \"name\": \"com.unity.timeline\", \"version\": \"1.2.0\", \"unity\": \"2019.4\", \"dependencies\": { \"com.unity.modules.audio\": \"1.0.0\" } }"));
            Assert.Equal(("com.unity.timeline", "1.2.0", "2019.4", "1.0.0"), (upm.Id, upm.Version, upm.UnityVersion, upm.Dependencies["com.unity.modules.audio"]));
            Assert.Null(upm.VPMDependencies);
            Assert.Equal("2019.4", new UPMPackage((IVRCPackage)upm).UnityVersion);
        }

        [Fact]
        public void ExtensionsAndNames()
        {
            // AddQuery replaces the existing token parameter instead of adding a second one, and
            // keeps the other parameters in place.
            Assert.Equal("https://packages.example/index.json?a=1&token=new", new Uri("https://packages.example/index.json?a=1&token=old").AddQuery("token", "new").ToString());
            // Two keys map to 2, and the first in insertion order, b, is returned; a value held by
            // no key gives null.
            Assert.Equal("b", new Dictionary<string, int> { { "a", 1 }, { "b", 2 }, { "c", 2 } }.FindFirstKeyByValue(2));
            Assert.Null(new Dictionary<string, int> { { "a", 1 } }.FindFirstKeyByValue(3));
            // Backslashes are turned into the platform's separator.
            Assert.Equal(Path.Combine("Assets", "Udon"), "Assets\\Udon".FixFolderSlashes());
            Assert.True("/tmp/feed.json".IsLocalPath());
            Assert.False("https://packages.example/index.json".IsLocalPath());

            // The data path sits under the test root, so the tests write into their own folder.
            Assert.Equal(Path.Combine(TestSetup.Root, "data", "WeldaRiaCreatorCompanion"), VCC.DataPath);
            Assert.Equal("https://updates.example/vcc/Builds/latest.txt", VCC.LatestVersionEndpoint);
            // IsReleaseVersion is static and switches the names and the update endpoint to their
            // beta forms, so finally sets it back for the other tests.
            VCC.IsReleaseVersion = false;
            try
            {
                Assert.Equal(("VCC-Beta", "WeldaRiaCreatorCompanion-Beta", VCC.UpdateEndpointBaseStaging), (VCC.AppNameShort, VCC.PRODUCT_NAME, VCC.UpdateEndpointBase));
            }
            finally
            {
                VCC.IsReleaseVersion = true;
            }
        }

        [Fact]
        public void WebClientDownloadsWithItsUserAgentAndTimesOut()
        {
            using (var server = new LocalServer())
            {
                server.Files["file.txt"] = Encoding.UTF8.GetBytes("content");
                Assert.Equal("content", new VRCWebClient().DownloadString(server.Url + "file.txt"));
                // The client sends a User-Agent that begins with Mozilla/4.0.
                Assert.StartsWith("Mozilla/4.0", server.Requests.Single()["User-Agent"]);
            }

            // The listener on port 0 gets a free port and is started but never answers, so the
            // client connects and waits until the timeout of 300 given to its constructor ends the
            // call with status Timeout.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var error = Assert.Throws<WebException>(() => new VRCWebClient(300).DownloadString($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/"));
                Assert.Equal(WebExceptionStatus.Timeout, error.Status);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void OpenFolderReturnsNullForAMissingFolder()
        {
            // OpenFolder returns null rather than throwing when the folder is absent.
            Assert.Null(Utilities.OpenFolder(Path.Combine(TestSetup.Root, "missing")));
        }

        [Fact]
        public async Task InMemoryProvidersResolveWhatTheyHold()
        {
            // The mock providers hold packages in memory; the app added here needs base at 3.x and
            // udonsharp at 1.0.0.
            var vpm = new MockVPMPackageProvider(true);
            vpm.AddPackage("com.example.app", "1.0.0", new VRCPackageManifest("com.example.app", "1.0.0", "", "")
                { vpmDependencies = new Dictionary<string, string> { { "com.weldaria.base", "3.x" }, { "com.weldaria.udonsharp", "1.0.0" } } });
            var providers = new IVRCPackageProvider[] { vpm, new MockCuratedPackageProvider() };

            Assert.Equal(MockVPMPackageProvider.BasePackageUrl, Repos.GetPackageWithVersionMatch("com.weldaria.base", "3.x", providers).Url);
            Assert.Equal(MockCuratedPackageProvider.UDON_SHARP_PACKAGE_GIT_URL, Repos.GetPackageWithVersionMatch(MockCuratedPackageProvider.UDON_SHARP_PACKAGE_NAME, "1.0.0", providers).Url);
            Assert.True(Repos.GetAllDependencies(vpm.GetPackage("com.example.app"), out var dependencies, providers: providers));
            // The result maps each id to a concrete version, the app itself included, with the 3.x
            // range resolved to 3.0.0.
            Assert.Equal(new Dictionary<string, string> { { "com.example.app", "1.0.0" }, { "com.weldaria.base", "3.0.0" }, { "com.weldaria.udonsharp", "1.0.0" } }, dependencies);
            // Without the curated mock the dependencies cannot all be resolved, so the call
            // returns false.
            Assert.False(Repos.GetAllDependencies(vpm.GetPackage("com.example.app"), out _, providers: new[] { vpm }));
            // Neither provider supplies an archive for these entries, so GetPackageArchive gives
            // null.
            Assert.Null(await Repos.GetPackageArchive("com.weldaria.base", "3.0.0", providers));
            Assert.Null(await Repos.GetPackageArchive(MockCuratedPackageProvider.UDON_SHARP_PACKAGE_NAME, "1.0.0", providers));

            var git = new MockVRCGitPackageProvider();
            var project = new UnityProject(TestSetup.NewProject());
            // Each 3.0.2 package except avatars is added as a git package, so the project is read
            // as a git worlds project.
            foreach (var package in git.GetAllWithVersions().Select(p => p.Value.Versions["3.0.2"]).Where(p => p.Id != "com.weldaria.avatars"))
                project.AddGitPackage(package.Id, package.Url);
            Assert.Equal(UnityProject.ProjectSDKType.WorldGit, project.GetSDKType());
            Assert.Equal(MockVRCGitPackageProvider.BasePackageGitUrl, git.GetPackage("com.weldaria.worlds", "3.0.2").GitDependencies["com.weldaria.base"]);
        }
    }
}
