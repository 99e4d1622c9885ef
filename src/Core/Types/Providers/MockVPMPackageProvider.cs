/*
 * An in-memory package catalog that keeps every package in two views: a flat list and a map from
 * package id to its versions. The constructor can seed one base package at version 3.0.0.
 * AddPackage and AddPackages write to both views. Lookups by id read the list, while lookups by id
 * and version read the map but also require the id to be in the list. Archive requests only log an
 * error and return a finished task holding null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers
{
    public class MockVPMPackageProvider : IVRCPackageProvider
    {
        /// <summary>
        /// Download URL handed to the seeded base manifest when default data is requested.
        /// </summary>
        public const string BasePackageUrl = "https://packages.example/assets/base-package?download";
        
        /// <summary>
        /// Flat view used by GetAll, HasPackage and GetPackage(id). It holds at most one entry per
        /// id and version pair, because AddPackage checks for an existing pair first.
        /// </summary>
        private List<IVRCPackage> _packages = new List<IVRCPackage>();
        /// <summary>
        /// Id-keyed view whose version maps answer GetPackage(id, version). It must stay in step
        /// with _packages, since HasPackageWithVersion also requires the id in the list.
        /// </summary>
        private Dictionary<string, IVRCPackageVersionList> _packagesWithVersions = new Dictionary<string, IVRCPackageVersionList>();

        /// <summary>
        /// With the default false, both collections stay empty. With true, the constructor replaces
        /// both with a single com.weldaria.base 3.0.0 entry that the list and the map share.
        /// </summary>
        public MockVPMPackageProvider(bool addDefaultData = false)
        {
            if(!addDefaultData)
                return;

            Dictionary<string, string> baseDefaultFiles = new Dictionary<string, string>()
            {{"ProjectVersion.txt", ""}};
            Dictionary<string, string> baseDefaultAssets = new Dictionary<string, string>()
            {
                {"Assets\\VRCSDK", "515ff08df4e077d4d993a8f51262b2dc"},
                {"Assets\\Udon", "3cc58b3d9ee9c744f8af4e31a6c85eef"},
                {"Assets\\WeldaRia Examples", "e0dda7eb5bc47b540ae15fae52f0a6cc"},
                {"Packages\\com.weldaria.vrcsdk3", ""}
            };
            Dictionary<string, string> worldsDefaultFiles = new Dictionary<string, string>()
            {{"ProjectVersion.txt", ""}};
            Dictionary<string, string> worldsDefaultAssets = new Dictionary<string, string>()
            {
                {"Assets\\VRCSDK", "b721be74f324daf4fb75aa5f06ee65f5"},
            };
            VRCPackageManifest basePackage = new VRCPackageManifest("com.weldaria.base", "3.0.0", "Base Package",
                "WeldaRia Base", null, null, null, null, BasePackageUrl);

            _packages = new List<IVRCPackage>()
            {
                basePackage,
            };
            
            // The "3.0.0" key matches the manifest's own version, so
            // GetPackage("com.weldaria.base", "3.0.0") resolves to the same object that
            // GetPackage("com.weldaria.base") finds in the list.
            _packagesWithVersions = new Dictionary<string, IVRCPackageVersionList>()
            {
                { "com.weldaria.base", new VRCPackageVersionList()
                {
                    Versions = new Dictionary<string, IVRCPackage>()
                    {
                        { "3.0.0", basePackage }
                    }
                }}
            };
        }

        public void AddPackages(IEnumerable<IVRCPackage> packages)
        {
            // Each package is stored under its own Id and Version. ToList forces the sequence to
            // run once before anything is added.
            packages.ToList().ForEach(package => AddPackage(package.Id, package.Version, package));
        }

        /// <summary>
        /// The name and version arguments, not the package's own fields, key the map. When no
        /// package is given, a placeholder manifest is built from them. Calling AddPackage("a",
        /// "1.0") twice replaces the map entry with the second object, but the list keeps the first
        /// because the pair is already there.
        /// </summary>
        public void AddPackage(string name, string version, IVRCPackage package = null)
        {
            package = package ?? new VRCPackageManifest(name, version, "testPackage", "Test Package name");

            if (_packagesWithVersions.ContainsKey(name))
            {
                IVRCPackageVersionList list = _packagesWithVersions[name];
                if (list.Versions.ContainsKey(version))
                {
                    list.Versions[version] = package;
                }
                else
                {
                    list.Versions.Add(version, package);
                }
            }
            else
            {
                // An id seen for the first time gets a fresh version list built from the package.
                _packagesWithVersions.Add(name, new VRCPackageVersionList(package));
            }

            // Matches existing list entries on their own Id and Version against the arguments, so
            // the list gains no duplicate pair.
            if (_packages.FirstOrDefault(c=>c.Id == name && c.Version == version) == null)
            {
                _packages.Add(package);
            }
        }
        
        public List<IVRCPackage> GetAll()
        {
            // Returns the live list, so changes made by the caller affect this provider.
            return _packages;
        }

        public bool HasPackage(string id)
        {
            return _packages.Any(p => p.Id.Equals(id));
        }

        public Dictionary<string, IVRCPackageVersionList> GetAllWithVersions()
        {
            return _packagesWithVersions;
        }

        public IVRCPackage GetPackage(string id)
        {
            if (HasPackage(id))
            {
                // Returns the first match in insertion order. When an id has several versions, the
                // one added earliest wins.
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
            // Short-circuits, so the map is only indexed once the id is known to be a key.
            return HasPackage(id) && _packagesWithVersions.ContainsKey(id) && _packagesWithVersions[id].Versions.ContainsKey(version);
        }

        public Task<FileSystemInfo> GetPackageArchive(string name, string version)
        {
            VRCLibLogger.LogError("MockVPMPackageProvider does not provide this");
            // Callers get a completed task whose result is null, not an exception.
            return Task.FromResult<FileSystemInfo>(null);
        }
    }
}
