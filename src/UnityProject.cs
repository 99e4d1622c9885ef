/*
 * Wraps one Unity project folder and drives its package setup and the migration of legacy SDK
 * projects onto packages. The constructor sets `valid` and builds the package and lock providers
 * only when the folder is a Unity project, and most instance members use those providers.
 * Migration first reads the SDK kind and scans the latest curated packages for legacy folders and
 * files, matched by path or by name plus .meta GUID, collecting packages to install and relative
 * paths to delete. It then deletes those paths in place or copies the project without them, writes
 * template settings, adds the base, SDK and found packages, and runs the editor in batch mode on
 * an import-fix method. Static helpers start the editor to open or create projects and check an
 * editor executable's version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using VRC.Utilities.Packages;

namespace VRC.PackageManagement
{
    /// <summary>
    /// One project folder. Members that go through the providers need `valid` to be true, because
    /// the providers exist only then.
    /// </summary>
    public class UnityProject
    {
        /// <summary>
        /// Null when the folder was not a Unity project, so `Provider`, `GetSDKType` and the
        /// Add/Remove methods need a valid project first.
        /// </summary>
        private UnityProjectPackageProvider _provider;
        private UnityProjectPackageLockProvider _lockProvider;
        private string _path;
        /// <summary>
        /// Set true only by the constructor. Migration sets it false again when the editor can't be
        /// started or exits with a nonzero code.
        /// </summary>
        public bool valid;

        public UnityProjectPackageProvider Provider => _provider;

        public string Path => _path;

        /// <summary>
        /// Needs a valid project, since the lock provider is only created when the folder check
        /// passes.
        /// </summary>
        public string PackageLockPath => _lockProvider.GetManifestPath();

        /// <summary>
        /// The last path segment, so a project at C:\Projects\MyWorld is named MyWorld. Migration
        /// uses it for the copy's folder name and the failure log's file name.
        /// </summary>
        public string Name => new DirectoryInfo(Path).Name;

        /// <summary>
        /// Creates a project object from the given folder, if the folder is not a unity project the returned object has its valid value set to false
        /// </summary>
        public UnityProject(string path)
        {
            // On a folder that is not a project, the constructor returns early and leaves `valid`
            // false and every field null.
            if (!Core.Utilities.FolderIsUnityProject(path)) return;
            valid = true;
            _path = path;
            _provider = new UnityProjectPackageProvider(_path);
            _lockProvider = new UnityProjectPackageLockProvider(_path);
        }

        /// <summary>
        /// The kinds that `MigrateLegacyProject` accepts. LegacySDK2 is in neither set, so it is
        /// neither migrated nor counted as addable.
        /// </summary>
        private static readonly HashSet<ProjectSDKType> _migratableTypes = new HashSet<ProjectSDKType>()
        {
            ProjectSDKType.LegacySDK3Avatar,
            ProjectSDKType.LegacySDK3World,
        };
        
        /// <summary>
        /// The kinds that already carry one of the SDK packages, as reported by `GetSDKType`.
        /// </summary>
        private static readonly HashSet<ProjectSDKType> _manageableTypes = new HashSet<ProjectSDKType>()
        {
            ProjectSDKType.Avatar,
            ProjectSDKType.Starter,
            ProjectSDKType.World,
        };

        /// <summary>
        /// Returned by `GetSDKType`. The three non-legacy values come from installed packages, and
        /// the legacy values come from the Assets folder layout.
        /// </summary>
        public enum ProjectSDKType
        {
            Unknown,
            LegacySDK2,
            LegacySDK3World,
            LegacySDK3Avatar,
            World,
            Avatar,
            Starter
        }

        /// <summary>
        /// Returns null when the folder is not a project, its kind can't be migrated, the scan is
        /// cancelled, or the copy or in-place step returns null. It returns the project with
        /// `valid` false when the editor can't be started or fails. Files may already have been
        /// deleted or copied by then.
        /// </summary>
        public static async Task<UnityProject> MigrateLegacyProject(string path, Action<object, CustomDataReceivedEventArgs> logCallback = null, bool inPlace = false, CancellationToken token = default)
        {
            // The timestamp is only written to the log.
            DateTime now = DateTime.Now;
            VRCLibLogger.LogInfo($"Starting at {now}");
            UnityProject project = new UnityProject(path);
            if (!project.valid)
            {
                return null;
            }

            var existingProjectType = project.GetSDKType();
            if (!UnityProject.ProjectTypeCanBeMigrated(existingProjectType))
            {
                VRCLibLogger.LogError("Cannot migrate project type " + existingProjectType + " to new Project");
                return null;
            }

            // Each matched package is added once, because every add is guarded by `Contains`.
            List<VRCPackageManifest> packagesToImport = new List<VRCPackageManifest>();
            List<VRCPackageManifest> latestPackages = new List<VRCPackageManifest>();
            // Only the latest version of each curated package is scanned for legacy folders.
            foreach (var version in Core.Repos.Curated.GetAllWithVersions())
            {
                latestPackages.Add(version.Value.LatestVersion);
            }

            List<string> deleteFolders = new List<string>();
            List<string> deleteFiles = new List<string>();
            // For the two legacy kinds, the official SDK package's legacy keys are queued in both
            // lists. Each delete step skips entries that don't exist as its own kind (directory or
            // file), so every key is removed only by the matching step.
            switch (existingProjectType)
            {
                case ProjectSDKType.LegacySDK3World:
                    VRCLibLogger.LogInfo("Migrating Legacy SDK3 World Files");
                    VRCPackageManifest legacyWorldPackage = Core.Repos.Official.GetPackage("com.weldaria.worlds");
                    deleteFolders.AddRange(legacyWorldPackage.legacyFolders.Keys);
                    deleteFiles.AddRange(legacyWorldPackage.legacyFolders.Keys);
                    break;
                case ProjectSDKType.LegacySDK3Avatar:
                    VRCLibLogger.LogInfo("Migrating Legacy SDK3 Avatar Files");
                    VRCPackageManifest legacyAvatarPackage = Core.Repos.Official.GetPackage("com.weldaria.avatars");
                    deleteFolders.AddRange(legacyAvatarPackage.legacyFolders.Keys);
                    deleteFiles.AddRange(legacyAvatarPackage.legacyFolders.Keys);
                    break;
            }

            foreach (var package in latestPackages)
            {
                // Counts the legacy folder keys that exist at exactly their listed relative path
                // under the project root.
                var folders = 0;
                if (package != null && package.legacyFolders != null)
                {
                    VRCLibLogger.LogInfo("Looking for Legacy Packages to Upgrade by Scanning Folders within " + package.name);
                    foreach (var folder in package.legacyFolders)
                    {
                        if (Directory.Exists(System.IO.Path.Combine(project.Path, folder.Key)))
                        {
                            VRCLibLogger.LogInfo("Found match for " + folder.Key);
                            folders++;
                        }
                    }

                    // Exact layout: if a package lists 3 legacy folders and all 3 exist, folders
                    // is 3 and the listed paths are queued as they stand. If only 2 exist, the
                    // else branch instead searches the whole project for moved copies.
                    if (folders == package.legacyFolders.Count)
                    {
                        if (!packagesToImport.Contains(package))
                        {
                            VRCLibLogger.LogInfo("Added " + package.name + " " + package.version + " to Packages to Import.");
                            packagesToImport.Add(package);
                        }

                        if (package.legacyFolders != null)
                        {
                            foreach (var folder in package.legacyFolders)
                            {
                                VRCLibLogger.LogInfo("Will remove " + folder.Key);
                                deleteFolders.Add(folder.Key);
                                var metaPath = System.IO.Path.Combine(project.Path, folder.Key + ".meta");
                                if (File.Exists(metaPath))
                                {
                                    // The root prefix and separator are stripped so the entry
                                    // stays relative. The delete and copy steps then combine it
                                    // with the source root.
                                    deleteFiles.Add(metaPath.Replace(project.Path + "\\", ""));
                                }
                            }
                        }

                        // Listed legacy files are queued without checking that they exist. The
                        // in-place delete step skips the missing ones.
                        if (package.legacyFiles != null)
                        {
                            foreach (var file in package.legacyFiles)
                            {
                                VRCLibLogger.LogInfo("Will remove " + file.Key);
                                deleteFiles.Add(file.Key);
                                var metaPath = System.IO.Path.Combine(project.Path, file.Key + ".meta");
                                if (File.Exists(metaPath))
                                {
                                    deleteFiles.Add(metaPath.Replace(project.Path + "\\", ""));
                                }
                            }
                        }
                    }
                    else
                    {
                        if (package.legacyFolders != null)
                        {
                            foreach (var folder in package.legacyFolders)
                            {
                                // The search pattern is "*" plus the key's last segment, so a key
                                // ending in Bar finds Bar and also MyBar anywhere below the root.
                                // The .meta GUID check then filters out the false hits.
                                foreach (var potentialFolder in Directory.GetDirectories(project.Path, "*" + System.IO.Path.GetFileName(folder.Key), SearchOption.AllDirectories))
                                {
                                    package.legacyFolders.TryGetValue(folder.Key, out var guid);
                                    // The GUID is null when the key lookup fails, and that folder
                                    // is then skipped. `FileGuidMatches` compares the rest against
                                    // the GUID in their .meta file.
                                    if (guid != null && FileGuidMatches(potentialFolder, guid))
                                    {
                                        if (!packagesToImport.Contains(package))
                                        {
                                            VRCLibLogger.LogInfo("Will add " + package.name + " " + package.version);
                                            packagesToImport.Add(package);
                                        }

                                        VRCLibLogger.LogInfo("Will remove " + potentialFolder);
                                        // The found path is absolute, so it is made relative here.
                                        // Its .meta file is queued as well so that no orphan meta
                                        // remains.
                                        deleteFolders.Add(potentialFolder.Replace(project.Path + "\\", ""));
                                        var metaPath = potentialFolder + ".meta";
                                        if (File.Exists(metaPath))
                                        {
                                            deleteFiles.Add(metaPath.Replace(project.Path + "\\", ""));
                                        }
                                    }
                                }
                            }
                        }

                        if (package.legacyFiles != null)
                        {
                            foreach (var file in package.legacyFiles)
                            {
                                // Same name-and-GUID search as for folders, but over files.
                                foreach (var potentialFile in Directory.GetFiles(project.Path, "*" + System.IO.Path.GetFileName(file.Key), SearchOption.AllDirectories))
                                {
                                    package.legacyFiles.TryGetValue(file.Key, out var guid);
                                    if (guid != null && FileGuidMatches(potentialFile, guid))
                                    {
                                        if (!packagesToImport.Contains(package))
                                        {
                                            VRCLibLogger.LogInfo("Will add " + package.name + " " + package.version);
                                            packagesToImport.Add(package);
                                        }

                                        VRCLibLogger.LogInfo("Will remove " + potentialFile);
                                        // Matched files and their .meta siblings go to the file
                                        // list as root-relative paths.
                                        deleteFiles.Add(potentialFile.Replace(project.Path + "\\", ""));
                                        var metaPath = potentialFile + ".meta";
                                        if (File.Exists(metaPath))
                                        {
                                            deleteFiles.Add(metaPath.Replace(project.Path + "\\", ""));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            VRCLibLogger.LogInfo("Finished looking for Packages to Upgrade.");
            
            // Cancellation is checked only once here, after the scan and before anything on disk
            // changes.
            if (token.IsCancellationRequested)
            {
                VRCLibLogger.LogWarning("Migration Cancelled");
                return null;
            }
            
            UnityProject newProject;
            // Chooses between deleting in the original folder and copying into a new sibling
            // folder. Both return the project that later steps modify.
            if (!inPlace)
            {
                VRCLibLogger.LogInfo("Preparing Copy of " + project.Name + " for Migration");
                newProject = await MigrateLegacyProject(project, deleteFolders, deleteFiles, token);
            }
            else
            {
                VRCLibLogger.LogInfo("Preparing In-Place Migration for " + project.Name);
                newProject = await PrepareProjectMigrateWithoutCopy(project, deleteFolders, deleteFiles, token);
            }

            // A null result is passed on as null. An invalid copy is returned so the caller can
            // still see where it was made.
            if (newProject == null || !newProject.valid)
            {
                VRCLibLogger.LogError("Could not migrate project " + project.Name + " - failed at 'MigrateLegacyProject'.");
                return newProject;
            }
            
            // The base package is always added as a git package from the official repo's URL. Its
            // manifest is looked up by id in the official repo.
            VRCPackageManifest baseManifest = Core.Repos.Official.GetPackage("com.weldaria.base");
            newProject.AddGitPackage("com.weldaria.base", baseManifest.url);
            var secondaryCommand = "";
            // Adds the matching SDK package and picks the editor method that the batch run
            // executes after import.
            switch (existingProjectType)
            {
                case ProjectSDKType.LegacySDK3Avatar:
                    VRCPackageManifest avatarManifest = Core.Repos.Official.GetPackage("com.weldaria.avatars");
                    newProject.AddGitPackage("com.weldaria.avatars", avatarManifest.url);
                    secondaryCommand = "VRC.SDK3A.Editor.SDK3AImportFix.Run";
                    break;
                case ProjectSDKType.LegacySDK3World:
                    VRCPackageManifest worldManifest = Core.Repos.Official.GetPackage("com.weldaria.worlds");
                    newProject.AddGitPackage("com.weldaria.worlds", worldManifest.url);
                    secondaryCommand = "VRC.SDK3.Editor.SDK3ImportFix.Run";
                    break;
                // Not reached in practice, because only the two legacy kinds pass the migratable
                // check above.
                default:
                    VRCLibLogger.LogError("Trying to Migrate unsupported project, you should not have gotten this far! Please report to WeldaRia in a Canny.");
                    break;
            }

            // `AddVPMPackage` also adds any dependencies of each package that the project does not
            // already have.
            foreach (var p in packagesToImport)
            {
                newProject.AddVPMPackage(p);
            }

            // `MakeUnityAsyncProcess` appends flags so the editor runs this method, quits, and
            // writes its log to standard output, which is captured below.
            var args = "-projectPath \"" + newProject.Path + "\" -executeMethod " + secondaryCommand;
            VRCLibLogger.LogInfo("Project is prepared. Now opening up Unity to process new assets");
            var output = await MakeUnityAsyncProcess(args, Settings.Load().pathToUnityExe);
            // Null means no editor was found. The project is marked invalid even though its files
            // were already changed.
            if (output == null)
            {
                newProject.valid = false;
                return newProject;
            }

            // On exit code 0, stdout is saved inside the new project. Stderr gets its own file
            // only when it is non-empty.
            if (output.ExitCode.Equals(0))
            {
                File.WriteAllText(System.IO.Path.Combine(newProject.Path, "migration-log.txt"), output.StdOut);
                if (output.StdErr.Length > 0)
                {
                    File.WriteAllText(System.IO.Path.Combine(newProject.Path, "migration-log-error.txt"), output.StdErr);
                }

                return newProject;
            }

            // On failure, the log goes to the logger's directory under the original project's
            // name, not into the project.
            var outputFileName = System.IO.Path.Combine(VRCLibLogger.LogDir, project.Name + "-migration.txt");
            File.WriteAllText(outputFileName, output.StdOut);
            VRCLibLogger.LogError($"Could not migrate {project.Name}, Exit Code from Unity was {output.ExitCode}. Logs written to {outputFileName}");
            newProject.valid = false;
            return newProject;
        }

        /// <summary>
        /// True only for LegacySDK3Avatar and LegacySDK3World.
        /// </summary>
        public static bool ProjectTypeCanBeMigrated(ProjectSDKType t)
        {
            return _migratableTypes.Contains(t);
        }
        
        /// <summary>
        /// True for every kind except Unknown and LegacySDK2.
        /// </summary>
        public static bool ProjectTypeShouldBeAdded(ProjectSDKType t)
        {
            return _migratableTypes.Contains(t) || _manageableTypes.Contains(t);
        }

        /// <summary>
        /// Returns null when no editor is installed. Otherwise it runs the editor with redirected
        /// stdout and stderr, taking the executable path from loaded settings, and returns the
        /// helper's result with its exit code and output.
        /// </summary>
        public static async Task<ProcessAsyncHelper.Result> MakeUnityAsyncProcess(string args, string pathToUnityExe, Action<object, CustomDataReceivedEventArgs> logCallback = null)
        {
            if (!UnityEditorList.UnityIsInstalled())
            {
                VRCLibLogger.Log.Error("Cannot find Unity Editor, so cannot open the project.");
                return null;
            }

            var logArgs = "-accept-apiupdate -quit -logFile -"; // Need to use hard codes here because can't overwrite output
            args += " " + logArgs;
            var psi = new ProcessStartInfo
            {
                FileName = Settings.Load().pathToUnityExe,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // `logCallback` goes to the helper, so output can be streamed while the run goes on,
            // as well as being collected in the result.
            var asyncOperation = ProcessAsyncHelper.RunAsync(psi, logCallback);
            await asyncOperation;
            return asyncOperation.Result;
        }

        /// <summary>
        /// Sends one received output line to the info log. Its signature matches the callback
        /// parameter of `MakeUnityAsyncProcess`.
        /// </summary>
        private static void LogCallback(object sender, CustomDataReceivedEventArgs eventArgs)
        {
            VRCLibLogger.LogInfo(eventArgs.Data);
        }
        
        /// <summary>
        /// Deletes the queued folders, then the queued files, under the project root, checking for
        /// cancellation before each entry. Cancelling partway leaves the earlier deletions done. It
        /// returns the same instance on success and null on cancellation or missing settings
        /// template.
        /// </summary>
        private static async Task<UnityProject> PrepareProjectMigrateWithoutCopy(UnityProject project, List<string> deleteFolders, List<string> deleteFiles, CancellationToken token)
        {
            var projectSdkType = project.GetSDKType();
            foreach (var folder in deleteFolders)
            {
                if (token.IsCancellationRequested)
                {
                    VRCLibLogger.LogWarning("Migration Cancelled");
                    return null;
                }

                var fullPath = System.IO.Path.Combine(project.Path, folder);
                // Folder entries that are not directories are skipped. This covers file keys
                // queued as folders and entries already removed with a parent.
                if (!Directory.Exists(fullPath)) continue;
                VRCLibLogger.LogInfo("Deleting " + folder + " and folders it contains.");
                // Recursive delete on a worker thread, awaited one entry at a time.
                await Task.Run(() => Directory.Delete(fullPath, true));
            }

            foreach (var file in deleteFiles)
            {
                if (token.IsCancellationRequested)
                {
                    VRCLibLogger.LogWarning("Migration Cancelled");
                    return null;
                }

                var fullPath = System.IO.Path.Combine(project.Path, file);
                // File entries that are missing or are directories are skipped.
                if (!File.Exists(fullPath)) continue;
                VRCLibLogger.LogInfo("Deleting " + file);
                await Task.Run(() => File.Delete(fullPath));
            }

            // The SDK kind is read before the deletions, which remove the folders it is detected by.
            if (!UpdateProjectSettings(project.Path, projectSdkType))
            {
                return null;
            }

            return project;
        }
        
        /// <summary>
        /// Copies the project to a new sibling folder while excluding the queued paths, then writes
        /// settings into the copy. The exclusion list is changed in place.
        /// </summary>
        private static async Task<UnityProject> MigrateLegacyProject(UnityProject project, List<string> excludedPaths, List<string> excludedFiles, CancellationToken token)
        {
            // Copy contents of project folder to a new project
            string dir = Directory.GetParent(project.Path)?.FullName;
            // Named after the source folder, so MyWorld becomes MyWorld-Migrated next to it.
            string destDirectory = System.IO.Path.Combine(dir, project.Name + "-Migrated");
            string baseName = destDirectory;
            var i = 2;
            // If MyWorld-Migrated exists, it tries MyWorld-Migrated-2, then -3, and so on until a
            // name is free.
            while (Directory.Exists(destDirectory))
            {
                destDirectory = $"{baseName}-{i}";
                i++;
            }

            // Library is the editor's generated cache folder and is left out of the copy.
            excludedPaths.Add("Library");
            // Folder entries become absolute paths under the source root before the file entries
            // are appended.
            for (int index = 0; index < excludedPaths.Count; ++index)
            {
                excludedPaths[index] = System.IO.Path.Combine(project.Path, excludedPaths[index]);
            }
            excludedPaths.AddRange(excludedFiles);
            
            VRCLibLogger.LogInfo("Copying " + project.Path + " to " + destDirectory);

            await Task.Run(() => Core.Utilities.DirectoryCopy(project.Path, destDirectory, true, excludedPaths, true, token));
            // The kind is read from the source project, which still has the folders that
            // `GetSDKType` detects.
            if (!UpdateProjectSettings(destDirectory, project.GetSDKType()))
            {
                return null;
            }

            // Cancellation here returns null, and the copied folder is left on disk.
            if (token.IsCancellationRequested)
            {
                VRCLibLogger.LogWarning("Migration Cancelled");
                return null;
            }
            
            // The copy is valid only if it passes the Unity project folder check.
            return new UnityProject(destDirectory);
        }

        /// <summary>
        /// Returns false only when the EditorSettings template is missing. An existing
        /// EditorSettings.asset in the target is always overwritten.
        /// </summary>
        private static bool UpdateProjectSettings(string destDirectory, ProjectSDKType projectSdkType)
        {
            // Copy EditorSettings from SDK templates, required for platform switch
            string editorSettings = System.IO.Path.Combine("ProjectSettings", "EditorSettings.asset");
            var editorSettingsPath = System.IO.Path.Combine(destDirectory, editorSettings);
            string editorSettingsTemplate;
            // Legacy and package kinds share the Avatar or World template. Starter, LegacySDK2 and
            // Unknown use Base.
            switch (projectSdkType)
            {
                case ProjectSDKType.LegacySDK3Avatar:
                case ProjectSDKType.Avatar:
                    editorSettingsTemplate = System.IO.Path.Combine(Templates.OfficialTemplatePath, "Avatar", editorSettings);
                    break;
                case ProjectSDKType.LegacySDK3World:
                case ProjectSDKType.World:
                    editorSettingsTemplate = System.IO.Path.Combine(Templates.OfficialTemplatePath, "World", editorSettings);
                    break;
                default:
                    editorSettingsTemplate = System.IO.Path.Combine(Templates.OfficialTemplatePath, "Base", editorSettings);
                    break;
                
            }
            
            if (!File.Exists(editorSettingsTemplate))
            {
                VRCLibLogger.LogError("Cannot find source EditorSettings to copy at " + editorSettingsTemplate);
                return false;
            }
            
            // Creates ProjectSettings if needed so the copy can't fail on a missing folder.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(editorSettingsPath));
            File.Copy(editorSettingsTemplate, editorSettingsPath, true);

            var packageManifestPath = System.IO.Path.Combine(destDirectory, "Packages", "manifest.json");
            if (!File.Exists(packageManifestPath))
            {
                // An existing manifest.json is never replaced.
                string packageManifestTemplatePath = System.IO.Path.Combine(Templates.OfficialTemplatePath, "Base", "Packages", "manifest.json");
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(packageManifestPath));
                // Copies without overwrite. A missing Base manifest template throws here instead
                // of returning false.
                File.Copy(packageManifestTemplatePath, packageManifestPath);
            }

            return true;
        }

        /// <summary>
        /// Lists all files below path except those whose full path contains any excluded string as
        /// a substring. Excluding Library therefore also drops Assets/MyLibrary/x.cs.
        /// </summary>
        private static IEnumerable<string> WalkFiles(string path, List<string> excludedPaths)
        {
            return Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Where(s => excludedPaths.All(ext => !s.Contains(ext)));
        }

        /// <summary>
        /// Installed packages are checked first, in the order worlds, avatars, base, so a project
        /// with both SDK packages reports World. Only after that is the Assets layout read. The
        /// first folder check wins over the DLL checks, so a project that has both reports
        /// LegacySDK3World.
        /// </summary>
        public ProjectSDKType GetSDKType()
        {
            if (Provider.HasPackage("com.weldaria.worlds")) return ProjectSDKType.World;
            if (Provider.HasPackage("com.weldaria.avatars")) return ProjectSDKType.Avatar;
            if (Provider.HasPackage("com.weldaria.base")) return ProjectSDKType.Starter;
            var assetsPath = System.IO.Path.Combine(_path, "Assets");
            if (!Directory.Exists(assetsPath)) return ProjectSDKType.Unknown;
            if (Directory.Exists(System.IO.Path.Combine(assetsPath, "Udon")))
                return ProjectSDKType.LegacySDK3World;
            var sdkdir = System.IO.Path.Combine(assetsPath, "VRCSDK", "Plugins");
            if (!Directory.Exists(sdkdir)) return ProjectSDKType.Unknown;
            // Only DLLs directly in the Plugins folder are listed. The avatar DLL is checked
            // before the SDK2 one.
            var sdkdlls = Directory.GetFiles(sdkdir, "*.dll");
            if (sdkdlls.Any(dll => dll.Contains("VRCSDK3A.dll"))) return ProjectSDKType.LegacySDK3Avatar;
            if (sdkdlls.Any(dll => dll.Contains("VRCSDK2.dll"))) return ProjectSDKType.LegacySDK2;
            return ProjectSDKType.Unknown;
        }

        /// <summary>
        /// Returns false for folders that are not Unity projects, instead of calling `GetSDKType`
        /// on null providers.
        /// </summary>
        public static bool IsPreUPMProject(string path)
        {
            var proj = new UnityProject(path);
            return proj.valid && proj.IsPreUPMProject();
        }

        /// <summary>
        /// True for the three legacy kinds, false for Unknown and the package kinds.
        /// </summary>
        public bool IsPreUPMProject()
        {
            switch (GetSDKType())
            {
                case ProjectSDKType.LegacySDK2:
                case ProjectSDKType.LegacySDK3Avatar:
                case ProjectSDKType.LegacySDK3World: return true;
            }

            return false;
        }

        /// <summary>
        /// A package with `localPath` is added as local from the folder containing that path.
        /// Otherwise it needs a URL, or it logs a warning and adds nothing, dependencies included.
        /// Missing dependencies are added as git packages before the package itself.
        /// </summary>
        public void AddVPMPackage(VRCPackageManifest manifest)
        {
            var isLocal = false;
            if (string.IsNullOrEmpty(manifest.localPath))
            {
                if (string.IsNullOrEmpty(manifest.Url))
                {
                    VRCLibLogger.LogWarning("Can't add remote package " + manifest.Id + " which doesn't have a url");
                    return;
                }
            }
            else
            {
                isLocal = true;
            }

            VRCLibLogger.LogInfo("Adding Package " + manifest.Id + ", version " + manifest.version);

            var dependencies = new List<(string, string)>();

            // Union compares key/value pairs, so the same key with two different values is added
            // twice.
            var allDependencies = (manifest.GitDependencies ?? new Dictionary<string, string>()).Union(manifest.Dependencies ?? new Dictionary<string, string>());
            // `Union` never returns null, so this check always passes.
            if (allDependencies != null)
            {
                foreach (var dependency in allDependencies)
                {
                    // Dependencies already in the project are skipped. For the rest, the
                    // dictionary value is passed as the git URL.
                    if (!Provider.HasPackage(dependency.Key))
                    {
                        dependencies.Add((dependency.Key, dependency.Value));
                    }
                }
            }

            foreach (var dependency in dependencies)
            {
                VRCLibLogger.LogInfo("Adding Dependency " + dependency.Item1);
                AddGitPackage(dependency.Item1, dependency.Item2);
            }
            
            if (!isLocal)
            {
                AddGitPackage(manifest.Id, manifest.Url);
            }
            else
            {
                AddLocalPackage(manifest.Id, System.IO.Path.GetDirectoryName(manifest.localPath));
            }
        }

        /// <summary>
        /// Forwards to the provider, so it needs a valid project.
        /// </summary>
        public void AddGitPackage(string id, string url)
        {
            _provider.AddGitPackage(id, url);
        }

        public void AddLocalPackage(string id, string path)
        {
            _provider.AddLocalPackage(id, path);
        }

        public void AddUnityPackage(string id, string version)
        {
            _provider.AddGitPackage(id, version);
        }

        /// <summary>
        /// Refuses removal when any repo lists, for an installed package's id, any version whose
        /// dependencies or git dependencies contain id. It logs the dependent package and returns
        /// false. Otherwise it returns the provider's result.
        /// </summary>
        public bool RemoveGitPackage(string id)
        {
            VRCLibLogger.LogInfo("UnityProject removing git package " + id + " at " + DateTime.Now.ToShortTimeString());
            List<VRCPackageManifest> packages = new List<VRCPackageManifest>();
            // Gathers every listed version from every repo, not only the latest ones.
            foreach (var r in Core.Repos.GetAll)
            {
                packages.AddRange(r.GetAll());
            }
            foreach (var package in _provider.GetAll())
            {
                try
                {
                    // Every version that the repos list is checked. A package that no repo lists
                    // is a local package and is skipped.
                    if (packages.Where(p => p.Id == package.Id).Any(latest =>
                        (latest.dependencies != null && latest.dependencies.ContainsKey(id)) ||
                        (latest.gitDependencies != null && latest.gitDependencies.ContainsKey(id))))
                    {
                        VRCLibLogger.LogError("Could not remove " + id + " due to it being a dependency of " +
                                              package.name);
                        return false;
                    }
                } catch (Exception) {}
            }
            var result = _provider.RemoveGitPackage(id);
            return result;
        }

        /// <summary>
        /// Drops the lock entry before adding again, so the git package is resolved afresh instead
        /// of staying at its locked revision.
        /// </summary>
        public void UpdateGitPackage(IVRCPackage package)
        {
            _lockProvider.RemovePackage(package);
            AddGitPackage(package.Id, package.Url);
        }

        public bool HasPackage(string id)
        {
            // Returns false on an invalid project instead of dereferencing the null provider.
            if (_provider == null) return false;
            return _provider.HasPackage(id);
        }

        public static UnityProject MakeBareProject(string path)
        {
            // Creates with quit and wait set, so the editor makes the project and exits before the
            // wrapper is built. No template is used, and the editor path comes from settings.
            CreateProject(path, null, null, true, true);
            return new UnityProject(path);
        }

        public bool OpenProject()
        {
            return OpenProject(Path);
        }

        /// <summary>
        /// Returns false if the folder is not a project or no editor is found. Otherwise it starts
        /// the editor without waiting. Disposing the Process object only releases the handle, and
        /// the started editor keeps running.
        /// </summary>
        public static bool OpenProject(string path)
        {
            if (!Core.Utilities.FolderIsUnityProject(path)) return false;
            using Process p = MakeNewUnityProcess();
            if (p == null)
            {
                return false;
            }
            p.StartInfo.Arguments = "-projectPath \"" + path + "\"";
            p.Start();
            return true;
        }

        /// <summary>
        /// Reads the editor's version and checks it against `Settings.AllowedUnityVersions`. On
        /// Windows this is the product version cut at the last underscore, on macOS the bundle
        /// plist's CFBundleVersion. Linux always returns true, and any other platform returns
        /// false.
        /// </summary>
        public static bool PathIsValidUnityVersion(string path)
        {
            if (!File.Exists(path)) return false;
            string s = "";
            var os = Core.Utilities.OperatingSystem;

            if (os.IsWindows())
            {
                var fileversioninfo = FileVersionInfo.GetVersionInfo(path);
                if (fileversioninfo.ProductVersion == null) return false;
                var versionstring = fileversioninfo.ProductVersion;

                if (versionstring.Contains('_')) // Some oculus builds have extra underscores, break this off even though we don't need it for this purpose
                {
                    // For example, 2019.4.31f1_abc becomes 2019.4.31f1.
                    s = versionstring.Substring(0, versionstring.LastIndexOf('_'));
                }
            }
            else if (os.IsMacOS())
            {
                var contentsInfo = Core.Utilities.GetPlistForMacApp(path);
                if (string.IsNullOrWhiteSpace(contentsInfo))
                {
                    VRCLibLogger.LogError("Could not get plist from " + path);
                    return false;
                }

                try
                {
                    // A parse failure is logged and leaves s blank, so the method returns false
                    // below.
                    var dictionary = (Claunia.PropertyList.NSDictionary) Claunia.PropertyList.PropertyListParser.Parse(new FileInfo(contentsInfo));
                    s = dictionary.ObjectForKey("CFBundleVersion").ToString();
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogError(e.StackTrace);
                }
            }
            else if (os.IsLinux())
            {
                VRCLibLogger.LogInfo("VPM Doesn't know how to look at Linux executables for version yet, so just returning true for PathIsValidUnityVersion("+path+")");
                return true;
            }
            
            if (string.IsNullOrWhiteSpace(s)) return false;
            return File.Exists(path) && Settings.AllowedUnityVersions.Contains(s);
        }

        /// <summary>
        /// Checks only that the file exists, not its version.
        /// </summary>
        public static bool CheckUnityProcessPath(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Returns an unstarted process, or null when no editor is installed. Callers set
        /// `Arguments` and call `Start`. The path defaults to the one in saved settings, and the
        /// window is hidden.
        /// </summary>
        public static Process MakeNewUnityProcess(string pathToUnityExe = null)
        {
            if (!UnityEditorList.UnityIsInstalled())
            {
                VRCLibLogger.Log.Error("Cannot find Unity Editor, so cannot open or create the project.");
                return null;
            }
            if (pathToUnityExe == null)
            {
                pathToUnityExe = Settings.Load().pathToUnityExe;
            }
            
            return new Process
            {
                StartInfo =
                {
                    FileName = pathToUnityExe,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };
        }

        /// <summary>
        /// Reads the .meta file next to path and compares its GUID. It returns false when there is
        /// no meta file or the GUIDs differ. An empty expected GUID returns true without reading
        /// any file.
        /// </summary>
        private static bool FileGuidMatches(String path, String guid)
        {
            if (guid.Equals(""))
            {
                return true;
            }

            var p = path + ".meta";
            var meta = MetaFile.GetMetaFileAtPath(p);
            if (meta == null)
            {
                return false;
            }

            if (meta.guid.Equals(guid)) 
            {
                return true;
            }
            VRCLibLogger.LogInfo("Returning false, found no matching guid");
            return false;
        }

        /// <summary>
        /// Create a new VRC SDK3 project
        /// </summary>
        /// <param name="targetDir">the new project folder, the folder should either not exist or be empty</param>
        /// <param name="pathToUnityExe">path to the Unity executable</param>
        /// <param name="templatePath">optional, folderpath to a Unity project that will serve as a template for the new project</param>
        /// <param name="quitAfterCreate">can be used to create a project without booting unity (not useful for VRC projects as unity must boot to set up project correctly)</param>
        /// <param name="waitForExit">wait for unity to close until returning to caller</param>
        /// <returns>true if process was booted up correctly</returns>
        public static bool CreateProject(string targetDir, string pathToUnityExe = null, string templatePath = null, bool quitAfterCreate = false, bool waitForExit = false)
        {
            // Only a non-null template path is checked, and it must exist as a folder.
            if (templatePath != null && !Directory.Exists(templatePath))
            {
                VRCLibLogger.Log.Error("Cannot find template path " + templatePath);
                return false;
            }

            try
            {
                // The target folder is created before the editor starts.
                Directory.CreateDirectory(targetDir);
                var templatePathArgs = templatePath == null ? "" : " -cloneFromTemplate \"" + templatePath + "\"";
                var quitAfterCreateArg = quitAfterCreate ? " -quit" : "";
                
                using Process p = MakeNewUnityProcess(pathToUnityExe);
                if (p == null)
                {
                    return false;
                }
                
                // For example, with a template and quit set, this yields -createProject "C:\x"
                // -cloneFromTemplate "T" -quit.
                p.StartInfo.Arguments = "-createProject \"" + System.IO.Path.GetFullPath(targetDir) + "\"" + templatePathArgs + quitAfterCreateArg;
                p.Start();
                // With waitForExit set, this blocks until the editor exits, whatever its exit
                // code. Both branches return true once the process has started.
                if (waitForExit)
                {
                    p.WaitForExit();
                    return true;
                }
                
                return true;
            }
            catch (Exception e)
            {
                // On any exception, the target folder is removed if it exists, the message is
                // logged, and the method returns false.
                if (Directory.Exists(targetDir))
                {
                    Directory.Delete(targetDir);
                }
                
                VRCLibLogger.LogError(e.Message);
                return false;
            }
        }
    }
}
