/*
 * Holds a repository's packages two ways: as a flat list, and as per-id version lists in a
 * dictionary keyed by package id. It can write itself to a file as JSON. Assigning Versions
 * rebuilds the flat list. The enumerable constructor and AddPackage fill both stores together, and
 * lookups read the dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SemanticVersioning;
using VRC.PackageManagement.Core.Types.Providers;

namespace VRC.PackageManagement.Core.Types.Packages
{
    public class VRCRepoList : IUnityPackageProvider
    {
        private List<IVRCPackage> _packages = new List<IVRCPackage>();
        private Dictionary<string, IVRCPackageVersionList> _versions = new Dictionary<string, IVRCPackageVersionList>();
        
        public string name;
        public string author;
        public string url;
        public string id;

        /// <summary>
        /// Serialized under the "packages" key. Assigning it replaces the dictionary and rebuilds
        /// the flat list from every version list, newest first within each id.
        /// </summary>
        [JsonProperty("packages")]
        public Dictionary<string, IVRCPackageVersionList> Versions
        {
            get => _versions;

            set
            {
                _versions = value;
                    
                _packages.Clear();
                foreach(var version in _versions)
                    _packages.AddRange(version.Value.VersionsDescending);
            }
        }

        public VRCRepoList()
        {
        }

        /// <summary>
        /// Each package goes into the flat list unconditionally. In the dictionary, a new id gets
        /// its own version list, and an id/version pair already present keeps its first package.
        /// </summary>
        public VRCRepoList(IEnumerable<IVRCPackage> packages)
        {
            foreach(var package in packages)
            {
                _packages.Add(package);
                if (!_versions.ContainsKey(package.Id))
                    _versions.Add(package.Id, new VRCPackageVersionList(package));
                else if (!_versions[package.Id].Versions.ContainsKey(package.Version))
                    _versions[package.Id].Versions.Add(package.Version, package);
            }
        }

        public void Save(string path)
        {
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(this, Settings.JsonWriteOptions));
        }

        public List<IVRCPackage> GetAll()
        {
            // Returns the live list, so changes made by a caller show up here too.
            return _packages;
        }

        public bool HasPackage(string id)
        {
            return Versions.ContainsKey(id);
        }

        public Dictionary<string, IVRCPackageVersionList> GetAllWithVersions()
        {
            return Versions;
        }

        public IVRCPackage GetPackage(string id)
        {
            if(!HasPackage(id))
                return null;

            // Returns null for an unknown id; otherwise whatever the id's version list reports as
            // its LatestVersion.
            return Versions[id].LatestVersion;
        }

        public IVRCPackage GetPackage(string id, string version)
        {
            if(!HasPackage(id) || !Versions.ContainsKey(id) || !Versions[id].Versions.ContainsKey(version))
                return null;

            return Versions[id].Versions[version];
        }

        public void AddPackage(IVRCPackage package)
        {
            _packages.Add(package);
            if (!_versions.ContainsKey(package.Id))
                _versions.Add(package.Id, new VRCPackageVersionList(package));
            else if (!_versions[package.Id].Versions.ContainsKey(package.Version))
                _versions[package.Id].Versions.Add(package.Version, package);
        }
    }
}
