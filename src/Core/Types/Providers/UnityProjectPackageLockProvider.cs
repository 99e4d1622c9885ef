/*
 * Loads a Unity project's package lock manifest from a fixed location under the project root and
 * keeps it in memory. It lets a caller remove one dependency entry, after which the whole manifest
 * is written back to the same file. The constructor stores the paths and loads the manifest only
 * when that file already exists.
 */
using System.IO;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers
{
    public class UnityProjectPackageLockProvider
    {
        // manifest from current _projectPath
        private string _projectPath;
        private string _manifestPath;
        private UnityProjectLockManifest _manifest;

        /// <summary>
        /// If the lock file does not exist, fields stay null and RemovePackage has nothing to
        /// remove.
        /// </summary>
        public UnityProjectPackageLockProvider(string projectPath)
        {
            string checkManifestPath = GetManifestPath(projectPath);
            // Leaving _projectPath null here means a later GetManifestPath() call with no argument
            // has no root to fall back on.
            if (!File.Exists(checkManifestPath))
                return;

            _manifestPath = checkManifestPath;
            _projectPath = projectPath;
            
            Refresh();
        }

        private void Refresh()
        {
            _manifest = GetManifest();
        }

        /// <summary>
        /// Returns true only when the id was present and removed. The file is rewritten from the
        /// copy loaded at construction, so edits made to it on disk since then are overwritten.
        /// </summary>
        public bool RemovePackage(IVRCPackage package)
        {
            if (_manifest != null && _manifest.dependencies.ContainsKey(package.Id))
            {
                _manifest.dependencies.Remove(package.Id);
                
                SaveManifest();
                
                return true;
            }

            return false;
        }
        
        private void SaveManifest()
        {
            File.WriteAllText(_manifestPath, JsonConvert.SerializeObject(_manifest, Settings.JsonWriteOptions));
        }

        private UnityProjectLockManifest GetManifest()
        {
            string path = GetManifestPath();
            // Covers a file deleted after the constructor's check: an error is logged and
            // _manifest becomes null.
            if (!File.Exists(path))
            {
                VRCLibLogger.LogError($"Can't load project manifest from {path}");
                return null;
            }

            return JsonConvert.DeserializeObject<UnityProjectLockManifest>(File.ReadAllText(path), Settings.JsonReadOptions);
        }

        public string GetManifestPath(string projectPath = null)
        {
            // An explicit argument wins, and a null one falls back to the root stored by the
            // constructor.
            projectPath = projectPath ?? _projectPath;
            
            return Path.Combine(projectPath, UnityProjectLockManifest.pathFromRoot, UnityProjectLockManifest.filename);
        }
    }
}
