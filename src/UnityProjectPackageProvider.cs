/*
 * Presents the dependencies in a Unity project's package manifest as package listings, and edits
 * that manifest. Refresh re-reads the file and rebuilds the list, the version map and the id set.
 * Each dependency is resolved through GetPackage, which reads a GitHub-hosted manifest or a folder
 * in the project's package cache, and otherwise gets a placeholder manifest. Every add or remove
 * goes through SaveManifest, which writes the file and calls Refresh, so the cached listings
 * follow each edit.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using VRC.Utilities.Packages;

namespace VRC.PackageManagement
{
    
    public class UnityProjectPackageProvider : IVRCPackageProvider
    {
        private string _projectPath;
        private List<VRCPackageManifest> _packages = new List<VRCPackageManifest>();
        private Dictionary<string, VRCPackageVersionList> _packagesWithVersions = new Dictionary<string, VRCPackageVersionList>();
        private HashSet<string> _packageNames = new HashSet<string>();
        
        private RepoDescription _description = new RepoDescription("UNSET", "UnityProject");

        public UnityProjectPackageProvider(string projectPath)
        {
            var path = GetManifestPath(projectPath);
            
            // When the manifest is missing, the project path stays unset and the collections stay
            // empty, so HasPackage reports false and GetAll returns an empty list.
            if (!File.Exists(path))
            {
                VRCLibLogger.LogWarning("Can't load project manifest from " + path);
                return;
            }
            
            _projectPath = projectPath;

            Refresh();
        }

        private void Refresh()
        {
            var manifest = GetManifest();
            
            //Clear the local cache and repopulate
            _packageNames.Clear();
            _packages.Clear();
            _packagesWithVersions.Clear();

            // If the file vanished after construction, manifest is null and the lists stay empty.
            if (manifest?.dependencies == null) return;
            
            //Populate local cache, names first, because GetPackage checks them
            _packageNames.UnionWith(manifest.dependencies.Keys);
            foreach (var dependency in manifest.dependencies)
            {
                // GetPackage re-reads the manifest file itself, so a project with N dependencies
                // has its manifest read N + 1 times per refresh.
                var foundVersion = GetPackage(dependency.Key);
                
                //If the version can't be found, fake the version
                if (foundVersion == null)
                {
                    // The placeholder takes the dependency's value as its version, e.g. a
                    // reference "file:../pkg" becomes version "file:../pkg", and it gets "X.X.X"
                    // when the value is null.
                    foundVersion = new VRCPackageManifest(dependency.Key, dependency.Value ?? "X.X.X", "", "", null, null, null, null, null);
                }
                
                _packages.Add(foundVersion);
                _packagesWithVersions.Add(foundVersion.Id, new VRCPackageVersionList(foundVersion));

                // A resolved manifest can report an id that differs from its dependency key; that
                // id is then added too, so HasPackage answers for both.
                if (!_packageNames.Contains(foundVersion.Id))
                {
                    _packageNames.Add(foundVersion.Id);
                }
            }
        }

        private UnityProjectManifest GetManifest()
        {
            var path = GetManifestPath();
            if (!File.Exists(path))
            {
                VRCLibLogger.LogError("Can't load project manifest from " + path);
                return null;
            }
            
            return JsonConvert.DeserializeObject<UnityProjectManifest>(File.ReadAllText(path), Settings.JsonReadOptions);
        }

        private string GetManifestPath(string projectPath = null)
        {
            if (projectPath == null)
            {
                projectPath = _projectPath;
            }
            return Path.Combine(projectPath, UnityProjectManifest.pathFromRoot, UnityProjectManifest.filename);
        }

        /// <summary>
        /// Looks for a package in the project's PackageCache or for a git package reference
        /// </summary>
        public VRCPackageManifest GetPackage(string id)
        {
            if (!HasPackage(id)) return null;

            //Check if there's a git reference in the package.json
            string pkgReference;
            // Only references that start with the GitHub address are fetched; other git URLs, file
            // paths and version numbers fall through to the cache search.
            if (GetManifest().dependencies.TryGetValue(id, out pkgReference))
            {
                if (pkgReference?.StartsWith("https://github.com") == true)
                {
                    return VRCPackageManifest.GetManifestFromGitHub(pkgReference);
                }
            }

            //Check project cache
            var cacheDir = Path.Combine(_projectPath, "Library", "PackageCache");
            if (!Directory.Exists(cacheDir)) return null;

            // Unity names these folders "<id>@<version or hash>".
            var directories = Directory.GetDirectories(cacheDir, $"{id}@*", SearchOption.TopDirectoryOnly);
            // When several folders match, only the first one returned is read.
            if (directories.Length == 0) return null;

            var path = Path.Combine(directories[0], "package.json");
            if (!File.Exists(path)) return null;
            return VRCPackageManifest.GetManifestAtPath(path);
        }

        public List<VRCPackageManifest> GetAll()
        {
            return _packages;
        }

        public bool HasPackage(string id)
        {
            return _packageNames.Contains(id);;
        }

        public Dictionary<string, VRCPackageVersionList> GetAllWithVersions()
        {
            return _packagesWithVersions;
        }

        public void AddGitPackage(string name, string url)
        {
            var manifest = GetManifest();

            if (HasPackage(name))
            {
                // Dictionary.Add below throws on an existing key, so an existing entry is removed
                // first, whatever kind of reference it holds, and the manifest is read again after
                // the removal was saved.
                RemoveGitPackage(name);
                Refresh();
                manifest = GetManifest();
            }
            manifest.dependencies.Add(name, url);
            SaveManifest(manifest);
        }
        
        /// <summary>
        /// Adds a file reference to your manifest.json to allow you to import a package from a specified path (Beta)
        /// </summary>
        public void AddLocalPackage(string name, string path)
        {
            var manifest = GetManifest();

            if (HasPackage(name))
            {
                RemoveGitPackage(name);
                Refresh();
                manifest = GetManifest();
            }
            // Example: a path "C:/pkgs/foo" is stored as "file:C:/pkgs/foo".
            path = "file:" + path;
            manifest.dependencies.Add(name, path);
            SaveManifest(manifest);
        }

        public bool RemoveGitPackage(string name) {
            var removed = false;
            var manifest = GetManifest();
            
            if (manifest.dependencies != null && manifest.dependencies.ContainsKey(name))
            {
                // The file is written only when the name was present, so a missing name causes no
                // write and returns false.
                removed = manifest.dependencies.Remove(name);
                SaveManifest(manifest);
            }

            return removed;
        }

        private void SaveManifest(UnityProjectManifest manifest)
        {
            File.WriteAllText(GetManifestPath(), JsonConvert.SerializeObject(manifest, Settings.JsonWriteOptions));
            // Refreshing here keeps GetAll, HasPackage and GetAllWithVersions in step with the
            // file after every write.
            Refresh();
        }

        public RepoDescription Description => _description;
    }

}
