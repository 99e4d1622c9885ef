/*
 * Covers moving old projects forward. Legacy SDK3 worlds that keep the SDK under Assets are
 * migrated into package-based projects, and 2019 worlds are migrated to 2022 with one curated
 * package swapped for a newer version; project backups and starter packages are tested too.
 * LegacyWorld and World2019WithAudioLink build the input projects, while AssertMigratedWorld and
 * AssertMigratedTo2022 hold the checks shared by the copy and in-place runs. Without the in-place
 * flag, migration writes to a sibling folder with a "-Migrated" suffix and leaves the source as it
 * was. Tests that change the working directory or the saved Settings restore them in finally
 * blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using Xunit;
using static VRC.PackageManagement.Core.Tests.InstallTests;

namespace VRC.PackageManagement.Core.Tests
{
    public class MigrationTests
    {
        private static string LegacyWorld()
        {
            // A 2019.4 project whose folder name contains a space.
            var path = TestSetup.NewProject("2019.4.31f1", "Legacy World");
            // Udon and UdonSharp folders under Assets, each with an asmdef and a .meta file, are
            // what mark this project as a legacy SDK3 world.
            TestSetup.Write(path, "Assets/Udon/Udon.asmdef", "{}");
            TestSetup.Write(path, "Assets/Udon.meta", "fileFormatVersion: 2\nguid: 3cc58b3d9ee9c744f8af4e31a6c85eef\n");
            TestSetup.Write(path, "Assets/UdonSharp/UdonSharp.asmdef", "{}");
            TestSetup.Write(path, "Assets/UdonSharp.meta", "fileFormatVersion: 2\nguid: b031f928e5c709b4887f6513084aaa51\n");
            TestSetup.Write(path, "Assets/Scenes/World.unity", "scene");
            // The two input system flags start as 0 and 1; AssertMigratedWorld expects migration
            // to flip them to 1 and 0.
            TestSetup.Write(path, "ProjectSettings/ProjectSettings.asset",
                "PlayerSettings:\n  productName: Legacy\n  enableNativePlatformBackendsForNewInputSystem: 0\n  disableOldInputManagerSupport: 1\n");
            return path;
        }

        private static void AssertMigratedWorld(UnityProject project)
        {
            // Migration is expected to copy EditorSettings.asset from the official World template
            // unchanged.
            Assert.Equal(File.ReadAllText(Path.Combine(Constants.TemplatesOfficialPath, "World", "ProjectSettings", "EditorSettings.asset")),
                File.ReadAllText(Path.Combine(project.Path, "ProjectSettings", "EditorSettings.asset")));
            // The worlds package is only checked as locked at 3.0.0, while base, the resolver and
            // udonsharp must be installed.
            Assert.Equal(("3.0.0", "3.0.0", "0.1.0", "1.0.0"), (LockedVersion(project, "com.weldaria.worlds"), InstalledVersion(project, "com.weldaria.base"),
                InstalledVersion(project, "com.weldaria.core.vpm-resolver"), InstalledVersion(project, "com.weldaria.udonsharp")));
            // After migration Assets holds only Scenes, so the Udon and UdonSharp folders and
            // their .meta files are gone.
            Assert.Equal(new[] { "Scenes" }, Directory.GetFileSystemEntries(project.AssetsPath).Select(Path.GetFileName));
            Assert.Contains("enableNativePlatformBackendsForNewInputSystem: 1\n  disableOldInputManagerSupport: 0", File.ReadAllText(Path.Combine(project.Path, "ProjectSettings", "ProjectSettings.asset")));
            Assert.Equal(UnityProject.ProjectSDKType.WorldVPM, project.GetSDKType());
        }

        [Fact]
        public async Task LegacyWorldIsMigratedToACopy()
        {
            var path = LegacyWorld();

            var migrated = await UnityProject.MigrateLegacyProject(path);

            Assert.Equal(path + "-Migrated", migrated.Path);
            AssertMigratedWorld(migrated);
            // The source still has its Udon folder and is still detected as a legacy world.
            Assert.True(Directory.Exists(Path.Combine(path, "Assets", "Udon")));
            Assert.Equal(UnityProject.ProjectSDKType.LegacySDK3World, new UnityProject(path).GetSDKType());
            // Because "-Migrated" already exists, a second copy of the same source goes to
            // "-Migrated-2".
            Assert.Equal(path + "-Migrated-2", (await UnityProject.MigrateLegacyProject(path)).Path);
        }

        [Fact]
        public async Task LegacyWorldWithoutPackagesIsMigratedFromAnyWorkingDirectory()
        {
            var path = LegacyWorld();
            // With no Packages folder and an older editor version, migration has to rebuild
            // Packages/manifest.json, and the test expects it to match the Base template.
            Directory.Delete(Path.Combine(path, "Packages"), true);
            TestSetup.Write(path, "ProjectSettings/ProjectVersion.txt", "m_EditorVersion: 2017.4.28f1\n");
            var workingDirectory = Directory.GetCurrentDirectory();
            // Running from an unrelated folder shows that migration finds its templates regardless
            // of the working directory; the finally block restores the directory because it is
            // shared by the whole process.
            Directory.SetCurrentDirectory(TestSetup.NewFolder());
            try
            {
                var migrated = await UnityProject.MigrateLegacyProject(path);

                AssertMigratedWorld(migrated);
                Assert.Equal(File.ReadAllText(Path.Combine(Constants.TemplatesOfficialPath, "Base", "Packages", "manifest.json")),
                    File.ReadAllText(Path.Combine(migrated.Path, "Packages", "manifest.json")));
            }
            finally
            {
                Directory.SetCurrentDirectory(workingDirectory);
            }
        }

        [Fact]
        public async Task LegacyWorldIsMigratedInPlaceAndSdk2IsRefused()
        {
            var path = LegacyWorld();

            // true migrates in place, so the returned project has the source path.
            var migrated = await UnityProject.MigrateLegacyProject(path, true);

            Assert.Equal(path, migrated.Path);
            AssertMigratedWorld(migrated);

            var sdk2 = TestSetup.NewProject("2019.4.31f1");
            // A VRCSDK2.dll under Assets marks an SDK2 project, and migration returns null for it.
            TestSetup.Write(sdk2, "Assets/VRCSDK/Plugins/VRCSDK2.dll", "");
            Assert.Null(await UnityProject.MigrateLegacyProject(sdk2));
        }

        private static async Task<string> World2019WithAudioLink()
        {
            var path = Path.Combine(TestSetup.NewFolder(), "Old World");
            // Built from the "World 2019" template, with the curated package pinned at 0.3.2 so
            // that migration has a version to replace.
            Assert.True(await Templates.CreateProjectFromTemplate(path, Templates.GetTemplatePath("World 2019")));
            Assert.True(new UnityProject(path).AddVPMPackage("com.llealloo.audiolink", "0.3.2"));
            return path;
        }

        private static void AssertMigratedTo2022(UnityProject project)
        {
            // After migration the curated package is at 1.0.0, and worlds, base and the resolver
            // are on their 2022 versions, both installed and locked.
            Assert.Equal(("3.1.0", "3.1.0", "0.2.0", "1.0.0"), (InstalledVersion(project, "com.weldaria.worlds"), InstalledVersion(project, "com.weldaria.base"),
                InstalledVersion(project, "com.weldaria.core.vpm-resolver"), InstalledVersion(project, "com.llealloo.audiolink")));
            Assert.Equal(("3.1.0", "0.2.0", "1.0.0"), (LockedVersion(project, "com.weldaria.worlds"), LockedVersion(project, "com.weldaria.core.vpm-resolver"), LockedVersion(project, "com.llealloo.audiolink")));
        }

        [Fact]
        public async Task World2019IsMigratedTo2022InACopyWithAudioLinkReplaced()
        {
            var path = await World2019WithAudioLink();
            var project = new UnityProject(path);
            // The previewed changes drop the 0.3.2 package and import version 1.0.0 of the same
            // id.
            Assert.True(project.TryGetChangesFor2019To2022Migration(out var changes));
            Assert.Contains("com.llealloo.audiolink", changes.packagesToRemove);
            Assert.Contains(changes.packagesToImport, p => p.Id == "com.llealloo.audiolink" && p.Version == "1.0.0");

            var migrated = await UnityProject.Migrate2019ProjectTo2022(path);

            Assert.Equal(path + "-Migrated", migrated.Path);
            AssertMigratedTo2022(migrated);
            // A copy migration leaves the source project's 0.3.2 install untouched.
            Assert.Equal("0.3.2", InstalledVersion(project, "com.llealloo.audiolink"));
            // After a copy migration returns, the test expects it to still count as running;
            // cancelling resets that shared state so that later tests start clean.
            Assert.True(UnityProject.IsUnityVersionMigrationRunning());
            UnityProject.CancelUnityVersionMigration();
            Assert.False(UnityProject.IsUnityVersionMigrationRunning());
        }

        [Fact]
        public async Task World2019IsMigratedInPlaceAndOtherProjectsAreRefused()
        {
            var path = await World2019WithAudioLink();

            AssertMigratedTo2022(await UnityProject.Migrate2019ProjectTo2022(path, true));

            var project2022 = TestSetup.NewProject();
            // A 2022 world and a legacy world are both refused, and the call returns null for
            // each.
            Assert.True(new UnityProject(project2022).AddVPMPackage("com.weldaria.worlds"));
            Assert.Null(await UnityProject.Migrate2019ProjectTo2022(project2022));
            Assert.Null(await UnityProject.Migrate2019ProjectTo2022(LegacyWorld()));
        }

        [Fact]
        public async Task UnresolvedWorld2019WithAudioLinkIsMigratedTo2022()
        {
            // The same unresolved setup is migrated once as a copy and once in place.
            foreach (var inPlace in new[] { false, true })
            {
                var path = await World2019WithAudioLink();
                var manifest = VPMProjectManifest.Load(path);
                // Clearing locked and deleting every package folder leaves only the dependency
                // list, so migration has to resolve everything from it.
                manifest.locked.Clear();
                manifest.Save();
                foreach (var folder in Directory.GetDirectories(Path.Combine(path, "Packages")))
                    Directory.Delete(folder, true);

                AssertMigratedTo2022(await UnityProject.Migrate2019ProjectTo2022(path, inPlace));
            }
        }

        [Fact]
        public async Task BackupLeavesOutGeneratedAndHiddenFolders()
        {
            // The name contains a space and parentheses, so the archive name is built from an
            // unusual project name.
            var path = TestSetup.NewProject(name: "MyWorld (1)");
            // Each of these folders gets one file; the expected entry list below contains none of
            // them, while Templates and Assets are kept.
            foreach (var folder in new[] { "Library", ".git", "Logs", "obj", "Temp" })
                TestSetup.Write(path, folder + "/file.txt", folder);
            TestSetup.Write(path, "Assets/Scene.unity", "scene");
            TestSetup.Write(path, "Templates/Template.txt", "template");
            var settings = Settings.Load();
            // Backups are sent to a fresh folder through the saved settings; the finally block
            // saves default Settings again so that later tests do not inherit this path.
            settings.projectBackupPath = TestSetup.NewFolder("Backups");
            settings.Save();
            try
            {
                var (success, archivePath) = await new UnityProject(path).MakeBackup();

                Assert.True(success);
                Assert.Equal(settings.projectBackupPath, Path.GetDirectoryName(archivePath));
                using var zip = ZipFile.OpenRead(archivePath);
                // Ordinal ordering makes the comparison independent of the order of entries in the
                // zip; entry names use forward slashes.
                Assert.Equal(new[] { "Assets/Scene.unity", "Packages/manifest.json", "Packages/vpm-manifest.json", "ProjectSettings/ProjectVersion.txt", "Templates/Template.txt" },
                    zip.Entries.Select(e => e.FullName).OrderBy(n => n, System.StringComparer.Ordinal));
            }
            finally
            {
                new Settings().Save();
            }
        }

        [Fact]
        public void StarterPackageIsWritten()
        {
            var dir = TestSetup.NewFolder();

            // Without a dependency, the package folder is named after the id and starts at version
            // 0.0.1; the Editor asmdef references only the runtime assembly and targets only the
            // Editor platform.
            var plain = Utilities.CreateStarterPackage("com.example.tools", dir);
            Assert.Equal(Path.Combine(dir, "com.example.tools"), plain);
            Assert.Equal("0.0.1", VRCPackageManifest.GetManifestAtPath(Path.Combine(plain, "package.json")).Version);
            var editorAsmdef = Asmdef(plain, "Editor/com.example.tools.Editor.asmdef");
            Assert.Equal(new[] { "com.example.tools" }, editorAsmdef.references);
            Assert.Equal(new[] { "Editor" }, editorAsmdef.includePlatforms);
            Assert.Empty(Asmdef(plain, "Runtime/com.example.tools.asmdef").references);
            Assert.StartsWith("# com.example.tools by ", File.ReadAllText(Path.Combine(plain, "README.md")));

            // With a dependency id but no version, the test expects the manifest to require 3.1.0
            // and both asmdefs to reference the SDK assemblies, the Editor one also referencing
            // the runtime assembly.
            var world = Utilities.CreateStarterPackage("com.example.world", dir, "com.weldaria.worlds");
            Assert.Equal(new Dictionary<string, string> { { "com.weldaria.worlds", "3.1.0" } }, VRCPackageManifest.GetManifestAtPath(Path.Combine(world, "package.json")).VPMDependencies);
            Assert.Equal(new[] { "VRC.SDK3", "VRC.SDKBase" }, Asmdef(world, "Runtime/com.example.world.asmdef").references);
            Assert.Equal(new[] { "VRC.SDK3", "VRC.SDK3.Editor", "VRC.SDKBase", "VRC.SDKBase.Editor", "com.example.world" }, Asmdef(world, "Editor/com.example.world.Editor.asmdef").references);

            // An explicit version is passed through unchanged into the package's dependencies.
            var curated = Utilities.CreateStarterPackage("com.example.audio", dir, "com.llealloo.audiolink", "0.3.2");
            Assert.Equal("0.3.2", VRCPackageManifest.GetManifestAtPath(Path.Combine(curated, "package.json")).VPMDependencies["com.llealloo.audiolink"]);
        }

        /// <summary>
        /// Reads an asmdef file of a generated package and parses its JSON.
        /// </summary>
        private static UnityAsmdef Asmdef(string packageDir, string relativePath)
        {
            return JsonConvert.DeserializeObject<UnityAsmdef>(File.ReadAllText(Path.Combine(packageDir, relativePath)));
        }
    }
}
