/*
 * Keeps the list of package repositories and finds packages and dependency versions across them.
 * Two fixed providers, Official and Curated, are built once and held in static fields. User
 * repositories are rebuilt from Settings on every read of User, and that read also saves any repo
 * ids that have changed in the repo's own data. GetAll joins these, and the lookup methods walk it
 * in order, so for the same package version an earlier provider wins. The add and remove methods
 * each load Settings, change userRepos and save it; removal also deletes the repo's local cache
 * file and its RepoCache entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SemanticVersioning;
using Version = SemanticVersioning.Version;
using VRC.PackageManagement.Core.Types.Deserializer;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using Range = SemanticVersioning.Range;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// Every member is static, and each method that touches settings calls Settings.Load itself, so
    /// a call sees what is stored at that moment.
    /// </summary>
    public class Repos
    {
        /// <summary>
        /// Filled on the first read of Official and reused after that; nothing here resets it.
        /// </summary>
        private static IVRCPackageProvider _official;
        private static IVRCPackageProvider _curated;
        /// <summary>
        /// Set only by the Internal getter, which overwrites it with a fresh scan on each read.
        /// GetAll does not include these providers.
        /// </summary>
        public static IEnumerable<IVRCPackageProvider> _internal;

        /// <summary>
        /// Each read builds a new RepoCache, so callers must Load, change and Save through one
        /// instance, as RemoveRepo does.
        /// </summary>
        public static RepoCache Cache => new RepoCache();

        /// <summary>
        /// Created on first access from a file in the shared providers cache directory and a fixed
        /// URL, with no headers. Curated works the same way with its own file and URL.
        /// </summary>
        public static IVRCPackageProvider Official
        {
            get
            {
                if (_official == null)
                {
                    _official = VPMPackageProvider.Create(
                        Path.Combine(Constants.ReposProvidersCacheDir, "vrc-official.json"),
                        "https://packages.example/official", null);
                }
                return _official;
            }
        }

        public static IVRCPackageProvider Curated
        {
            get
            {
                if (_curated == null)
                {
                    _curated = VPMPackageProvider.Create(Path.Combine(Constants.ReposProvidersCacheDir, "vrc-curated.json"), "https://packages.example/curated", null);
                }
                return _curated;
            }
        }

        /// <summary>
        /// Each read builds one provider per saved user repo, plus one for the user's local package
        /// folders, so reading it is costly and may save Settings. A stored entry gets the loaded
        /// repo's id when its stored id is blank or differs. Example: an entry saved with a blank
        /// id and url U, whose data has id X, is recorded under key U and saved back with id X.
        /// </summary>
        public static IEnumerable<IVRCPackageProvider> User
        {
            get
            {
                Settings settings = Settings.Load();
                HashSet<VPMPackageProvider.SerializableCreationInfo> repos = settings.userRepos;
                HashSet<IVRCPackageProvider> user_providers = new HashSet<IVRCPackageProvider>();

                // Maps the key used to find a stored entry (its old id, or the url when it had
                // none) to the loaded repo whose id replaces it. Dictionary.Add throws if two
                // entries produce the same key.
                Dictionary<string, VRCRepoList> nameChanges = new Dictionary<string, VRCRepoList>();
                
                foreach (VPMPackageProvider.SerializableCreationInfo repo in repos)
                {
                    VPMPackageProvider provider = VPMPackageProvider.Create(repo);
                    // Repos that fail to load are left out of the result and are not checked for
                    // id changes.
                    if (provider == null)
                        continue;
                    
                    // With no stored id, the key is the url the loaded repo reports; the lookup
                    // below compares this key to stored urls.
                    if (string.IsNullOrWhiteSpace(repo.id)) {
                        if(!string.IsNullOrWhiteSpace(provider.Repo.url))
                            nameChanges.Add(provider.Repo.url, provider.Repo);
                    } else if (!string.IsNullOrWhiteSpace(provider.Repo.id) && provider.Repo.id != repo.id)
                        nameChanges.Add(repo.id, provider.Repo);
                    
                    if(provider != null)
                    {
                        user_providers.Add(provider);
                    }
                }
                
                // Settings are loaded again, and this fresh copy is the one edited. It is saved
                // only when at least one id changed.
                Settings newSettings = Settings.Load();
                user_providers.Add(new LocalFolderPackageProvider(newSettings.userPackageFolders));

                if (nameChanges.Count > 0)
                {
                    foreach(KeyValuePair<string, VRCRepoList> newValues in nameChanges)
                    {
                    
                        VPMPackageProvider.SerializableCreationInfo repo =
                            newSettings.userRepos.FirstOrDefault((i) => i.id == newValues.Key || i.url == newValues.Key);

                        if (repo == null)
                            continue;

                        // The entry is taken out of the set before its id changes and put back
                        // afterwards, rather than edited while it sits in the HashSet.
                        newSettings.userRepos.Remove(repo);
                        repo.id = newValues.Value.id;
                        newSettings.userRepos.Add(repo);
                    }
                    newSettings.Save();
                }
                
                return user_providers;
            }
        }

        /// <summary>
        /// Scans only the top level of the providers cache directory for .json files and skips the
        /// official and curated files. Each file that loads becomes a provider; files that fail to
        /// load are dropped without a message.
        /// </summary>
        public static IEnumerable<IVRCPackageProvider> Internal
        {
            get
            {
                HashSet<IVRCPackageProvider> i_providers = new HashSet<IVRCPackageProvider>();

                string[] repoFiles = Directory.GetFiles(Constants.ReposProvidersCacheDir, "*.json", SearchOption.TopDirectoryOnly);

                foreach (var repo in repoFiles)
                {
                    string fileName = Path.GetFileName(repo);

                    if (fileName == "vrc-official.json" || fileName == "vrc-curated.json")
                        continue;

                    VPMPackageProvider provider = VPMPackageProvider.CreateFromPath(repo);
                    if(provider != null)
                    {
                        i_providers.Add(provider);
                    }
                }
                _internal = i_providers;
                return _internal;
            }
        }

        /// <summary>
        /// Builds a new set on each read. GetAll evaluates User at the moment it is read, so every
        /// read of GetAll reloads settings and rebuilds the user providers.
        /// </summary>
        private static IEnumerable<IVRCPackageProvider> _all => new HashSet<IVRCPackageProvider> { Official, Curated };

        public static IEnumerable<IVRCPackageProvider> GetAll => _all.Union(User);
        
        /// <summary>
        /// Returns the stored entries themselves, or null when Settings.Load returns null.
        /// </summary>
        public static IEnumerable<VPMPackageProvider.SerializableCreationInfo> GetAllRepoInfo()
        {
            Settings settings = Settings.Load();
            return settings?.userRepos;
        }

        /// <summary>
        /// An entry matches on its id when it has one, otherwise on its url. This is the same rule
        /// UserRepoExists uses, so First finds the entry found there, as long as Settings does not
        /// change between the two loads.
        /// </summary>
        public static VPMPackageProvider GetRepo(string id)
        {
            if (!UserRepoExists(id))
            {
                VRCLibLogger.LogWarning($"Could not find repo with id {id}");
                return null;
            }

            Settings settings = Settings.Load();

            return VPMPackageProvider.Create(settings.userRepos.First(s => !string.IsNullOrWhiteSpace(s.id) ? s.id.Equals(id) : s.url.Equals(id)));
        }

        /// <summary>
        /// A blank id is never found. For an entry without an id, the argument is compared with its
        /// url.
        /// </summary>
        public static bool UserRepoExists(string id)
        {
            Settings settings = Settings.Load();
            return String.IsNullOrWhiteSpace(id)
                ? false
                : settings.userRepos.Any(s => !string.IsNullOrWhiteSpace(s.id) ? s.id.Equals(id) : s.url.Equals(id));
        }

        public static bool UserRepoExists(Uri url)
        {
            Settings settings = Settings.Load();
            // Compares the url text with each entry's url and, for entries with an id, with the
            // id. This also catches entries whose id AddRepo set to the url.
            return settings.userRepos.Any(s => url.ToString().Equals(s.url) || (!string.IsNullOrWhiteSpace(s.id) && s.id.Equals(url.ToString())));
        }
        
        /// <summary>
        /// The repo is loaded before anything is stored, so a url that can't be loaded is rejected
        /// and nothing is saved. The stored id falls back to the url text when the repo data has no
        /// id. Headers default to an empty dictionary, so the saved entry never holds null headers.
        /// </summary>
        public static bool AddRepo(Uri url, Dictionary<string, string> headers = null)
        {
            string str_url = url.ToString();
            if(UserRepoExists(url))
            {
                VRCLibLogger.LogWarning($"You already have a repo with that url");
                return false;
            }
            var provider = VPMPackageProvider.Create(new VPMPackageProvider.SerializableCreationInfo { url = str_url, headers = headers});
            if(provider == null)
            {
                VRCLibLogger.LogError($"Could not load repo from {str_url}");
                return false;
            }
            Settings settings = Settings.Load();
            var si = new VPMPackageProvider.SerializableCreationInfo { url = str_url, name = provider.Repo.name, id = provider.Repo.id ?? str_url, headers = headers ?? new Dictionary<string, string> { }, localPath = provider.LocalPath};
            settings.userRepos.Add(si);
            settings.Save();
            VRCLibLogger.LogInfo($"Added repo {provider.Repo.name}");
            return true;
        }

        /// <summary>
        /// Needs an existing file. The stored entry has no url, and its id falls back to the given
        /// path when the repo data has none.
        /// </summary>
        public static bool AddLocalRepo(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                VRCLibLogger.LogWarning("Can't add repo from empty path");
                return false;
            }
            if (!File.Exists(path))
            {
                VRCLibLogger.LogWarning($"Can't add non-existing repo from {path}");
                return false;
            }

            Settings settings = Settings.Load();

            VPMPackageProvider provider = VPMPackageProvider.Create(path);
            if (provider == null)
            {
                VRCLibLogger.LogWarning($"Could not load repo from {path}");
                return false;
            }

            // Duplicates are found by localPath, the cached copy of the file, not by id.
            if (settings.userRepos.Any(info => info.localPath == provider.LocalPath))
            {
                VRCLibLogger.LogWarning($"You already have a repo at {path}");
                return false;
            }

            var si = new VPMPackageProvider.SerializableCreationInfo { url = null, name = provider.Repo.name, id = provider.Repo.id ?? path, localPath = provider.LocalPath};
            settings.userRepos.Add(si);
            settings.Save();
            VRCLibLogger.LogInfo($"Added local repo {provider.Repo.name}");
            return true;
        }

        /// <summary>
        /// Matches entries with the same id-or-url rule as GetRepo, removes every match and deletes
        /// each match's local cache file. The cache entries for id are cleared and both stores are
        /// saved even when nothing matched; the return value is true only if at least one entry was
        /// removed.
        /// </summary>
        public static bool RemoveRepo(string id)
        {

            Settings settings = Settings.Load();

            // ToList copies the matches first, because removing from userRepos while enumerating a
            // Where over it would throw.
            List<VPMPackageProvider.SerializableCreationInfo> repos = settings.userRepos.Where((repo) => !string.IsNullOrWhiteSpace(repo.id) ? repo.id.Equals(id) : repo.url.Equals(id)).ToList();
            int numDeleted = 0;
            foreach (VPMPackageProvider.SerializableCreationInfo repo in repos)
            {
                //Delete local cache file if it exists
                if (File.Exists(repo.localPath))
                    File.Delete(repo.localPath);

                settings.userRepos.Remove(repo);
                numDeleted += 1;

            }

            var cache = Cache.Load();
            cache.RemoveAllFromCache(id);
            cache.Save();
            settings.Save();
            return numDeleted > 0;
        }

        /// <summary>
        /// Deletes every user repo's cache file, empties userRepos and clears the whole RepoCache.
        /// The per-id removals inside the loop are followed by Clear before the cache is saved.
        /// </summary>
        public static void RemoveAllRepos()
        {
            Settings settings = Settings.Load();

            var cache = Cache.Load();

            foreach (VPMPackageProvider.SerializableCreationInfo repo in settings.userRepos)
            {
                //Delete local cache file if it exists
                if (File.Exists(repo.localPath))
                    File.Delete(repo.localPath);

                cache.RemoveAllFromCache(repo.id);
            }

            settings.userRepos.Clear();

            cache.Clear();
            cache.Save();

            settings.Save();
        }

        /// <summary>
        /// Merges every provider's version lists by package name, then searches the versions of
        /// name from highest to lowest. An exact preferredVersion that passes the Unity check wins
        /// first; otherwise the highest version that satisfies the range and the Unity check is
        /// returned. Example: with versions 2.1.0, 2.0.0 and 1.5.0, range ^2.0.0 and
        /// projectMajorVersion 2019, if 2.1.0's Unity major is 2022 it is skipped and 2.0.0 is
        /// returned. The method logs an error and returns null when the name is unknown, the range
        /// does not parse or no version fits.
        /// </summary>
        public static IVRCPackage GetPackageWithVersionMatch(string name, string version, IEnumerable<IVRCPackageProvider> providers = null, string preferredVersion = null, int projectMajorVersion = 0)
        {
            Settings settings = Settings.Load();
            providers = providers ?? GetAll;
            
            // The sequence is listed once, because GetAll rebuilds the user providers on every
            // read.
            var providerList = providers.ToList();
            
            Dictionary<string, IVRCPackageVersionList> dict = new Dictionary<string, IVRCPackageVersionList>();

            foreach(var provider in providerList)
            {
                if (provider == null)
                    continue;
                
                foreach(var list in provider.GetAllWithVersions())
                {
                    var key = list.Key;

                    // The first provider to list a package contributes a clone of its list. Later
                    // providers only add version numbers not yet present, so for a version offered
                    // twice the earlier provider's package is kept. The cast throws if a
                    // provider's list is not a VRCPackageVersionList.
                    if (!dict.ContainsKey(key))
                    {
                        dict.Add(key, (IVRCPackageVersionList)((VRCPackageVersionList)list.Value).Clone());
                    } else
                    {
                        foreach(var version_item in list.Value.Versions)
                        {
                            var ver = version_item.Key;
                            var val = version_item.Value;

                            if (!dict[key].Versions.ContainsKey(ver))
                            {
                                dict[key].Versions.Add(ver, val);
                            }
                        }
                    }
                }
            }
            if (dict.TryGetValue(name, out var versionList))
            {
                var versions = versionList.VersionsDescending.ToList();
                // A preferred version must equal the package's version string exactly. It bypasses
                // the range check, so it is used even when it lies outside version.
                if (!string.IsNullOrWhiteSpace(preferredVersion) && versions.Any((v) => IsPreferredVersion(v, preferredVersion, projectMajorVersion)))
                {
                    return versions.First((v) => IsPreferredVersion(v, preferredVersion, projectMajorVersion));
                }
                if (Range.TryParse(version, out var parsed))
                {
                    foreach (var pk in versions)
                    {
                        // Prerelease versions are let through only when preferredVersion does not
                        // parse as a range and the showPrereleasePackages setting is on.
                        if (parsed.IsSatisfied(pk.Version, false, !Range.TryParse(preferredVersion, out _) && settings.showPrereleasePackages))
                        {
                            if (!IsUnityVersionCompatible(pk, projectMajorVersion))
                                continue;
                            
                            return pk;
                        }
                    }
                }
            }
            VRCLibLogger.LogError($"Could not get match for {name} {version}");
            return null;
        }

        private static bool IsPreferredVersion(IVRCPackage package, string preferredVersion, int projectMajorVersion)
        {
            return package.Version == preferredVersion && IsUnityVersionCompatible(package, projectMajorVersion);
        }

        /// <summary>
        /// Passes when no project major is given (zero or less), when the package's Unity version
        /// can't be parsed, or when its major is at most the project's. For example, a package
        /// major of 2022 against a project major of 2019 fails.
        /// </summary>
        private static bool IsUnityVersionCompatible(IVRCPackage package, int projectMajorVersion)
        {
            return projectMajorVersion <= 0 || !Utilities.TryGetMajorUnityVersion(package.UnityVersion, out var majorUnity)
                                            || majorUnity <= projectMajorVersion;
        }

        /// <summary>
        /// Same as passing GetAll with no preferred version and no Unity limit.
        /// </summary>
        public static IVRCPackage GetPackageWithVersionMatch(string name, string version) => GetPackageWithVersionMatch(name, version, GetAll);

        /// <summary>
        /// Returns the archive from the first provider whose GetPackage finds that exact name and
        /// version, or null when none does.
        /// </summary>
        public static async Task<FileSystemInfo> GetPackageArchive(string name, string version, IEnumerable<IVRCPackageProvider> providers = null)
        {
            providers = providers ?? GetAll.ToList();
            IVRCPackageProvider match = null;
            foreach(var p in providers)
            {
                if(p.GetPackage(name, version) != null)
                {
                    match = p;
                    break;
                }
            }
            if(match == null)
            {
                return null;
            }
            return await match.GetPackageArchive(name, version);
        }

        /// <summary>
        /// Like the name-and-version overload, but it checks with HasPackageWithVersion on the
        /// manifest's id and version and always searches GetAll.
        /// </summary>
        public static async Task<FileSystemInfo> GetPackageArchive(IVRCPackage manifest)
        {
            IEnumerable<IVRCPackageProvider> providers = GetAll;
            foreach(var p in providers)
            {
                if(p.HasPackageWithVersion(manifest.Id, manifest.Version))
                {
                    return await p.GetPackageArchive(manifest.Id, manifest.Version);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first matching provider's package for the id, not the highest version across
        /// all providers, and applies no Unity check.
        /// </summary>
        public static IVRCPackage GetLatestPackage(string id)
        {

            foreach (IVRCPackageProvider p in GetAll)
            {
                if (p.HasPackage(id))
                {
                    return p.GetPackage(id);
                }
            }
            return null;
        }

        /// <summary>
        /// x.x.x is a wildcard range, so this returns the highest version across all providers that
        /// passes the Unity check for majorUnityVersion.
        /// </summary>
        public static IVRCPackage GetLatestCompatiblePackage(string id, int majorUnityVersion = 0)
        {
            return GetPackageWithVersionMatch(id, "x.x.x", null, null, majorUnityVersion);
        }

        /// <summary>
        /// Walks package's VPMDependencies depth first and records one chosen version per package
        /// id in a dictionary that every recursive call shares and edits in place. A dependency
        /// already recorded is kept when its version fits the new range. Otherwise a new match is
        /// found, its own dependencies are resolved, and its entry is overwritten. Returns false at
        /// the first dependency that can't be matched, leaving any entries already added in the
        /// dictionary.
        /// </summary>
        public static bool GetAllDependencies(IVRCPackage package, out Dictionary<string, string> dependencies, Dictionary<string, string> existingDependencyList = null, IEnumerable<IVRCPackageProvider> providers = null, Dictionary<string, string> installedVersions = null, int projectMajorVersion = 0)
        {
            // With no existing list, the root package is the first entry. Because dependencies is
            // the out value, a caller's existingDependencyList is the same object that comes back.
            dependencies = existingDependencyList ?? (new Dictionary<string, string>(){{package.Id, package.Version}});
            Dictionary<string, string> deps = package.VPMDependencies ?? new Dictionary<string, string>();
            providers = providers ?? GetAll;

            foreach(KeyValuePair<string, string> kvp in deps)
            {
                string dependency = kvp.Key;

                string dependencyVersion = kvp.Value;

                // Range.Parse throws on a string that is not a valid range, rather than returning
                // false.
                Range dependencyRange = Range.Parse(dependencyVersion);

                // Skipping ids whose recorded version fits is what ends cycles. If A 1.0.0 needs B
                // and B needs A ^1.0.0, the nested call for B finds A 1.0.0 already recorded and
                // moves on.
                if (dependencies.ContainsKey(dependency))
                {
                    Version currentDependencyVersion = Version.Parse(dependencies[dependency]);

                    if (dependencyRange.IsSatisfied(currentDependencyVersion, Settings.Load().showPrereleasePackages))
                    {
                        continue;
                    }
                    else
                    {
                        // A version the project already has installed is preferred only when it
                        // satisfies this range; otherwise the highest match is chosen.
                        var versionInUse = installedVersions?.TryGetValue(dependency, out string installed) == true
                            ? installed
                            : null;
                        var preferredVersion = versionInUse != null 
                                               && dependencyRange.IsSatisfied(Version.Parse(versionInUse), 
                                                   Settings.Load().showPrereleasePackages)
                            ? versionInUse
                            : null;
                        var match = GetPackageWithVersionMatch(dependency, dependencyVersion, providers,
                            preferredVersion, projectMajorVersion);


                        if (match == null)
                        {
                            VRCLibLogger.LogError($"Could not find required dependency {dependency} {dependencyVersion}");
                            return false;
                        }

                        if (GetAllDependencies(match, out var dep_nested, dependencies, providers, installedVersions, projectMajorVersion))
                        {

                            // dep_nested is the dictionary that was passed into the nested call,
                            // so this keeps the same object.
                            dependencies = dep_nested;

                            // Logged before the assignment below, so dependencies[dependency]
                            // still shows the old version.
                            VRCLibLogger.LogInfo($"Dependency list upgrading {dependency} from {dependencies[dependency]} to {dependencyVersion}");

                            dependencies[dependency] = match.Version;
                        }
                        else
                        {
                            VRCLibLogger.LogError($"Could not find dependencies for {dependency} {dependencyVersion}");
                            return false;
                        }
                    }
                }
                else
                {
                    var versionInUse = installedVersions?.TryGetValue(dependency, out string installed) == true
                        ? installed
                        : null;

                    var preferredVersion = versionInUse != null
                                           && dependencyRange.IsSatisfied(Version.Parse(versionInUse),
                                               Settings.Load().showPrereleasePackages)
                        ? versionInUse
                        : null;
                    var match = GetPackageWithVersionMatch(kvp.Key, kvp.Value, providers,
                        preferredVersion, projectMajorVersion);
                    if (match == null)
                    {
                        VRCLibLogger.LogError($"Could not find required dependency {kvp.Key} {kvp.Value}");
                        return false;
                    }
                    
                    // The match is recorded before recursing, so the nested call treats it as
                    // already resolved.
                    dependencies.Add(match.Id, match.Version);

                    // Adds the root when a caller's existing list lacked it, so a dependency that
                    // points back to the root goes through the already-recorded branch.
                    if (!dependencies.ContainsKey(package.Id))
                        dependencies.Add(package.Id, package.Version);
                    
                    if (GetAllDependencies(match, out var dep_nested, dependencies, providers, installedVersions, projectMajorVersion))
                    {
                        dependencies = dep_nested;
                    }
                    else
                    {
                        VRCLibLogger.LogError($"Could not get all dependencies for package {match.Id} {match.Version}");
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
