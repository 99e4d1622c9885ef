using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VRC.PackageManagement.Core.Tests
{
    /// <summary>
    /// Points the library's data folder (and the home folder) at a temporary folder before the
    /// library's first use, and writes the stand-in feeds as the cached official and curated feeds.
    /// </summary>
    internal static class TestSetup
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "vcc-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string FeedsDir = Path.Combine(AppContext.BaseDirectory, "feeds");

        [ModuleInitializer]
        internal static void Initialize()
        {
            // GetFolderPath gives an empty path for a folder that doesn't exist yet.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try
                {
                    Directory.Delete(Root, true);
                }
                catch (Exception)
                {
                }
            };
            WriteCachedFeed("official.json", "vrc-official.json");
            WriteCachedFeed("curated.json", "vrc-curated.json");
        }

        /// <summary>
        /// A stand-in listing from stubs/feeds with its local paths made absolute.
        /// </summary>
        public static VRCRepoList ReadListing(string fileName)
        {
            var listing = VPMPackageProvider.GetRepoList(File.ReadAllText(Path.Combine(FeedsDir, fileName)));
            foreach (var versionList in listing.Versions.Values)
                foreach (var package in versionList.Versions.Values)
                    package.LocalPath = Path.Combine(FeedsDir, package.LocalPath);
            return listing;
        }

        public static void WriteCachedFeed(string fileName, string cacheName)
        {
            VPMPackageProvider.Create(Path.Combine(Constants.ReposProvidersCacheDir, cacheName), null, ReadListing(fileName)).Save();
        }

        public static string NewFolder(string name = "folder")
        {
            return Directory.CreateDirectory(Path.Combine(Root, "work", Guid.NewGuid().ToString("N"), name)).FullName;
        }

        /// <summary>
        /// A project folder with Assets, ProjectVersion.txt and an empty Unity manifest.
        /// </summary>
        public static string NewProject(string editorVersion = "2022.3.6f1", string name = "Project")
        {
            var path = NewFolder(name);
            Directory.CreateDirectory(Path.Combine(path, "Assets"));
            Write(path, "ProjectSettings/ProjectVersion.txt", "m_EditorVersion: " + editorVersion + "\n");
            Write(path, "Packages/manifest.json", "{ \"dependencies\": {} }");
            return path;
        }

        /// <summary>
        /// Writes each manifest into a folder of its own and saves those folders as the user's
        /// package folders.
        /// </summary>
        public static List<string> AddFolderPackages(params VRCPackageManifest[] manifests)
        {
            var settings = Settings.Load();
            foreach (var manifest in manifests)
            {
                var folder = NewFolder(manifest.Id);
                File.WriteAllText(Path.Combine(folder, "package.json"), VRCPackageManifest.ToJson(manifest));
                settings.userPackageFolders.Add(folder);
            }
            settings.Save();
            return settings.userPackageFolders;
        }

        public static string Write(string root, string relativePath, string contents)
        {
            var path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, contents);
            return path;
        }
    }
}
