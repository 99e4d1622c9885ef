/*
 * Fetches a VPM repository listing over HTTP, keeps a copy on disk, serves the listing's packages
 * and downloads their archives. A provider's state is its repo listing plus an optional bearer
 * token and extra headers. Save serializes the whole provider to its cache file under a
 * process-wide writer lock, and LoadPackagesFromDisk reads that file back through
 * LoadPackagesFromJson. Refresh tries the network first and falls back to the cache file only when
 * the request throws. DownloadAndCachePackage stores archives in a folder named after the package
 * id beside the cache file and records them in Repos.Cache, which GetPackageArchive checks before
 * downloading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core.Types.Providers
{
    using Packages;

    public class VPMPackageProvider : IVRCPackageProvider
    {
        /// <summary>
        /// Per-id version lists, kept as the same map the listing exposes through Versions.
        /// </summary>
        private Dictionary<string, IVRCPackageVersionList> _versions = new Dictionary<string, IVRCPackageVersionList>();
        private VRCRepoList _repoListing = new VRCRepoList();
        private string _path;
        private string _remoteUrl;
        /// <summary>
        /// One client is shared by all providers; requests ask for responses that stay fresh for at
        /// least one more minute and may run up to ten minutes, which also bounds how long a
        /// blocking Refresh can wait.
        /// </summary>
        private static HttpClient _httpClient = new HttpClient {
            DefaultRequestHeaders = {
                UserAgent = { new ProductInfoHeaderValue("WeldaRia-Package-Manager", "vpm-open-beta") },
                CacheControl = new CacheControlHeaderValue {
                    MinFresh = TimeSpan.FromMinutes(1),
                }
            },
            Timeout = TimeSpan.FromMinutes(10)
        };

        private const string attachmentType = "attachment";
        /// <summary>
        /// Milliseconds passed to AcquireWriterLock in Save; if the lock is not acquired within
        /// that time, the call throws.
        /// </summary>
        public const int SAVE_LOCK_TIMEOUT = 10000;

        /// <summary>
        /// Sent by Refresh as a Bearer Authorization header and written to the cache file with the
        /// rest of the provider.
        /// </summary>
        [JsonProperty("token")]
        public string token;

        /// <summary>
        /// Extra request headers; Refresh applies them after the token, and DownloadAndCachePackage
        /// adds them before the manifest's own headers.
        /// </summary>
        public Dictionary<string, string> headers;


        /// <summary>
        /// Holds what is needed to rebuild a provider: cache file path, remote URL, display name,
        /// id and headers.
        /// </summary>
        [Serializable]
        public class SerializableCreationInfo
        {
            public string localPath;
            public string url;
            public string name;
            public string id;
            public Dictionary<string, string> headers;

            public SerializableCreationInfo()
            {
            }

            public SerializableCreationInfo(string localPath, string url, string name, string id = null, Dictionary<string, string> headers = null)
            {
                this.localPath = localPath;
                this.url = url;
                this.name = name;
                // A blank id falls back to the URL, so id is not blank whenever url is set.
                this.id = string.IsNullOrWhiteSpace(id) ? url : id;
                this.headers = headers ?? new Dictionary<string, string>();
            }

            public SerializableCreationInfo(string localPath, VRCRepoList repoInfo, Dictionary<string, string> headers = null)
            {
                this.localPath = localPath;
                this.url = repoInfo.url;
                this.name = repoInfo.name;
                this.id = string.IsNullOrWhiteSpace(repoInfo.id) ? repoInfo.url : repoInfo.id;
                this.headers = headers ?? new Dictionary<string, string>();
            }

            /// <summary>
            /// Ids and urls match when both are null or equal, and localPath and name use Equals;
            /// headers match only when both are null or are the same dictionary instance, because
            /// Dictionary.Equals compares references rather than contents.
            /// </summary>
            public bool Equals(SerializableCreationInfo other)
            {
                return (other.id == null && this.id == null || (other.id?.Equals(this.id)) == true) &&
                       (other.url == null && this.url == null || (other.url?.Equals(this.url)) == true) &&
                       other.localPath.Equals(this.localPath) && other.name.Equals(this.name) &&
                       (other.headers == null && this.headers == null || other.headers?.Equals(this.headers) == true);
            }
        };

        /// <summary>
        /// Static, so Save calls from every provider in the process take turns on one writer lock.
        /// </summary>
        public static ReaderWriterLock saveLock = new ReaderWriterLock();

        public static readonly HashSet<string> nonRemovablePackages = new HashSet<string>{
            "com.weldaria.base",
            "com.weldaria.core.vpm-resolver"
        };

        [JsonIgnore]
        public string LocalPath => _path;

        /// <summary>
        /// Folder holding the cache file; each downloaded archive goes into a subfolder of it named
        /// by package id.
        /// </summary>
        private string _folderPath => Path.GetDirectoryName(_path);

        /// <summary>
        /// Matches on the listing URL or on the cache file path, and a blank value on this side
        /// never counts as a match.
        /// </summary>
        public bool Equals(SerializableCreationInfo info)
        {
            return (!string.IsNullOrWhiteSpace(Repo.url) && Repo.url == info.url) || (!string.IsNullOrWhiteSpace(LocalPath) && LocalPath == info.localPath);
        }

        [JsonProperty("repo")]
        public VRCRepoList Repo => _repoListing;

        /// <summary>
        /// Has no side effects, so JSON deserialization in LoadPackagesFromDisk can build a
        /// provider without touching the disk.
        /// </summary>
        public VPMPackageProvider()
        {
        }

        private VPMPackageProvider(string path = null, string url = null)
        {
            // Ensures the cache directory exists before a default file name is chosen inside it.
            System.IO.Directory.CreateDirectory(Constants.ReposProvidersCacheDir);

            // Without a path, each provider gets a new GUID-named file, so two such providers
            // never share a cache file.
            _path = path ?? Path.Combine(Constants.ReposProvidersCacheDir, $"{System.Guid.NewGuid()}.json");
            if (!string.IsNullOrWhiteSpace(url))
            {
                _remoteUrl = url;
            }

            // An existing cache file fills the listing now, which gives Refresh something to fall
            // back on.
            if (File.Exists(_path))
            {
                LoadPackagesFromDisk();
            }
        }

        private VPMPackageProvider(SerializableCreationInfo info)
        {
            // Unlike the other constructor, this one does not create the cache directory; Save
            // creates it later.
            _path = info.localPath ?? Path.Combine(Constants.ReposProvidersCacheDir, $"{System.Guid.NewGuid()}.json");
            _remoteUrl = info.url;
            headers = info.headers;
            if (File.Exists(_path))
            {
                LoadPackagesFromDisk();
            }
        }

        /// <summary>
        /// Returns null only when Refresh returns false; after a thrown network error, Refresh can
        /// still succeed from the cache file.
        /// </summary>
        public static VPMPackageProvider Create(SerializableCreationInfo info)
        {
            VPMPackageProvider provider = new VPMPackageProvider(info);
            if (!provider.Refresh())
            {
                return null;
            }

            return provider;
        }

        /// <summary>
        /// A given repoList replaces whatever the constructor loaded from disk; with a null url the
        /// provider is returned without any network access, and with a url a successful Refresh
        /// then overwrites that repoList.
        /// </summary>
        public static VPMPackageProvider Create(string path, string url, VRCRepoList repoList = null)
        {
            VPMPackageProvider provider = new VPMPackageProvider(path, url);

            if (repoList != null)
            {
                provider._repoListing = repoList;
            }

            if (url == null)
            {
                return provider;
            }

            if (!provider.Refresh())
            {
                return null;
            }

            return provider;
        }

        /// <summary>
        /// Reads a listing file from disk into a cached copy whose name comes from the listing's
        /// full path, so the same file always lands in the same cache file. The listing file itself
        /// is only read.
        /// </summary>
        public static VPMPackageProvider Create(string path)
        {
            string json = File.ReadAllText(path);
            if (GetRepoList(json) == null)
            {
                return null;
            }

            string cacheName = Utilities.GetHashForBytes(Encoding.UTF8.GetBytes(Path.GetFullPath(path)));
            VPMPackageProvider provider = new VPMPackageProvider(Path.Combine(Constants.ReposProvidersCacheDir, $"{cacheName}.json"));
            // _remoteUrl is null here, so LoadPackagesFromJson sets the listing's url to null, and
            // a listing without an id is left with a null id as well.
            provider.LoadPackagesFromJson(json);
            // Writes the cache file right away, so a later load by the same path finds it.
            provider.Save();

            return provider;
        }

        /// <summary>
        /// Any failure ends as null with a warning: a non-success status makes GetRepoData return
        /// null, which the deserializer rejects, and that error, like any network or parse error,
        /// is caught here.
        /// </summary>
        public static async Task<VRCRepoList> GetRepoList(Uri url, Dictionary<string, string> headers = null)
        {
            try
            {
                return JsonConvert.DeserializeObject<VRCRepoList>(await GetRepoData(url, headers), Settings.JsonReadOptions);
            }
            catch (Exception)
            {
                VRCLibLogger.LogWarning($"Failed to get Repository Listing from {url}");
                return null;
            }
        }

        /// <summary>
        /// Returns null on malformed JSON instead of throwing.
        /// </summary>
        public static VRCRepoList GetRepoList(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<VRCRepoList>(json, Settings.JsonReadOptions);
            }
            catch (Exception e)
            {
                VRCLibLogger.LogWarning("Failed to load read Listing from json: " + e.Message);
                return null;
            }
        }

        private static async Task<string> GetRepoData(Uri url, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // A header already on the request is removed first, so each given value replaces it
            // instead of adding a second value.
            if (headers != null && headers.Count > 0)
            {
                foreach (var kv in headers)
                {
                    if (request.Headers.Contains(kv.Key))
                    {
                        request.Headers.Remove(kv.Key);
                    }

                    request.Headers.Add(kv.Key, kv.Value);
                }
            }

            // Exceptions from the send are not caught here; GetRepoList handles them.
            var repoResponse = await _httpClient.SendAsync(request);
            if (!repoResponse.IsSuccessStatusCode)
            {
                VRCLibLogger.LogWarning(
                    $"Unable to reach server, please check your internet connection or try again. Could not get Repo Listing from {url}");
                return null;
            }

            return await repoResponse.Content.ReadAsStringAsync();
        }


        /// <summary>
        /// Synchronous: the caller is blocked for the HTTP call and the body read.
        /// </summary>
        public bool Refresh()
        {
            VRCLibLogger.LogVerbose("Starting a repo refresh for " + _remoteUrl);

            try
            {
                // A null or malformed _remoteUrl throws here, which reaches the catch block and so
                // tries the cache file.
                Uri url = new Uri(_remoteUrl);

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    VRCLibLogger.LogVerbose("Added a token header to the request");
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }

                // Applied after the token, so an Authorization entry in headers replaces the
                // bearer token.
                if (headers != null && headers.Count > 0)
                {
                    foreach (var kv in headers)
                    {
                        if (request.Headers.Contains(kv.Key))
                        {
                            request.Headers.Remove(kv.Key);
                        }

                        request.Headers.Add(kv.Key, kv.Value);
                    }
                }

                VRCLibLogger.LogVerbose($"Loading repo data from {url}");
                var repoResponse = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                // A non-success status returns false without the disk fallback, which only thrown
                // errors reach.
                if (!repoResponse.IsSuccessStatusCode)
                {
                    VRCLibLogger.LogWarning("Unable to reach server, please check your internet connection or try again. Could not get Repository Listing from " + _remoteUrl);
                    return false;
                }

                // The body is read on a pool thread and waited for.
                var worker = Task.Run(() =>
                {
                    return repoResponse.Content.ReadAsStringAsync();
                });

                worker.Wait();

                string listingJson = worker.Result;
                if (!string.IsNullOrWhiteSpace(listingJson))
                {
                    VRCLibLogger.LogVerbose("Loaded listing from remote server, starting to parse packages");
                    // A parse error is rethrown by LoadPackagesFromJson and caught below, so an
                    // unreadable body also falls back to the cache file.
                    LoadPackagesFromJson(listingJson);

                    // Saving right after a successful parse keeps the cache file current for a
                    // later fallback.
                    Save();
                    return true;
                }

                VRCLibLogger.LogWarning($"Could not load packages from repo {url}");
                return false;
            }
            catch (Exception e)
            {
                VRCLibLogger.Log.Error(
                    "Could not connect to remote repository. Loading from disk instead. Exception: " + e.Message);
                // Returns LoadPackagesFromDisk's result, so Refresh can report true while serving
                // the previously saved listing.
                if (File.Exists(_path))
                {
                    return LoadPackagesFromDisk();
                }

                return false;
            }
        }

        public IVRCPackage GetPackage(string id)
        {
            if (Repo.HasPackage(id))
            {
                return Repo.GetPackage(id);
            }

            return null;
        }

        public IVRCPackage GetPackage(string id, string version)
        {
            // Checks the version map first, so Repo.GetPackage is only asked for a version it
            // lists.
            if (HasPackageWithVersion(id, version))
            {
                return Repo.GetPackage(id, version);
            }

            return null;
        }

        /// <summary>
        /// The change stays in memory until Save is called.
        /// </summary>
        public void AddPackage(IVRCPackage package)
        {
            Repo.AddPackage(package);
            // Re-reads the map because adding to the listing can change its Versions.
            _versions = Repo.Versions;
        }

        public List<IVRCPackage> GetAll()
        {
            // Returns a new list, so adding to or removing from it does not affect the listing.
            return Repo.GetAll().ToList();
        }

        public bool HasPackage(string id)
        {
            return Repo.HasPackage(id);
        }

        public Dictionary<string, IVRCPackageVersionList> GetAllWithVersions()
        {
            return Repo.GetAllWithVersions();
        }

        public bool HasPackageWithVersion(string id, string version)
        {
            // Both the id and the exact version string must be listed.
            return Repo.Versions.ContainsKey(id) && Repo.Versions[id].Versions.ContainsKey(version);
        }

        /// <summary>
        /// Returns the saved archive path, or null when the URL is invalid, the server returns a
        /// non-success status, or the file name or id would place the file outside the cache
        /// folder.
        /// </summary>
        private async Task<string> DownloadAndCachePackage(IVRCPackage manifest)
        {
            if (manifest == null)
            {
                return null;
            }

            // A null Url becomes "", which Uri rejects, so a manifest without a URL ends here as
            // null.
            string url = manifest.Url ?? "";
            Uri uri;
            try
            {
                uri = new Uri(url);
            }
            catch (UriFormatException)
            {
                VRCLibLogger.LogError("Couldn't download package due to invalid URI specified in manifest: " + url);
                return null;
            }

            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Provider headers are added as they are, and manifest headers below replace any
            // header with the same name.
            if (headers != null && headers.Count > 0)
            {
                foreach (var kv in headers)
                {
                    request.Headers.Add(kv.Key, kv.Value);
                }
            }

            if (manifest.Headers != null && manifest.Headers.Count > 0)
            {
                foreach (var kv in manifest.Headers)
                {
                    if (request.Headers.Contains(kv.Key))
                    {
                        request.Headers.Remove(kv.Key);
                    }

                    request.Headers.Add(kv.Key, kv.Value);
                }
            }

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                VRCLibLogger.LogError(
                    $"Couldn't download package: {response.StatusCode}. Please try again and check your connection to {url}");
                return null;
            }

            // The server's suggested file name is preferred, with its quotes removed.
            string fileName = (response.Content.Headers.ContentDisposition?.FileName?.Replace("\"", ""));
            if (fileName == null)
            {
                var path = uri.LocalPath;
                var lastSlash = path.LastIndexOf('/');
                if (lastSlash != -1)
                {
                    fileName = path.Substring(lastSlash + 1);
                }
                else
                {
                    fileName = path;
                }
            }

            // Drops any directory part of the name and keeps only the final file name.
            fileName = Path.GetFileName(fileName);

            var specificPackageCachePath =
                Path.Combine(_folderPath, manifest.Id);
            string newArchivePath = Path.Combine(specificPackageCachePath, fileName);
            // Example: an id of ".." resolves to the parent of _folderPath and fails the first
            // check; an empty id resolves to _folderPath itself, which does not count as inside,
            // so it fails too.
            if (string.IsNullOrWhiteSpace(fileName) ||
                !IsInsideFolder(_folderPath, specificPackageCachePath) ||
                !IsInsideFolder(specificPackageCachePath, newArchivePath))
            {
                VRCLibLogger.LogError("Couldn't download package due to invalid package id or file name: " + manifest.Id);
                return null;
            }

            Directory.CreateDirectory(specificPackageCachePath);

            // Replaces any existing file with the same name, and the whole body is held in memory
            // before it is written.
            File.WriteAllBytes(newArchivePath, await response.Content.ReadAsByteArrayAsync());
            // Recording the path here lets a later GetPackageArchive return the file without
            // downloading it again.
            RepoCache cache = Repos.Cache.Load();
            cache.AddToCache(manifest.Id, manifest.Version, newArchivePath);
            cache.Save();

            return newArchivePath;
        }

        /// <summary>
        /// Compares full paths against a root that ends with a separator, so "/cache/abc" is not
        /// inside "/cache/ab"; the comparison is ordinal and therefore case-sensitive, a path equal
        /// to the folder itself is not inside, and an empty folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        public async Task<FileSystemInfo> GetPackageArchive(string name, string version)
        {
            // Only an exact listed version is served.
            var manifest = GetPackage(name, version);
            if (manifest == null)
            {
                return null;
            }

            return await GetPackageArchive(manifest);
        }

        public async Task<FileInfo> GetPackageArchive(IVRCPackage manifest)
        {
            // A cached archive is returned first, with no network access.
            var cachedVersion = Repos.Cache.Load().GetIfExists(manifest);
            if (cachedVersion != null)
            {
                return new FileInfo(cachedVersion);
            }

            // A manifest with no URL but an existing local folder is returned as a FileInfo
            // wrapping that folder's path, and a missing folder gives null.
            if (string.IsNullOrWhiteSpace(manifest.Url) && !string.IsNullOrWhiteSpace(manifest.LocalPath))
            {
                if (Directory.Exists(manifest.LocalPath))
                {
                    return new FileInfo(manifest.LocalPath);
                }

                return null;
            }

            var resultPath = await DownloadAndCachePackage(manifest);
            return string.IsNullOrWhiteSpace(resultPath) ? null : new FileInfo(resultPath);
        }

        public void Save()
        {
            // The directory is created outside the lock; only serializing and writing run under
            // it.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_path));
            try
            {
                saveLock.AcquireWriterLock(SAVE_LOCK_TIMEOUT);
                // Serializes the provider itself rather than just the listing, and
                // LoadPackagesFromDisk expects exactly this shape.
                var json = JsonConvert.SerializeObject(this, Settings.JsonWriteOptions);
                File.WriteAllText(_path, json);
            }
            finally
            {
                saveLock.ReleaseWriterLock();
            }
        }

        private void LoadPackagesFromJson(string json)
        {
            try
            {
                _repoListing = JsonConvert.DeserializeObject<VRCRepoList>(json, Settings.JsonReadOptions);
                if (_repoListing == null)
                {
                    VRCLibLogger.LogError("Unable to read repo listing for " + _remoteUrl);
                    return;
                }

                VRCLibLogger.LogVerbose("Loaded listing data from JSON for listing " + _repoListing.name);
                if (string.IsNullOrWhiteSpace(_repoListing.url) || _repoListing.url != _remoteUrl)
                {
                    _repoListing.url = _remoteUrl;
                    VRCLibLogger.LogVerbose(
                        "Repo listing does not contain a valid URL or it differs from the URL it was loaded from. Setting it to the remote URL");
                }

                // A blank id takes the URL as just set, which may be the replaced one.
                if (string.IsNullOrWhiteSpace(_repoListing.id))
                {
                    _repoListing.id = _repoListing.url;
                    VRCLibLogger.LogVerbose(
                        "Repo listing does not contain a valid ID, setting it to the remote URL");
                }

                // Keeps _versions pointing at the listing's own version map.
                _versions = _repoListing.Versions;
                _repoListing.Versions = _versions;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError("Cannot load Repo List: " + e.Message);
                // Rethrown after logging so Refresh and LoadPackagesFromDisk handle it in their
                // own catch blocks.
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the file could be read, parsed as a provider and its listing
        /// loaded.
        /// </summary>
        private bool LoadPackagesFromDisk()
        {
            string json;
            try
            {
                json = File.ReadAllText(_path);
            }
            catch (Exception e)
            {
                json = null;
                VRCLibLogger.LogError("Could not read repo file " + _path + " because " + e.Message);
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                VRCLibLogger.LogError("Repo JSON is empty");
                return false;
            }

            try
            {
                // Parses the file as a whole provider, which matches what Save writes.
                var savedProvider = JsonConvert.DeserializeObject<VPMPackageProvider>(json, Settings.JsonReadOptions);
                if (savedProvider == null)
                {
                    VRCLibLogger.LogVerbose("Unable to deserialize provider data from disk");
                    return false;
                }

                VRCLibLogger.LogVerbose("Loaded repo data from disk, starting to parse packages");
                // The listing is serialized again and passed through LoadPackagesFromJson, so the
                // same url and id rules apply as for a fresh download.
                var repoJson = JsonConvert.SerializeObject(savedProvider.Repo, Settings.JsonWriteOptions);

                LoadPackagesFromJson(repoJson);
                // Token and headers are copied after the listing, which restores what Refresh
                // needs for its request.
                token = savedProvider.token;
                headers = savedProvider.headers;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError("Could not turn " + _path + " into VPMPackageProvider because " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same steps as Create(path, url) without a listing argument.
        /// </summary>
        public static VPMPackageProvider CreateFromPathToo(string path, string url)
        {
            VPMPackageProvider provider = new VPMPackageProvider(path, url);

            if (url == null)
            {
                return provider;
            }

            if (!provider.Refresh())
            {
                return null;
            }

            return provider;
        }

        public static VPMPackageProvider CreateFromPath(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string url = "";
            try
            {
                // A listing that parses to null makes .url throw, and the catch treats that as an
                // unreadable file.
                url = VPMPackageProvider.GetRepoList(File.ReadAllText(path)).url;
            }
            catch (Exception)
            {
                VRCLibLogger.LogError("Could not read Provider info from " + path);
                return null;
            }

            // The listing file itself becomes this provider's cache file, so a successful Refresh
            // overwrites it with the saved provider form.
            VPMPackageProvider provider = new VPMPackageProvider(path, url);

            if (!provider.Refresh())
            {
                return null;
            }

            return provider;
        }
    }
}
