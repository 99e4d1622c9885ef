/*
 * Lists the VPM packages present in a project's Packages folder, keeping only those whose id is
 * locked in the project's VPM manifest. Refresh builds a list, an id lookup, per-id version lists
 * and the combined legacy package names, and the query methods only read these. Each id has a
 * single version here, taken from the package.json in its folder.
 */
namespace VRC.PackageManagement.Core.Types.Providers
{
    using SemanticVersioning;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using VRC.PackageManagement.Core.Types.Packages;

    public class UnityProjectVPMProvider : IVRCPackageProvider
    {
        private List<IVRCPackage> _packages;
        private Dictionary<string, IVRCPackage> _packageLookup;
        private string _projectPath;
        private Dictionary<string, IVRCPackageVersionList> _packageVersions;
        private List<string> _legacyPackages;

        public UnityProjectVPMProvider(string projectPath)
        {
            _projectPath = projectPath;
            Refresh();
        }

        public void Refresh()
        {
            // New collections are created on each call, so lists handed out earlier keep their old
            // contents.
            _packages = new List<IVRCPackage>();
            _packageLookup = new Dictionary<string, IVRCPackage>();
            _packageVersions = new Dictionary<string, IVRCPackageVersionList>();
            _legacyPackages = new List<string>();
            var packagesPath = Path.Combine(_projectPath, "Packages");
            var vpmManifest = VPMProjectManifest.Load(_projectPath);

            // Only direct subfolders are scanned; a folder is skipped when it has no package.json,
            // its manifest reads as null, or its id is not in the locked set.
            foreach (var directory in Directory.EnumerateDirectories(packagesPath))
            {
                var manifestLoc = Path.Combine(directory, "package.json");
                if (!File.Exists(manifestLoc))
                    continue;

                var manifest = VRCPackageManifest.GetManifestAtPath(manifestLoc);
                if (manifest == null || !vpmManifest.locked.ContainsKey(manifest.Id))
                    continue;

                _packages.Add(manifest);
                // Two folders that declare the same id make Add throw.
                _packageLookup.Add(manifest.Id, manifest);
                _packageVersions.Add(manifest.Id, new VRCPackageVersionList(manifest));
                if (manifest.LegacyPackages != null)
                {
                    // Names from every kept package are concatenated, so duplicates remain.
                    _legacyPackages.AddRange(manifest.LegacyPackages);
                }
            }
        }

        public List<IVRCPackage> GetAll()
        {
            return _packages;
        }

        public bool HasPackage(string id)
        {
            return _packageLookup.ContainsKey(id);
        }

        public Dictionary<string, IVRCPackageVersionList> GetAllWithVersions()
        {
            return _packageVersions;
        }

        public IVRCPackage GetPackage(string id)
        {
            if (!HasPackage(id))
            {
                return null;
            }
            return _packageLookup[id];
        }

        public IVRCPackage GetPackage(string id, string version)
        {
            // Exact string match, so "1.0" does not equal "1.0.0".
            if (HasPackage(id) && _packageLookup[id].Version == version)
            {
                return _packageLookup[id];
            }
            return null;
        }

        /// <summary>
        /// Example: range "&gt;=1.2.0" with installed 1.3.0 returns the package, while installed
        /// 1.1.0, or a range or version that does not parse, returns null; passing true lets
        /// prerelease versions satisfy the range.
        /// </summary>
        public IVRCPackage GetPackageWithRange(string id, string range)
        {
            if (!Range.TryParse(range, out Range targetVersion))
            {
                return null;
            }

            if (!HasPackage(id))
            {
                return null;
            }

            if (!SemanticVersioning.Version.TryParse(_packageLookup[id].Version, out var versionToCompare))
            {
                return null;
            }

            if (!targetVersion.IsSatisfied(versionToCompare, true))
            {
                return null;
            }

            return _packageLookup[id];
        }

        public bool HasPackageWithVersion(string id, string version)
        {
            // The version list comes from the single installed manifest, so only the installed
            // version string matches.
            return HasPackage(id) && _packageVersions[id].Versions.ContainsKey(version);
        }

        public async Task<FileSystemInfo> GetPackageArchive(string name, string version)
        {
            // Points at Packages/<name> without checking that it exists; version is not used.
            return new DirectoryInfo(Path.Combine(_projectPath, "Packages", name));
        }

        public List<string> GetLegacyPackages()
        {
            return _legacyPackages;
        }
    }
}
