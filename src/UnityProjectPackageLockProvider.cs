/*
 * Edits the dependency map of a Unity project's package lock file on disk. The constructor
 * resolves the file path from the project folder and loads the file only if it exists.
 * RemovePackage then deletes one entry from the loaded copy and writes the whole manifest back.
 */
using System.IO;
using Newtonsoft.Json;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement
{
    public class UnityProjectPackageLockProvider
    {
        private string _projectPath;
        private string _manifestPath;
        private UnityProjectLockManifest _manifest;

        public UnityProjectPackageLockProvider(string projectPath)
        {
            var path = GetManifestPath(projectPath);
            
            // When the file is missing, every field stays null, and RemovePackage removes nothing.
            if (!File.Exists(path))
                return;
            
            _manifestPath = path;
            _projectPath = projectPath;

            Refresh();
        }

        private void Refresh()
        {
            _manifest = GetManifest();
        }

        public bool RemovePackage(IVRCPackage package)
        {
            // Only the copy loaded at construction is checked; changes made to the file after that
            // are not seen, and saving writes this copy over them.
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
            var path = GetManifestPath();
            if (!File.Exists(path))
            {
                VRCLibLogger.LogError("Can't load project manifest from " + path);
                return null;
            }
            return JsonConvert.DeserializeObject<UnityProjectLockManifest>(File.ReadAllText(path), Settings.JsonReadOptions);
        }

        public string GetManifestPath(string projectPath = null)
        {
            if (projectPath == null)
            {
                projectPath = _projectPath;
            }
            // Combines the folder with the lock manifest's relative directory and file name; with
            // no argument, the stored project path is used.
            return Path.Combine(projectPath, UnityProjectLockManifest.pathFromRoot, UnityProjectLockManifest.filename);
        }
    }
}
