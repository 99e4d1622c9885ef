/*
 * Keeps a map of package id to version to archive path in memory. Load replaces it with the map
 * saved in the data folder's JSON file, and Save writes it back. Adding, removing and clearing
 * change only memory until Save is called, so Load before Save discards those changes.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// Record of downloaded package archives: package id, then version, then archive path.
    /// </summary>
    public class RepoCache
    {
        private static readonly string CachePath = Path.Combine(VCC.DataPath, "RepoCache.json");

        public Dictionary<string, Dictionary<string, string>> packages = new Dictionary<string, Dictionary<string, string>>();

        public RepoCache Load()
        {
            if (File.Exists(CachePath))
            {
                // A file that reads as null, or whose packages is null, leaves the current map in
                // place.
                packages = JsonConvert.DeserializeObject<RepoCache>(File.ReadAllText(CachePath), Settings.JsonReadOptions)?.packages ?? packages;
            }

            return this;
        }

        public void Save()
        {
            Directory.CreateDirectory(VCC.DataPath);
            File.WriteAllText(CachePath, JsonConvert.SerializeObject(this, Settings.JsonWriteOptions));
        }

        public void AddToCache(string id, string version, string path)
        {
            if (!packages.ContainsKey(id))
            {
                packages.Add(id, new Dictionary<string, string>());
            }

            // Re-adding an existing id and version overwrites its path.
            packages[id][version] = path;
        }

        /// <summary>
        /// The recorded archive for the package's id and version, or null when none is recorded or
        /// its file is gone.
        /// </summary>
        public string GetIfExists(IVRCPackage package)
        {
            if (packages.TryGetValue(package.Id, out var versions) && versions.TryGetValue(package.Version, out var path) && File.Exists(path))
            {
                return path;
            }

            return null;
        }

        public void RemoveAllFromCache(string id)
        {
            // Dictionary.Remove throws on a null key, so a null id does nothing.
            if (id != null)
            {
                packages.Remove(id);
            }
        }

        public void Clear()
        {
            packages.Clear();
        }
    }
}
