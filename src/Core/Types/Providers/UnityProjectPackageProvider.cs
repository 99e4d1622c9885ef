/*
 * Reads a Unity project's package manifest, presents its dependencies as packages, and edits that
 * manifest to add or remove Git, local-folder and registry entries. Refresh rebuilds three
 * in-memory views from the manifest: the name set, the package list and the id-to-version-list
 * map. Each entry is resolved through GetPackage, which matches Git URLs against the versions
 * listed by Repos.GetAll and otherwise reads package.json from the project's Library/PackageCache.
 * Every edit goes through SaveManifest, which rewrites the file and then calls Refresh so the
 * views follow the disk. When the manifest is absent at construction the project path is never
 * stored, and nothing loads.
 */
namespace VRC.PackageManagement.Core.Types.Providers
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.IO;
    using VRC.PackageManagement.Core.Types.Packages;

    public class UnityProjectPackageProvider : IUnityPackageProvider
    {
        /// <summary>
        /// Null when the constructor found no manifest, in which case GetManifestPath() logs an
        /// error and returns null.
        /// </summary>
        private string _projectPath;
        private List<IVRCPackage> _packages = new List<IVRCPackage>();
        private Dictionary<string, IVRCPackageVersionList> _packagesWithVersions = new Dictionary<string, IVRCPackageVersionList>();
        private HashSet<string> _packageNames = new HashSet<string>();

        public UnityProjectPackageProvider(string projectPath)
        {
            // Passes the argument directly because _projectPath has not been set yet.
            string manifestPath = GetManifestPath(projectPath);
            if (!File.Exists(manifestPath))
            {
                VRCLibLogger.LogWarning("Can't load project manifest from " + manifestPath);
                return;
            }
            _projectPath = projectPath;
            Refresh();
        }

        /// <summary>
        /// The names are listed before the packages are looked up, because GetPackage checks
        /// HasPackage first.
        /// </summary>
        private void Refresh()
        {
            // GetManifest returns null on a read or parse failure, which leaves the lists empty.
            UnityProjectManifest manifest = GetManifest();
            _packageNames.Clear();
            _packages.Clear();
            _packagesWithVersions.Clear();
            if (manifest?.dependencies == null)
            {
                return;
            }

            _packageNames.UnionWith(manifest.dependencies.Keys);
            foreach (KeyValuePair<string, string> kvp in manifest.dependencies)
            {
                // GetPackage re-reads the manifest for each dependency, so one Refresh parses the
                // file once per entry plus once more.
                IVRCPackage package = GetPackage(kvp.Key);
                // An id that nothing resolves still gets an entry built from the manifest key and
                // its value, or "X.X.X" when the value is null, so every dependency appears in
                // GetAll; for an unresolved Git entry the version string is the URL itself.
                if (package == null)
                {
                    package = new VRCPackageManifest(kvp.Key, kvp.Value ?? "X.X.X", "", "", null, null, null, null, null);
                }

                _packages.Add(package);
                // Dictionary.Add throws if two dependencies yield the same package.Id, so ids must
                // be unique across entries.
                _packagesWithVersions.Add(package.Id, new VRCPackageVersionList(package));
                // The id read from a cached package.json can differ from the manifest key; adding
                // it lets HasPackage answer for both names.
                if (!_packageNames.Contains(package.Id))
                {
                    _packageNames.Add(package.Id);
                }
            }
        }

        private UnityProjectManifest GetManifest()
        {
            // Reads the file fresh on each call; nothing is cached between calls.
            string manifestPath = GetManifestPath();
            if (!File.Exists(manifestPath))
            {
                VRCLibLogger.LogError("Can't load project manifest from " + manifestPath);
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<UnityProjectManifest>(File.ReadAllText(manifestPath), Settings.JsonReadOptions);
            }
            catch (System.Exception exception)
            {
                VRCLibLogger.LogError("Failed to deserialize project manifest: " + exception.Message + " at " + manifestPath);
                return null;
            }
        }

        /// <summary>
        /// Joins an explicit projectPath, or else the stored _projectPath, with
        /// UnityProjectManifest.pathFromRoot and UnityProjectManifest.filename; returns null only
        /// when neither path is available.
        /// </summary>
        private string GetManifestPath(string projectPath = null)
        {
            if (projectPath == null)
            {
                if (_projectPath == null)
                {
                    VRCLibLogger.LogError("Cannot get manifest for project without path");
                    return null;
                }
                projectPath = _projectPath;
            }
            return Path.Combine(projectPath, UnityProjectManifest.pathFromRoot, UnityProjectManifest.filename);
        }

        public IVRCPackage GetPackage(string id)
        {
            // Only names already in the name set are resolved, so a manifest edited on disk needs
            // a Refresh before new names are found.
            if (!HasPackage(id))
                return null;

            // Take the easy option for Git packages
            if (GetManifest().dependencies.TryGetValue(id, out var v) && v?.StartsWith("https://github.com") == true)
            {
                // find first package manifest that references this package, in practice they should all reference the same
                var packagesById = new Dictionary<string, IVRCPackageVersionList>();
                // The first repo that lists a package id is kept.
                foreach (var packageProvider in Repos.GetAll)
                {
                    foreach (var kv in packageProvider.GetAllWithVersions())
                        packagesById.TryAdd(kv.Key, kv.Value);
                }

                // A match needs a listed version whose Url equals the manifest value exactly; any
                // other spelling of the URL falls through to the package cache lookup below.
                if (packagesById.TryGetValue(id, out var versionList))
                {
                    foreach (var pkgVersionKv in versionList.Versions)
                        if (pkgVersionKv.Value.Url == v)
                            return pkgVersionKv.Value;
                }
            }

            // Unity unpacks resolved packages into folders named "<id>@<version or hash>".
            var packageCacheLoc = Path.Combine(_projectPath, "Library", "PackageCache");
            if (!Directory.Exists(packageCacheLoc))
            {
                return null;
            }

            // The pattern matches "<id>@" followed by anything; when several folders match, the
            // first one returned is used.
            var hashedPackageFolder = Directory.GetDirectories(packageCacheLoc, id + "@*", SearchOption.TopDirectoryOnly);
            if (hashedPackageFolder.Length == 0)
            {
                return null;
            }

            var packageFile = Path.Combine(hashedPackageFolder[0], "package.json");
            if (!File.Exists(packageFile))
            {
                return null;
            }

            return VRCPackageManifest.GetManifestAtPath(packageFile);
        }

        public IVRCPackage GetPackage(string id, string version)
        {
            return null; // Not supported, UnityProjectPackageProvider only serves local package, which have only one version
        }

        public List<IVRCPackage> GetAll()
        {
            // Returns the live list, which Refresh clears and refills in place, so callers holding
            // it see later changes.
            return _packages;
        }

        public bool HasPackage(string id)
        {
            return _packageNames.Contains(id);
        }

        public Dictionary<string, IVRCPackageVersionList> GetAllWithVersions()
        {
            return _packagesWithVersions;
        }

        public void AddGitPackage(string name, string url)
        {
            // A name that is already present is first removed and saved, and the manifest is then
            // re-read, so the Add below does not meet an existing key for that name.
            UnityProjectManifest manifest = GetManifest();
            if (HasPackage(name))
            {
                RemoveGitPackage(name, false);
                Refresh();
                manifest = GetManifest();
            }
            manifest.dependencies.Add(name, url);
            SaveManifest(manifest);
        }

        public void AddLocalPackage(string name, string path)
        {
            UnityProjectManifest manifest = GetManifest();
            if (HasPackage(name))
            {
                RemoveGitPackage(name, false);
                Refresh();
                manifest = GetManifest();
            }
            // Example: path "D:/pkgs/foo" is stored as "file:D:/pkgs/foo".
            path = "file:" + path;
            manifest.dependencies.Add(name, path);
            SaveManifest(manifest);
        }

        public void AddUPMPackage(IVRCPackage package)
        {
            UnityProjectManifest manifest = GetManifest();
            if (HasPackage(package.Id))
            {
                // Replacing an existing id drops the old entry first, so the saved value is always
                // package.Version.
                RemoveUPMPackage(package, false);
                Refresh();
                manifest = GetManifest();
            }
            manifest.dependencies.Add(package.Id, package.Version);
            SaveManifest(manifest);
        }

        /// <summary>
        /// Returns true only when an entry was actually removed; with forceRemove the file is saved
        /// even when the name is absent, and the result is then false.
        /// </summary>
        public bool RemoveGitPackage(string name, bool forceRemove = false)
        {
            bool change = false;
            UnityProjectManifest manifest = GetManifest();
            if (forceRemove || (manifest.dependencies != null && manifest.dependencies.ContainsKey(name)))
            {
                change = manifest.dependencies.Remove(name);
                SaveManifest(manifest);
            }
            return change;
        }

        /// <summary>
        /// Same steps as RemoveGitPackage, keyed by package.Id.
        /// </summary>
        public bool RemoveUPMPackage(IVRCPackage package, bool forceRemove = false)
        {
            bool change = false;
            UnityProjectManifest manifest = GetManifest();
            if (forceRemove || (manifest.dependencies != null && manifest.dependencies.ContainsKey(package.Id)))
            {
                change = manifest.dependencies.Remove(package.Id);
                SaveManifest(manifest);
            }
            return change;
        }

        private void SaveManifest(UnityProjectManifest manifest)
        {
            // Refreshing after the write keeps HasPackage, GetAll and GetAllWithVersions in step
            // with the new file.
            File.WriteAllText(GetManifestPath(), JsonConvert.SerializeObject(manifest, Settings.JsonWriteOptions));
            Refresh();
        }
    }
}
