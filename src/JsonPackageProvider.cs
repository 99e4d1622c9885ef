/*
 * Serves package manifests from a JSON repository listing that is downloaded from a remote URL and
 * cached in a local file. Create builds the provider, and the constructor first loads any existing
 * cache file. When a URL is given, Create then calls Refresh to download, parse and rewrite that
 * file. Parsing fills _versions with the per-id version lists and _packages with only the latest
 * version of each id. AddPackage extends both collections in memory and writes _versions back in
 * the same listing form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using VRC.PackageManagement.Core;
using VRC.Utilities.Packages;

namespace VRC.PackageManagement
{
    public class JsonPackageProvider : IVRCPackageProvider
    {
        /// <summary>
        /// Plain data holder for the values Create needs to rebuild a provider: the cache path, the
        /// remote URL and the repository name.
        /// </summary>
        [System.Serializable]
        public class SerializableCreationInfo
        {
            public string localPath;
            public string url;
            public string name;

            public SerializableCreationInfo(string localPath, string url, string name)
            {
                this.localPath = localPath;
                this.url = url;
                this.name = name;
            }
        }
        
        
        private string _path;
        private List<VRCPackageManifest> _packages;
        private Dictionary<string, VRCPackageVersionList> _versions;
        
        //Remote packages
        private string _remoteUrl;

        /// <summary>
        /// LoadPackagesFromJson overwrites its name with the listing's name, and both CreationInfo
        /// and the saved file read that name back.
        /// </summary>
        private RepoDescription _description = new RepoDescription("UNSET", "JsonRepo");
        
        private JsonPackageProvider(string path=null, string url=null)
        {
            // Without a path, each instance gets a fresh cache file name from a new GUID, so
            // separate instances do not reuse one another's file by default.
            _path = path ?? Path.Combine(Repos.ProvidersCacheDir, $"{Guid.NewGuid()}.json");
            _packages = new List<VRCPackageManifest>();

            //Load from local storage
            if (File.Exists(_path))
            {
                // Loading here lets a provider start from the cached listing without network
                // access; when no file exists, _versions stays null until a JSON load or
                // AddPackage.
                LoadPackagesFromDisk();
            }

            if (!string.IsNullOrWhiteSpace(url))
            {
                _remoteUrl = url;
            }
        }

        public static JsonPackageProvider Create(string path, string url)
        {
            JsonPackageProvider jsonRepo = new JsonPackageProvider(path, url);
            // With a URL, a failed download or an empty response makes Create return null rather
            // than a provider holding only cached data; without one, the provider is returned with
            // whatever the cache file held.
            if (url != null)
            {
                if (!jsonRepo.Refresh())
                {
                    return null;
                }
                return jsonRepo;
            }
            else
            {
                return jsonRepo;
            }
        }

        public bool Refresh()
        {
            using var wc = new VRCWebClient(10000);
            try
            {
                // Parsing runs before the write below, so a response that fails to deserialize
                // throws into the catch and leaves the existing cache file untouched.
                string download = wc.DownloadString(_remoteUrl);

                if (!string.IsNullOrWhiteSpace(download))
                {
                    LoadPackagesFromJson(download);
                    File.WriteAllText(_path, download);
                        
                    return true;
                }
                VRCLibLogger.LogWarning("Could not load packages from repo");
                return false;
            }
            catch (Exception e)
            {
                VRCLibLogger.Log.Error("Could not connect to remote repo. Exception: " + e.Message);
                return false;
            }
        }

        public List<VRCPackageManifest> GetAll()
        {
            return _packages;
        }

        public bool HasPackage(string id)
        {
            return _packages.Any(p => p.Id == id);
        }

        public Dictionary<string, VRCPackageVersionList> GetAllWithVersions()
        {
            return _versions;
        }

        public RepoDescription Description => _description;

        private SerializableCreationInfo _creationInfo => new SerializableCreationInfo(_path, _remoteUrl, _description.name);

        public SerializableCreationInfo CreationInfo => _creationInfo;

        public VRCPackageManifest GetPackage(string id)
        {
            // Throws from First when no manifest has this id; after a JSON load _packages holds
            // one manifest per id, so the ordering matters only for ids added several times
            // through AddPackage.
            return _packages.Where(p => p.Id == id).OrderByDescending(p => p.Version).First();
        }

        public VRCPackageManifest GetPackage(string id, string version)
        {
            // Matches id and version exactly, and a miss throws from First; loading keeps only the
            // latest version per id in _packages, so older versions listed in _versions are not
            // found here.
            return _packages.Where(p => p.Id == id && p.Version == version).OrderByDescending(p => p.Version).First();
        }

        /// <summary>
        /// The saved file is written from _versions, so the package is added there too.
        /// </summary>
        public void AddPackage(VRCPackageManifest package)
        {
            // Appended even when the id already exists, so GetAll can then return several
            // manifests with the same id.
            _packages.Add(package);
            _versions ??= new Dictionary<string, VRCPackageVersionList>();
            // TryAdd fails when the id is already listed, and the version is then set in the
            // existing list, replacing any manifest with the same version string; e.g. adding
            // 1.1.0 to an id holding 1.0.0 leaves both.
            if (!_versions.TryAdd(package.Id, new VRCPackageVersionList(package)))
                _versions[package.Id].versions[package.Version] = package;
            SavePackagesToDisk();
        }

        public void Save()
        {
        }

        private void SavePackagesToDisk()
        {
            if (_packages == null) return;

            // Written in the repo list form that LoadPackagesFromDisk reads.
            var str = JsonConvert.SerializeObject(new { name = _description.name, packages = _versions }, Settings.JsonWriteOptions);
            File.WriteAllText(_path, str);
        }

        private void LoadPackagesFromJson(string json)
        {
            var repolist = JsonConvert.DeserializeObject<VRCRepoList>(json, Settings.JsonReadOptions);
            _description.name = repolist.name;

            // The deserialized dictionary is kept as it is, and _packages is rebuilt from it,
            // discarding entries previously added in memory.
            _versions = repolist.packages;
            _packages = new List<VRCPackageManifest>();
            
            foreach (KeyValuePair<string, VRCPackageVersionList> package in _versions)
            {
                _packages.Add(package.Value.LatestVersion);
            }
            
        }
        
        private void LoadPackagesFromDisk()
        {
            var json = File.ReadAllText(_path);
            LoadPackagesFromJson(json);
        }
    }
}
