/*
 * Builds package listings from a fixed set of folders, each of which may hold a package.json
 * directly inside it. Both constructors collect the folders into a set, which drops duplicates,
 * and scan them once. The list, the per-id version map and the id set are filled together and are
 * not rescanned afterwards.
 */
using System.Collections.Generic;
using System.IO;
using VRC.Utilities.Packages;

namespace VRC.PackageManagement
{
    public class LocalFolderPackageProvider : IVRCPackageProvider
    {
        private HashSet<string> _dirs;
        private List<VRCPackageManifest> _packages = new List<VRCPackageManifest>();
        private Dictionary<string, VRCPackageVersionList> _packagesWithVersions = new Dictionary<string, VRCPackageVersionList>();
        
        private HashSet<string> _packageNames = new HashSet<string>();

        private RepoDescription _description = new RepoDescription("UNSET", "LocalFolder");
        
        public LocalFolderPackageProvider(string directory)
        {
            _dirs = new HashSet<string>(new[]{directory});
            RefreshPackageListing();
        }

        public LocalFolderPackageProvider(IEnumerable<string> directories)
        {
            _dirs = new HashSet<string>(directories);
            RefreshPackageListing();
        }
        
        public List<VRCPackageManifest> GetAll()
        {
            return _packages;
        }

        public bool HasPackage(string id)
        {
            return _packageNames.Contains(id);
        }

        public Dictionary<string, VRCPackageVersionList> GetAllWithVersions()
        {
            return _packagesWithVersions;
        }
        
        private void RefreshPackageListing()
        {
            _packages.Clear();
            _packagesWithVersions.Clear();
            _packageNames.Clear();
            //Get all directories with package.json
            foreach (string dir in _dirs)
            {
                //Check if a package.json exists in the dir
                var path = Path.Combine(dir, "package.json");
                // Only the folder itself is checked, not its subfolders; folders without a
                // package.json, or whose manifest reads as null, are skipped.
                if (File.Exists(path))
                {
                    var package = VRCPackageManifest.GetManifestAtPath(path);
                    if (package != null)
                    {
                        // Every manifest is listed here even when its id repeats, while the
                        // version map keeps one entry per id.
                        _packages.Add(package);
                        // The first folder that declares a package id keeps it.
                        _packagesWithVersions.TryAdd(package.Id, new VRCPackageVersionList(package));
                        _packageNames.Add(package.Id);
                    }
                }
            }
        }

        public RepoDescription Description => _description;
        public VRCPackageManifest GetPackage(string id)
        {
            if (HasPackage(id))
            {
                // Returns the first listed manifest with this id, and null for ids that were not
                // found during the scan.
                return _packages.Find(p => p.Id.CompareTo(id) == 0);
            }

            return null;
        }
    }
}
