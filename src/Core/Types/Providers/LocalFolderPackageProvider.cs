/*
 * Builds a package listing from a set of local directories, each expected to hold a package.json
 * manifest at its top level. Both constructors store the directories and run
 * RefreshPackageListing, which fills three stores: a flat list with one package per id, a per-id
 * dictionary of version lists, and a set of known ids. Lookups and the archive methods read only
 * these stores, so they reflect the folders as they were at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VRC.PackageManagement.Core.Types.Packages;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using Serilog;

namespace VRC.PackageManagement.Core.Types.Providers
{
    public class LocalFolderPackageProvider : IVRCPackageProvider
    {
        /// <summary>
        /// A set, so a directory passed twice is scanned once. The set's enumeration order decides
        /// which directory's package wins when ids repeat.
        /// </summary>
        private HashSet<string> _dirs;
        private List<IVRCPackage> _packages = new List<IVRCPackage>();
        private Dictionary<string, IVRCPackageVersionList> _packagesWithVersions = new Dictionary<string, IVRCPackageVersionList>();
        private HashSet<string> _packageNames = new HashSet<string>();

        public LocalFolderPackageProvider(string directory)
        {
            _dirs = new HashSet<string> { directory };
            RefreshPackageListing();
        }

        public LocalFolderPackageProvider(IEnumerable<string> directories)
        {
            _dirs = new HashSet<string>(directories);
            RefreshPackageListing();
        }

        public List<IVRCPackage> GetAll()
        {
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

        /// <summary>
        /// Clears all three stores before rescanning so that no stale entries survive. Directories
        /// without a package.json, or whose manifest parses to null, are skipped.
        /// </summary>
        private void RefreshPackageListing()
        {
            _packages.Clear();
            _packagesWithVersions.Clear();
            _packageNames.Clear();

            foreach (var dir in _dirs)
            {
                var manifestPath = Path.Combine(dir, "package.json");
                if (File.Exists(manifestPath))
                {
                    var package = VRCPackageManifest.GetManifestAtPath(manifestPath);
                    if (package != null)
                    {
                        // Only the first manifest seen for an id enters the flat list, so
                        // GetPackage(id) returns that one even when another directory holds a
                        // newer version.
                        if(!_packages.Any(p => p.Id == package.Id))
                            _packages.Add(package);

                        if (_packagesWithVersions.ContainsKey(package.Id))
                        {
                            // A repeated id/version pair keeps the package from the first
                            // directory scanned.
                            if (!_packagesWithVersions[package.Id].Versions.ContainsKey(package.Version)) _packagesWithVersions[package.Id].Versions.Add(package.Version, package);
                        }
                        else
                        {
                            _packagesWithVersions.Add(package.Id, new VRCPackageVersionList(package));
                        }

                        if (!_packageNames.Contains(package.Id)) _packageNames.Add(package.Id);
                    }
                }
            }
        }

        public async Task<FileInfo> GetPackageArchive(IVRCPackage manifest)
        {
            // Wraps the manifest's LocalPath in a FileInfo without checking that it exists.
            // Nothing is awaited, so the task completes synchronously.
            if (!string.IsNullOrWhiteSpace(manifest.LocalPath))
            {
                return new FileInfo(manifest.LocalPath);
            }

            return null;
        }

        public IVRCPackage GetPackage(string id)
        {
            if (HasPackage(id))
            {
                // Scans the flat list for the first package whose id compares equal, which is the
                // first-scanned directory's package for that id.
                return _packages.Find(p => p.Id.CompareTo(id) == 0);
            }

            return null;
        }
        
        public IVRCPackage GetPackage(string id, string version)
        {
            if (HasPackageWithVersion(id, version))
            {
                return _packagesWithVersions[id].Versions[version];
            }

            return null;
        }

        public bool HasPackageWithVersion(string id, string version)
        {
            return HasPackage(id) && _packagesWithVersions.ContainsKey(id) && _packagesWithVersions[id].Versions.ContainsKey(version);
        }

        public async Task<FileSystemInfo> GetPackageArchive(string name, string version)
        {
            if (!HasPackageWithVersion(name, version))
            {
                return null;
            }

            IVRCPackage package = GetPackage(name, version);
            if (package == null || string.IsNullOrWhiteSpace(package.LocalPath))
            {
                return null;
            }

            // Unlike the manifest overload, this returns the package's LocalPath as a directory
            // rather than a file.
            return new DirectoryInfo(package.LocalPath);
        }
    }
}
