/*
 * Finds, migrates and changes the packages of one Unity project folder. The constructor checks the
 * folder, and RefreshProviders builds three package providers over it: UPM, lock file and VPM.
 * GetSDKType classifies the project from those providers, the VPM manifest and the Assets layout.
 * Migration entry points use that type to gather a PendingProjectChanges, optionally copy the
 * project, and pass the changes to ApplyPendingChanges. ApplyPendingChanges deletes files and
 * folders, then removes and adds VPM and UPM packages. AddVPMPackage resolves dependencies,
 * extracts archives into Packages, rolls back on failure, and records results in the VPM manifest
 * before applying each package's own legacy cleanup.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SemanticVersioning;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using Version = SemanticVersioning.Version;
using Range = SemanticVersioning.Range;

namespace VRC.PackageManagement.Core.Types
{
    public class UnityProject
    {
        /// <summary>
        /// The three providers are built together in RefreshProviders from _path and stay null when
        /// the constructor finds no Unity project, so members that use them directly expect a valid
        /// instance.
        /// </summary>
        private UnityProjectVPMProvider _vpmProvider;
        private UnityProjectPackageProvider _provider;
        private Providers.UnityProjectPackageLockProvider _lockProvider;

        /// <summary>
        /// Set only when the folder passes the Unity project check; on an invalid instance it stays
        /// null and the derived path properties cannot be used.
        /// </summary>
        private string _path;

        /// <summary>
        /// Callers must check this after construction, since the constructor returns early instead
        /// of throwing when the folder is not a Unity project.
        /// </summary>
        public bool valid = false;

        /// <summary>
        /// Collects the work that ApplyPendingChanges performs, in the order folders, files, VPM
        /// removals, VPM imports, UPM removals, UPM imports; removal paths are relative to the
        /// project root.
        /// </summary>
        public class PendingProjectChanges
        {
            public List<IVRCPackage> packagesToImport;
            public List<string> foldersToRemove;
            public List<string> filesToRemove;
            /// <summary>
            /// Unlike the other package lists this holds ids, because ApplyPendingChanges looks
            /// each one up in the locked section of the VPM manifest before removing it.
            /// </summary>
            public List<string> packagesToRemove;
            public List<IVRCPackage> upmPackagesToRemove;
            public List<IVRCPackage> upmPackagesToImport;

            public PendingProjectChanges()
            {
                packagesToImport = new List<IVRCPackage>();
                foldersToRemove = new List<string>();
                filesToRemove = new List<string>();
                packagesToRemove = new List<string>();
                upmPackagesToRemove = new List<IVRCPackage>();
                upmPackagesToImport = new List<IVRCPackage>();
            }

            /// <summary>
            /// Merges another change set into this one list by list through AddDistinct, so changes
            /// gathered for several packages can be applied in one ApplyPendingChanges call.
            /// </summary>
            public void Add(PendingProjectChanges changes)
            {
                packagesToImport.AddDistinct(changes.packagesToImport);
                filesToRemove.AddDistinct(changes.filesToRemove);
                foldersToRemove.AddDistinct(changes.foldersToRemove);
                packagesToRemove.AddDistinct(changes.packagesToRemove);
                upmPackagesToRemove.AddDistinct(changes.upmPackagesToRemove);
                upmPackagesToImport.AddDistinct(changes.upmPackagesToImport);
            }
        }

        /// <summary>
        /// The Legacy values come from the Assets folder layout, the Git values from packages the
        /// UPM provider reports, and the VPM values from the VPM provider or manifest dependencies;
        /// see GetSDKType for the order of checks.
        /// </summary>
        [Serializable]
        public enum ProjectSDKType
        {
            Unknown,
            LegacySDK2,
            LegacySDK3World,
            LegacySDK3Avatar,
            WorldGit,
            AvatarGit,
            StarterGit,
            WorldVPM,
            AvatarVPM,
            StarterVPM
        }

        /// <summary>
        /// Types accepted by MigrateLegacyProject; Unknown is included, and
        /// GetChangesForLegacyProject gives it the base package.
        /// </summary>
        private static readonly HashSet<ProjectSDKType> _migratableTypes = new HashSet<ProjectSDKType>()
        {
            ProjectSDKType.LegacySDK3Avatar,
            ProjectSDKType.LegacySDK3World,
            ProjectSDKType.Unknown,
        };

        /// <summary>
        /// Types that already use packages; ProjectTypeShouldBeAdded accepts these together with
        /// the migratable ones.
        /// </summary>
        private static readonly HashSet<ProjectSDKType> _manageableTypes = new HashSet<ProjectSDKType>()
        {
            ProjectSDKType.AvatarGit,
            ProjectSDKType.StarterGit,
            ProjectSDKType.WorldGit,

            ProjectSDKType.AvatarVPM,
            ProjectSDKType.StarterVPM,
            ProjectSDKType.WorldVPM,
        };

        /// <summary>
        /// Only VPM projects can take the 2019 to 2022 upgrade; other types must go through
        /// MigrateLegacyProject first.
        /// </summary>
        private static readonly HashSet<ProjectSDKType> _migratableVersionTypes = new HashSet<ProjectSDKType>()
        {
            ProjectSDKType.AvatarVPM,
            ProjectSDKType.WorldVPM,
            ProjectSDKType.StarterVPM,
        };

        /// <summary>
        /// Prefixes matched with StartsWith against the editor version, so "2019.4.31f1" qualifies
        /// and "2022.3.6f1" does not.
        /// </summary>
        private static readonly HashSet<string> _migratableVersions = new HashSet<string>()
        {
            "2019",
        };

        /// <summary>
        /// Removed during the 2019 to 2022 migration when the VPM provider has them; the project's
        /// own SDK package is also in packagesToImport, so the removal runs first and the 2022
        /// build is then added.
        /// </summary>
        private static readonly HashSet<string> _unity2019To2022PackagesToRemove = new HashSet<string>()
        {
            "com.weldaria.worlds",
            "com.weldaria.avatars",
            "com.weldaria.base",
        };
        /// <summary>
        /// UPM packages removed through the UPM provider during the 2019 to 2022 migration, when
        /// the provider reports them.
        /// </summary>
        private static readonly HashSet<string> _unity2019To2022UpmPackagesToRemove = new HashSet<string>()
        {
            "com.unity.xr.oculus.standalone",
            "com.unity.xr.openvr.standalone",
        };

        /// <summary>
        /// Empty, so the import loop in TryGetChangesFor2019To2022Migration currently adds nothing.
        /// </summary>
        private static readonly HashSet<string> _unity2019To2022UpmPackagesToImport = new HashSet<string>()
        {
        };

        /// <summary>
        /// Exact strings rejected by CheckRemovalPathValidity after trimming, as a check beside its
        /// rooted and ".." tests.
        /// </summary>
        private static readonly string[] ProhibitedRemovalPaths =
        {
            ".",
            ".\\",
            "..\\",
            "..",
        };

        /// <summary>
        /// Shared by every backup; IsUnicodeText marks zip entry names as Unicode so non-ASCII file
        /// names keep their characters.
        /// </summary>
        private static ZipEntryFactory _zipEntryFactory = new ZipEntryFactory()
        {
            IsUnicodeText = true
        };

        /// <summary>
        /// Static, so one source is shared by all instances; Migrate2019ProjectTo2022 replaces it
        /// at the start of each run and CancelUnityVersionMigration cancels whichever source is
        /// current.
        /// </summary>
        public static CancellationTokenSource UnityVersionMigrationCancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Matches the names RemoveVPMPackage gives to files it renames, such as
        /// ".__old_ab12-cd34__Script.cs"; a later removal deletes those files instead of moving
        /// them again.
        /// </summary>
        private readonly Regex _oldFileRegex = new Regex(@"\.__old_[a-zA-Z0-9-]+__.+");

        public UnityProjectPackageProvider Provider
        {
            get => _provider;
        }

        public UnityProjectVPMProvider VPMProvider
        {
            get => _vpmProvider;
        }

        public string Path
        {
            get => _path;
        }

        public string AssetsPath
        {
            get => System.IO.Path.Combine(Path, "Assets");
        }

        public string ProjectSettingsPath
        {
            get => System.IO.Path.Combine(Path, "ProjectSettings");
        }

        public string PackageLockPath
        {
            // Delegates to the lock provider, so it is only usable once RefreshProviders has run
            // on a valid project.
            get => _lockProvider.GetManifestPath();
        }

        public string Name
        {
            // The last folder segment of the project path, so "C:\Projects\MyWorld" gives
            // "MyWorld"; copies and backup archives are named from it.
            get => new DirectoryInfo(Path).Name;
        }

        /// <summary>
        /// An invalid folder leaves valid false, _path null and no providers; a valid one stores
        /// the path and builds the providers at once.
        /// </summary>
        public UnityProject(
            string path)
        {
            if (!Utilities.FolderIsUnityProject(path))
            {
                return;
            }

            valid = true;

            _path = path;
            RefreshProviders();
        }

        /// <summary>
        /// Turns a legacy or unknown project into a VPM project, either in place or in a
        /// "-Migrated" copy. Both paths return null when the folder is not a project or its type is
        /// not migratable. After the copy or the settings update, the gathered changes are applied
        /// with the Unity version ignored and each package's own version forced. Then two input
        /// system settings are rewritten. A failure in ApplyPendingChanges or the settings rewrite
        /// does not stop the method; only the final valid check decides between the project and
        /// null.
        /// </summary>
        public static async Task<UnityProject?> MigrateLegacyProject(string path, bool inPlace = false, CancellationToken token = default)
        {
            var startTime = DateTime.Now;
            VRCLibLogger.LogInfo($"Starting at {startTime}");
            UnityProject? legacyProject = new UnityProject(path);

            if (!legacyProject.valid)
            {
                return null;
            }

            var originalProjectType = legacyProject.GetSDKType();
            if (!ProjectTypeCanBeMigrated(originalProjectType))
            {
                VRCLibLogger.LogError($"Cannot migrate project type {originalProjectType} to new Project");
                return null;
            }

            // Gathered before any copy, so the copy step can leave out the folders and files that
            // the change set would delete anyway.
            var changes = legacyProject.GetChangesForLegacyProject();

            UnityProject? newProject;
            if (inPlace)
            {
                VRCLibLogger.LogInfo($"Preparing In-Place Migration for {legacyProject.Name}");
                // The in-place path only swaps in the template EditorSettings and ensures a
                // manifest; if that fails, newProject is null and the error below is logged.
                var updated = UpdateProjectSettings(legacyProject.Path, legacyProject.GetSDKType());
                newProject = updated ? legacyProject : null;
            }
            else
            {
                VRCLibLogger.LogInfo($"Preparing Copy of {legacyProject.Name} for Migration");
                // The private overload copies the project, updates settings on the copy and
                // returns a fresh instance for it; it also appends to the two lists passed in
                // here.
                newProject = MigrateLegacyProject(legacyProject, changes.foldersToRemove, changes.filesToRemove, token);
            }

            if (newProject == null || !newProject!.valid)
            {
                VRCLibLogger.LogError($"Could not migrate project {legacyProject.Name} - failed at \'MigrateLegacyProject\'.");
                return newProject;
            }

            // Ignoring the Unity version lets packages resolve without filtering by the project's
            // editor version, and forcing versions makes each import prefer exactly the version
            // chosen in GetChangesForLegacyProject.
            newProject.ApplyPendingChanges(changes, default, true, true);

            // Needed to disable obsolete C# backend input handler warning. user will have to restart editor for changes to take effect
            if (UpdateProjectSettingsAsset(newProject.Path, new Dictionary<string,string>()
            {
                {"enableNativePlatformBackendsForNewInputSystem", "1"},
                {"disableOldInputManagerSupport", "0"}
            }))
            {
                VRCLibLogger.LogInfo("Updated Input Settings for new Project");
            }
            else
            {
                VRCLibLogger.LogWarning("Could not update Input Settings for new Project");
            }

            if (newProject.valid)
            {
                VRCLibLogger.LogInfo($"Successfully Migrated {newProject.Name}");
                return newProject;
            }

            VRCLibLogger.LogError(
                $"Hm, new Project isn't valid");
            return null;
        }

        /// <summary>
        /// True until Cancel is called on the current source; a new, uncancelled source is created
        /// at the start of each 2019 to 2022 migration.
        /// </summary>
        public static bool IsUnityVersionMigrationRunning()
        {
            return UnityVersionMigrationCancellationSource != null && !UnityVersionMigrationCancellationSource.IsCancellationRequested;
        }

        /// <summary>
        /// Cancels only the current static source; ApplyPendingChanges and the copy check its token
        /// between steps, so the work stops at the next check rather than at once.
        /// </summary>
        public static void CancelUnityVersionMigration()
        {
            UnityVersionMigrationCancellationSource?.Cancel();
        }

        /// <summary>
        /// Upgrades a 2019 VPM project to 2022 packages, in place or in a copy. The project must be
        /// a VPM type, its editor version must start with a listed prefix, and the change set must
        /// resolve every package to import. In the copy case, Resolve then runs on the copy. A
        /// cancelled run returns the partly changed project, while a failed ApplyPendingChanges
        /// returns null.
        /// </summary>
        public static async Task<UnityProject?> Migrate2019ProjectTo2022(string path, bool inPlace = false)
        {
            // A fresh source per run, so a cancellation left over from an earlier migration does
            // not stop this one.
            UnityVersionMigrationCancellationSource = new CancellationTokenSource();
            var startTime = DateTime.Now;
            VRCLibLogger.LogInfo($"Starting at {startTime}");
            UnityProject project = new UnityProject(path);

            if (!project.valid)
            {
                return null;
            }

            var originalProjectType = project.GetSDKType();
            if (!ProjectTypeCanBeVersionMigrated(originalProjectType))
            {
                VRCLibLogger.LogError($"Cannot upgrade project type {originalProjectType} to new Project. Migrate to VPM first");
                return null;
            }

            // Also checks the project type again, then reads ProjectSettings/ProjectVersion.txt; a
            // missing version file makes the upgrade fail here.
            if (!ProjectVersionCanBeMigrated(project))
            {
                VRCLibLogger.LogError($"Cannot upgrade from project's current Unity version. Only supported versions are: {string.Join(", ", _migratableVersions)}");
                return null;
            }

            // Returns false when any package to import could not be found for 2022, so nothing has
            // been changed or copied at that point.
            if (!project.TryGetChangesFor2019To2022Migration(out var changes))
            {
                VRCLibLogger.LogError("Failed to get changes for 2019 to 2022 migration, aborting migration");
                return null;
            }

            UnityProject? newProject;
            if (inPlace)
            {
                VRCLibLogger.LogInfo($"Preparing In-Place Migration for {project.Name}");
                newProject = project;
            }
            else
            {
                // A new list, so the additions here and those made by CreateCopyForMigration do
                // not change changes.foldersToRemove. The four package folders listed are left out
                // of the copy.
                var excludedFoldersToRemove = new List<string>(changes.foldersToRemove)
                {
                    System.IO.Path.Combine("Packages", "com.weldaria.base"),
                    System.IO.Path.Combine("Packages", "com.weldaria.worlds"),
                    System.IO.Path.Combine("Packages", "com.weldaria.avatars"),
                    System.IO.Path.Combine("Packages", "com.weldaria.core.vpm-resolver"),
                };
                VRCLibLogger.LogInfo($"Preparing Copy of {project.Name} for Migration");
                // Uses the static source's token, so CancelUnityVersionMigration can stop the
                // copy.
                newProject = CreateCopyForMigration(project, excludedFoldersToRemove, changes.filesToRemove, UnityVersionMigrationCancellationSource.Token);
            }

            if (newProject == null || !newProject!.valid)
            {
                VRCLibLogger.LogError($"Could not migrate project {project.Name} - failed at \'MigrateLegacyProject\'.");
                return newProject;
            }

            // Returns null on cancellation or on a failed VPM removal or import; folders and files
            // deleted before that point stay deleted.
            if (!newProject.ApplyPendingChanges(changes, UnityVersionMigrationCancellationSource.Token, true, true))
            {
                return null;
            }

            // A cancellation after ApplyPendingChanges has returned true still returns the
            // project.
            if (UnityVersionMigrationCancellationSource.IsCancellationRequested)
            {
                VRCLibLogger.LogInfo("Project migration canceled");
                return newProject;
            }

            // Only the copy runs Resolve; its package folders listed above were not copied. The
            // in-place project still has its own.
            if (!inPlace)
            {
                VPMProjectManifest.Resolve(newProject.Path);
            }

            if (newProject.valid)
            {
                VRCLibLogger.LogInfo($"Successfully Migrated {newProject.Name}");
                return newProject;
            }

            VRCLibLogger.LogError("Hm, new Project isn't valid");
            return null;
        }

        /// <summary>
        /// Builds the change set for MigrateLegacyProject: one SDK package by project type plus
        /// every curated package that finds legacy files or folders in this project, all picked for
        /// Unity 2019. The legacy folder and file lists found per curated package are only used to
        /// decide whether to import it. They are not merged into changes, so foldersToRemove and
        /// filesToRemove stay empty here. AddVPMPackage later recomputes and applies that cleanup
        /// for each imported package. A null result from Repos reaches packagesToImport unchanged;
        /// ApplyPendingChanges then fails on it.
        /// </summary>
        private PendingProjectChanges GetChangesForLegacyProject()
        {
            var changes = new PendingProjectChanges();
            // Legacy projects are looked up against 2019 compatible package versions regardless of
            // the project's own editor version.
            var unityVersion = 2019;
            changes.packagesToImport.Add(Repos.GetLatestCompatiblePackage("com.weldaria.core.vpm-resolver", unityVersion));
            switch (GetSDKType())
            {
                case ProjectSDKType.LegacySDK3World:
                    VRCLibLogger.LogInfo("Migrating Legacy SDK3 World Files");
                    changes.packagesToImport.Add(Repos.GetLatestCompatiblePackage("com.weldaria.worlds", unityVersion));

                    break;
                case ProjectSDKType.LegacySDK3Avatar:
                    VRCLibLogger.LogInfo("Migrating Legacy SDK3 Avatar Files");
                    changes.packagesToImport.Add(Repos.GetLatestCompatiblePackage("com.weldaria.avatars", unityVersion));

                    break;
                case ProjectSDKType.Unknown:
                    changes.packagesToImport.Add(Repos.GetLatestCompatiblePackage("com.weldaria.base", unityVersion));

                    break;
                default:
                    VRCLibLogger.LogError($"Trying to Check Changes for an unsupported project, you should not have gotten this far! Please report to WeldaRia at https://feedback.example/issues.");
                    break;
            }

            // The cast assumes every latest curated package is a VRCPackageManifest; a null lookup
            // result passes the cast and is then rejected by GetProjectChangesForPackage.
            var curatedPackages = new List<VRCPackageManifest>();

            foreach (var keyValuePair in Repos.Curated.GetAllWithVersions())
            {
                curatedPackages.Add((VRCPackageManifest)Repos.GetLatestCompatiblePackage(keyValuePair.Key, unityVersion));
            }

            foreach (var curatedPackage in curatedPackages)
            {
                var curatedProjectChanges = GetProjectChangesForPackage(curatedPackage);

                if (curatedProjectChanges != null)
                {
                    // A curated package whose CanBeAddedTo check fails yields null and is skipped;
                    // one with no legacy leftovers is also skipped, even though it passed the
                    // check.
                    if (curatedProjectChanges.filesToRemove.Count > 0 ||
                          curatedProjectChanges.foldersToRemove.Count > 0)
                    {
                        VRCLibLogger.LogInfo(
                            $"Discovered Legacy version of {curatedPackage.displayName} in Project, will remove old files and add VPM package.");
                        changes.packagesToImport.Add(curatedPackage);
                    }
                }
            }

            // Specifically clean up slashes of folders list for use with Directory.Delete (needs them fixed)
            for (var i = 0; i < changes.foldersToRemove.Count; i++)
            {
                changes.foldersToRemove[i] = changes.foldersToRemove[i].FixFolderSlashes();
            }

            return changes;
        }

        /// <summary>
        /// Builds the change set for the 2019 to 2022 upgrade from the VPM manifest, the VPM
        /// provider and the UPM provider, always returning a new instance through the out
        /// parameter. The resolver package is only upgraded if present. The SDK package is chosen
        /// by project type, and one curated package below major version 1 is swapped for the
        /// curated build. Returns false if any chosen package is null, before the removal lists are
        /// filled, so a false result carries only imports.
        /// </summary>
        public bool TryGetChangesFor2019To2022Migration(out PendingProjectChanges pendingProjectChanges)
        {
            pendingProjectChanges = new PendingProjectChanges();

            var manifest = VPMProjectManifest.Load(Path);
            var unityVersion = 2022;

            // Only add VPM Resolver if it's already present in project
            if (VPMProvider.HasPackage("com.weldaria.core.vpm-resolver") || manifest.dependencies.ContainsKey("com.weldaria.core.vpm-resolver"))
            {
                pendingProjectChanges.packagesToImport.Add(Repos.GetLatestCompatiblePackage("com.weldaria.core.vpm-resolver", unityVersion));
            }

            // WorldVPM, AvatarVPM and Unknown are handled; StarterVPM passes the type checks of
            // Migrate2019ProjectTo2022 but falls to the default case, which only logs.
            var projectType = GetSDKType();
            switch (projectType)
            {
                // Migrate VPM SDK3 World
                case ProjectSDKType.WorldVPM:
                    // Upgrade VRC Worlds
                    VRCLibLogger.LogInfo("Migrating 2019 SDK3 World Files");
                    pendingProjectChanges.packagesToImport.Add(Repos.GetLatestCompatiblePackage("com.weldaria.worlds", unityVersion));

                    // Get AudioLink major version if found
                    int audioLinkMajorVersion = -1;
                    // If project has not been resolved yet, use project manifest, since Audiolink will only appear in dependencies
                    if (VPMProjectManifest.ResolveIsNeeded(Path))
                    {
                        // When resolve is still needed, the version comes from the manifest
                        // dependency; a value that is not a plain version fails TryParse and
                        // leaves the major at -1, so nothing is replaced.
                        if (manifest.dependencies.TryGetValue("com.llealloo.audiolink", out var audioLinkDependency)
                            && Version.TryParse(audioLinkDependency.version, out var al))
                        {
                            audioLinkMajorVersion = al.Major;
                        }
                    }
                    else
                    {
                        // In a resolved project, the installed package version is read. Major 0,
                        // such as 0.3.2, removes the installed id and imports the latest curated
                        // package in one step here, and the check below is skipped.
                        var audioLink = VPMProvider.GetPackage("com.llealloo.audiolink");
                        if (audioLink != null && Version.TryParse(audioLink.Version, out var audioLinkVersion) && audioLinkVersion.Major < 1)
                        {
                            pendingProjectChanges.packagesToRemove.Add(audioLink.Id);
                            audioLink = Repos.Curated.GetPackage("com.llealloo.audiolink");
                            pendingProjectChanges.packagesToImport.Add(audioLink);
                        }
                    }

                    // Uninstall and replace AudioLink v0 if found
                    if (audioLinkMajorVersion > -1 && audioLinkMajorVersion < 1)
                    {
                        // Reached only from the manifest branch: a parsed major of 0 schedules
                        // removal by id and import of the curated package.
                        pendingProjectChanges.packagesToRemove.Add("com.llealloo.audiolink");
                        pendingProjectChanges.packagesToImport.Add(Repos.Curated.GetPackage("com.llealloo.audiolink"));
                    }
                    break;
                // Migrate VPM SDK3 Avatar
                case ProjectSDKType.AvatarVPM:
                    VRCLibLogger.LogInfo("Migrating 2019 SDK3 Avatar Files");
                    pendingProjectChanges.packagesToImport.Add(Repos.GetLatestCompatiblePackage("com.weldaria.avatars", unityVersion));
                    break;
                case ProjectSDKType.Unknown:
                    // Default to installing starter package
                    pendingProjectChanges.packagesToImport.Add(Repos.GetLatestCompatiblePackage("com.weldaria.base", unityVersion));
                    break;
                default:
                    VRCLibLogger.LogError($"Trying to Check Changes for an unsupported project, you should not have gotten this far! Please report to WeldaRia at https://feedback.example/issues.");
                    break;
            }

            // Repos or the curated source can return null for a missing package; failing here
            // keeps ApplyPendingChanges from getting a null import.
            foreach (var package in pendingProjectChanges.packagesToImport)
            {
                if (package == null)
                {
                    VRCLibLogger.LogError("One or more packages could not be loaded");
                    return false;
                }
            }

            // Remove Integration of other SDKs into legacy project
            foreach (var package in _unity2019To2022PackagesToRemove)
            {
                // Only packages the VPM provider reports are scheduled; ApplyPendingChanges also
                // skips ids missing from the locked section.
                if (VPMProvider.HasPackage(package))
                {
                    pendingProjectChanges.packagesToRemove.Add(package);
                }
            }
            // UPM packages are stored as the provider's own objects, since RemoveUPMPackage takes
            // a package rather than an id.
            foreach (var package in _unity2019To2022UpmPackagesToRemove)
            {
                var pkg = Provider.GetPackage(package);
                if (pkg != null)
                {
                    pendingProjectChanges.upmPackagesToRemove.Add(pkg);
                }
            }
            // The as cast drops any provider result that is not a UPMPackage.
            foreach (var package in _unity2019To2022UpmPackagesToImport)
            {
                var pkg = Provider.GetPackage(package) as UPMPackage;
                if (pkg != null)
                {
                    pendingProjectChanges.upmPackagesToImport.Add(pkg);
                }
            }

            // Specifically clean up slashes of folders list for use with Directory.Delete (needs them fixed)
            for (var i = 0; i < pendingProjectChanges.foldersToRemove.Count; i++)
            {
                pendingProjectChanges.foldersToRemove[i] = pendingProjectChanges.foldersToRemove[i].FixFolderSlashes();
            }

            return true;
        }

        /// <summary>
        /// Reads the ".meta" file next to the given path. FileShare.ReadWrite lets the read succeed
        /// while another process, such as an open editor, has the file open for writing. Any
        /// failure is logged and returns string.Empty, so callers' Contains checks see no match.
        /// </summary>
        public string ReadMetaContentsNonBlocking(string path)
        {
            var metaPath = path + ".meta";
            try
            {
                using var fs = new FileStream(metaPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs);

                return reader.ReadToEnd();
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError($"Failed to read meta file at {path}: {e.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Searches every folder or file under Assets whose meta file contains the guid as a
        /// substring, and returns the first match as a path relative to the project root. Both
        /// filters run lazily. ToArray then reads every candidate's meta file, even though only the
        /// first match is used. For files, ".meta" files are excluded by extension so they are not
        /// matched against their own meta files. Returns false with path null when nothing matches.
        /// </summary>
        private bool TryFindItemByMetaGUID(string guid, bool isFolder, out string path)
        {
            path = null;

            var results = isFolder
                ? Directory.EnumerateDirectories(AssetsPath, "*", SearchOption.AllDirectories)
                    .Where(d => {
                        var metaFile = d + ".meta";
                        return File.Exists(metaFile);
                    })
                    .Where(d => {
                        var metaContent = ReadMetaContentsNonBlocking(d);
                        return metaContent.Contains(guid);
                    })
                : Directory.EnumerateFiles(AssetsPath, "*", SearchOption.AllDirectories)
                    .Where(f => {
                        var metaFile = f + ".meta";
                        return File.Exists(metaFile) && System.IO.Path.GetExtension(f) != ".meta";
                    })
                    .Where(f => {
                        var metaContent = ReadMetaContentsNonBlocking(f);
                        return metaContent.Contains(guid);
                    });

            // The pattern-matched cast never hits for a Where result, so this always materialises
            // the whole search.
            var enumerable = results as string[] ?? results.ToArray();

            if (!enumerable.Any())
            {
                return false;
            }

            // convert folder path to relative path for consistency with the rest of our metadata
            var assetsPathUri = new Uri(AssetsPath);
            // The base Uri has no trailing separator, so its last segment "Assets" is treated as a
            // file name. With Path "C:/proj", a match at "C:/proj/Assets/Foo/Bar" becomes
            // "Assets/Foo/Bar", relative to the project root as other removal paths are.
            var filePathUri = new Uri(enumerable.First());
            var relativePath = assetsPathUri.MakeRelativeUri(filePathUri);
            // Uri escapes characters such as spaces as "%20", so the relative path is unescaped
            // before its separators are switched to the platform's.
            path = Uri.UnescapeDataString(relativePath.ToString()).Replace('/', System.IO.Path.DirectorySeparatorChar);
            return true;
        }

        /// <summary>
        /// For each legacy folder and file entry (path key, guid value) in the manifest, finds what
        /// exists in this project and returns removal lists relative to the project root. An entry
        /// missing at its named path is searched for by guid under Assets. The one folder key
        /// compared below must also have a meta file containing its guid. Each found item adds its
        /// ".meta" file to the file list too. Duplicates are only checked within this call's own
        /// lists.
        /// </summary>
        private (List<string> foldersToRemove, List<string> filesToRemove) GetLegacyProjectChanges(VRCPackageManifest package)
        {
            var foldersToRemove = new List<string>();
            var filesToRemove = new List<string>();

            if (package.legacyFolders != null)
            {
                foreach (var legacyFolderPair in package.legacyFolders)
                {
                    var legacyFolder = legacyFolderPair.Key.FixFolderSlashes();
                    var pathOnDisk = System.IO.Path.Combine(Path, legacyFolder);
                    // A missing folder with no guid, or whose guid matches nothing under Assets,
                    // is skipped entirely.
                    if (!Directory.Exists(pathOnDisk))
                    {
                        VRCLibLogger.LogVerbose($"Legacy folder not found at {legacyFolder}");

                        // If we can't find the folder by name, search for it using the guid provided. This may be over engineered but it works.
                        if (string.IsNullOrWhiteSpace(legacyFolderPair.Value) ||
                            !TryFindItemByMetaGUID(legacyFolderPair.Value, true, out var foundByGuidPath)) continue;

                        VRCLibLogger.LogVerbose($"Found legacy folder {legacyFolder} by GUID at {foundByGuidPath}");
                        // The guid search result is already relative to the project root, so it
                        // replaces the manifest key and pathOnDisk is rebuilt from it.
                        legacyFolder = foundByGuidPath;
                        pathOnDisk = System.IO.Path.Combine(Path, legacyFolder);
                    }
                    // UdonSharp folders get moved matching their original folder structure, which means the path to the location is independent of UdonSharp
                    // and instead relative to the asset's source package's structure.
                    else if (!string.IsNullOrWhiteSpace(legacyFolderPair.Value) && legacyFolder == "Assets\\UdonSharp".FixFolderSlashes())
                    {
                        // This branch runs only when the named folder exists and has a guid. A
                        // folder at that path without a meta file, or with a different guid in it,
                        // is left in place, since the path alone does not identify the package.
                        if (!File.Exists($"{pathOnDisk}.meta"))
                        {
                            VRCLibLogger.LogVerbose($"Legacy folder does not have a meta file, skipping {legacyFolder}: {legacyFolderPair.Value}");
                            continue;
                        }

                        if (!ReadMetaContentsNonBlocking(pathOnDisk).Contains(legacyFolderPair.Value))
                        {
                            VRCLibLogger.LogVerbose($"Legacy folder does not match provided GUID, skipping {legacyFolder}: {legacyFolderPair.Value}");
                            continue;
                        }
                    }

                    // Two entries can lead to the same folder, for example a named key and a guid
                    // search that lands on it; the second one is only logged.
                    if (foldersToRemove.Contains(legacyFolder))
                    {
                        VRCLibLogger.LogVerbose($"Skipping removal of legacy folder as it's already scheduled for removal: {legacyFolder}");
                    }
                    else
                    {
                        VRCLibLogger.LogVerbose($"Found match for {legacyFolder}");
                        foldersToRemove.Add(legacyFolder);
                        // The meta file beside the folder goes to the file list, not the folder
                        // list. With Path "C:\p", "C:\p\Assets\Foo.meta" is stored as
                        // "Assets\Foo.meta".
                        var metaPath = pathOnDisk + ".meta";
                        if (File.Exists(metaPath))
                        {
                            VRCLibLogger.LogVerbose($"Will also remove meta {metaPath}");
                            // The meta path is stored relative to the project by cutting the
                            // "<Path>" prefix and its separator.
                            filesToRemove.Add(metaPath.Replace(Path + System.IO.Path.DirectorySeparatorChar, ""));
                        }

                    }
                }
            }

            // Same steps as for folders, without the single-folder guid check; a legacy file's
            // meta file is added to the same file list.
            if (package.legacyFiles != null)
            {
                foreach (var legacyFilePair in package.legacyFiles)
                {
                    var legacyFile = legacyFilePair.Key.FixFolderSlashes();
                    var pathOnDisk = System.IO.Path.Combine(Path, legacyFile);

                    // With no file at the named path, a non-blank guid leads to a search of all
                    // files under Assets; otherwise the entry is skipped.
                    if (!File.Exists(pathOnDisk))
                    {
                        VRCLibLogger.LogVerbose($"Legacy file not found at {legacyFile}");

                        // If we can't find the file by name, search for it using the guid provided. This may be over engineered but it works.
                        if (string.IsNullOrWhiteSpace(legacyFilePair.Value) ||
                            !TryFindItemByMetaGUID(legacyFilePair.Value, false, out var foundByGuidPath)) continue;

                        VRCLibLogger.LogVerbose($"Found legacy file {legacyFile} by GUID at {foundByGuidPath}");
                        legacyFile = foundByGuidPath;
                        pathOnDisk = System.IO.Path.Combine(Path, legacyFile);
                    }

                    // The check uses the path after any guid lookup, so a file that two entries
                    // resolve to is only listed once.
                    if (filesToRemove.Contains(legacyFile))
                    {
                        VRCLibLogger.LogVerbose($"Skipping removal of legacy file as it's already scheduled for removal: {legacyFile}");
                    }
                    else
                    {
                        VRCLibLogger.LogVerbose($"Found match for {legacyFile}");
                        filesToRemove.Add(legacyFile);
                        var metaPath = pathOnDisk + ".meta";
                        if (File.Exists(metaPath))
                        {
                            VRCLibLogger.LogVerbose($"Will also remove meta {metaPath}");
                            filesToRemove.Add(metaPath.Replace(Path + System.IO.Path.DirectorySeparatorChar, ""));
                        }
                    }
                }
            }

            return (foldersToRemove, filesToRemove);
        }

        /// <summary>
        /// Returns null for a null package or one that cannot be added to this project. Otherwise
        /// returns its legacy folder and file removals plus the ids in its legacyPackages list.
        /// AddVPMPackage and GetChangesForLegacyProject both treat null as nothing to do.
        /// </summary>
        public PendingProjectChanges? GetProjectChangesForPackage(VRCPackageManifest package)
        {
            if (package == null)
            {
                return null;
            }

            // CanBeAddedTo is applied before any disk search, so an incompatible package never
            // triggers the Assets scans.
            if (!package.CanBeAddedTo(this))
            {
                // Incompatible. Let's not add it.
                return null;
            }

            var pendingProjectChanges = new PendingProjectChanges();

            VRCLibLogger.LogInfo(
                $"Looking for Legacy Folders and Files to Remove for {package.name}");

            var (foldersToRemove, filesToRemove) = GetLegacyProjectChanges(package);

            pendingProjectChanges.foldersToRemove.AddRange(foldersToRemove);
            pendingProjectChanges.filesToRemove.AddRange(filesToRemove);

            VRCLibLogger.LogInfo(
                $"Looking for Legacy Packages to Remove for {package.name}");

            // The Where filters against the list being filled, so an id repeated in legacyPackages
            // is only added once.
            if (package.legacyPackages != null && package.legacyPackages.Count > 0)
            {
                pendingProjectChanges.packagesToRemove.AddRange(
                    package.legacyPackages.Where(legacyPackage => !pendingProjectChanges.packagesToRemove.Contains(legacyPackage)));
            }

            return pendingProjectChanges;
        }

        public static bool ProjectTypeCanBeMigrated(ProjectSDKType t)
        {
            return _migratableTypes.Contains(t);
        }

        public static bool ProjectTypeCanBeVersionMigrated(ProjectSDKType t)
        {
            return _migratableVersionTypes.Contains(t);
        }

        /// <summary>
        /// Requires a VPM project type and a readable ProjectVersion.txt; a missing version file
        /// logs an error from TryGetProjectVersion and returns false.
        /// </summary>
        public static bool ProjectVersionCanBeMigrated(UnityProject project)
        {
            if (!ProjectTypeCanBeVersionMigrated(project.GetSDKType())) {
                return false;
            }

            if (!project.TryGetProjectVersion(out var version)) {
                return false;
            }

            return _migratableVersions.Any(v => version.StartsWith(v));
        }

        /// <summary>
        /// True for both legacy types that can be migrated and package-based types; LegacySDK2 is
        /// in neither set.
        /// </summary>
        public static bool ProjectTypeShouldBeAdded(ProjectSDKType t)
        {
            return _migratableTypes.Contains(t) || _manageableTypes.Contains(t);
        }

        /// <summary>
        /// A removal path is accepted only if it is relative, contains no "..\\", doesn't end in a
        /// ".." step, and starts with "Assets\\". The single exception is
        /// "Packages\\com.weldaria.vrcsdk3", allowed for old manifests. Everything else is
        /// rejected, so ApplyPendingChanges never deletes outside Assets.
        /// </summary>
        private static bool CheckRemovalPathValidity(string path)
        {
            // All later checks use the result of FixFolderSlashes, so the comparison strings below
            // pass through it too, to compare in the same form.
            var correctedPathToLegacyFolder = path.FixFolderSlashes();

            if (string.IsNullOrWhiteSpace(correctedPathToLegacyFolder))
            {
                return false;
            }

            if (System.IO.Path.IsPathRooted(correctedPathToLegacyFolder))
            {
                return false;
            }

            if (correctedPathToLegacyFolder.Contains("..\\".FixFolderSlashes()) ||
                System.IO.Path.GetFileName(correctedPathToLegacyFolder.Trim()) == "..")
            {
                return false;
            }

            // Trim removes only whitespace, so a path such as " Assets\Foo " is checked as
            // "Assets\Foo".
            var trimmedSlashes = correctedPathToLegacyFolder.Trim();
            if (ProhibitedRemovalPaths.Contains(trimmedSlashes))
            {
                return false;
            }

            // Trim removes whitespace only. A trailing separator is kept, so
            // "Packages\\com.weldaria.vrcsdk3\\" does not match this case.
            if (trimmedSlashes ==
                "Packages\\com.weldaria.vrcsdk3".FixFolderSlashes()) // Special case for old manifests
            {
                return true;
            }

            if (!correctedPathToLegacyFolder.StartsWith(
                "Assets\\".FixFolderSlashes())) // Anything after this point is removing stuff
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies a change set in fixed order: folders, files, VPM removals, VPM imports, UPM
        /// removals, UPM imports. A null set counts as success. An invalid removal path is logged
        /// and skipped, and a missing folder or file is passed over silently. Cancellation or a
        /// failed VPM removal or import returns false at once. Earlier steps are not undone, and
        /// the UPM steps then do not run. The UPM loops check neither the token nor any result.
        /// AddVPMPackage calls this for a package's own legacy cleanup.
        /// </summary>
        private bool ApplyPendingChanges(PendingProjectChanges pendingProjectChanges, CancellationToken token = default, bool ignoreUnityVersion = false, bool forcePackageVersions = false)
        {
            if (pendingProjectChanges == null) return true;

            // Folders are deleted recursively with everything inside, so the path check above this
            // Delete is the only guard on what can be removed.
            foreach (var folderToRemove in pendingProjectChanges.foldersToRemove)
            {
                if (token.IsCancellationRequested)
                {
                    VRCLibLogger.LogWarning("Migration Cancelled");
                    return false;
                }

                if (!CheckRemovalPathValidity(folderToRemove))
                {
                    VRCLibLogger.LogError("Invalid folder removal path " + folderToRemove);
                    continue;
                }

                var newFolderPath = System.IO.Path.Combine(Path, folderToRemove);

                if (Directory.Exists(newFolderPath))
                {
                    VRCLibLogger.LogInfo($"Deleting {folderToRemove} and folders it contains.");
                    Directory.Delete(newFolderPath, true);
                }
            }

            foreach (var fileToRemove in pendingProjectChanges.filesToRemove)
            {
                if (token.IsCancellationRequested)
                {
                    VRCLibLogger.LogWarning("Migration Cancelled");
                    return false;
                }

                if (!CheckRemovalPathValidity(fileToRemove))
                {
                    VRCLibLogger.LogError("Invalid file removal path " + fileToRemove);
                    continue;
                }

                var filePath = System.IO.Path.Combine(Path, fileToRemove);

                if (File.Exists(filePath))
                {
                    VRCLibLogger.LogInfo($"Deleting {fileToRemove}");
                    File.Delete(filePath);
                }
            }

            // VPM removals run before imports, so a package that appears in both lists, as in the
            // 2019 to 2022 upgrade, is removed first and then added at the new version.
            foreach (var packageToRemove in pendingProjectChanges.packagesToRemove)
            {
                if (token.IsCancellationRequested)
                {
                    VRCLibLogger.LogWarning("Migration Cancelled");
                    return false;
                }

                // A package that the project doesn't have is skipped, not counted as a failure.
                if (!VPMProjectManifest.Load(Path).locked.ContainsKey(packageToRemove))
                {
                    continue;
                }

                // force is true, so packages marked non-removable are removed as well; a false
                // result from the manifest or folder step stops all remaining changes.
                if (!RemoveVPMPackage(packageToRemove, true))
                {
                    VRCLibLogger.LogError("Failed to remove package " + packageToRemove);
                    return false;
                }
            }

            foreach (var packageToImport in pendingProjectChanges.packagesToImport)
            {
                if (token.IsCancellationRequested)
                {
                    VRCLibLogger.LogWarning("Migration Cancelled");
                    return false;
                }

                // With forcePackageVersions set, the package's own version is passed as the
                // preferred version, so resolution aims at exactly that release rather than the
                // installed or newest one.
                if (packageToImport == null || !AddVPMPackage(packageToImport, null, forcePackageVersions ? packageToImport.Version : null, ignoreUnityVersion))
                {
                    VRCLibLogger.LogError($"Failed to remove package {packageToImport}");
                    return false;
                }
            }

            // The UPM steps run after all VPM work and ignore failures.
            foreach (var packageToRemove in pendingProjectChanges.upmPackagesToRemove)
            {
                Provider.RemoveUPMPackage(packageToRemove, false);
            }

            foreach (var packageToImport in pendingProjectChanges.upmPackagesToImport)
            {
                Provider.AddUPMPackage(packageToImport);
            }

            return true;
        }

        /// <summary>
        /// Copies the project leaving out the given paths, puts the template EditorSettings into
        /// the copy, and returns a new instance built from the copy's path. Returns null if the
        /// copy is cancelled, the settings step fails, or the token is cancelled by then.
        /// </summary>
        private static UnityProject? MigrateLegacyProject(UnityProject project, List<string> excludedPaths, List<string> excludedFiles, CancellationToken token)
        {
            var destProject = CreateCopyForMigration(project, excludedPaths, excludedFiles, token);

            if (destProject == null)
            {
                return null;
            }

            if (!UpdateProjectSettings(destProject.Path, project.GetSDKType()))
            {
                return null;
            }

            if (token.IsCancellationRequested)
            {
                VRCLibLogger.LogWarning("Migration Cancelled");
                return null;
            }

            // A new instance rather than the copy's returned one, so its providers read the copy
            // after the settings and manifest changes.
            return new UnityProject(destProject.Path);
        }

        /// <summary>
        /// Copies the project to a sibling folder named after it with "-Migrated", adding "-2",
        /// "-3" and so on until the name is free. Library and all excluded paths and files are left
        /// out of the copy. This method appends those entries to the caller's excludedPaths list.
        /// Returns null when the token is cancelled during the copy; a new instance, which may
        /// still be invalid, otherwise.
        /// </summary>
        public static UnityProject? CreateCopyForMigration(UnityProject project, List<string> excludedPaths, List<string> excludedFiles, CancellationToken token)
        {
            // GetParent returns null for a root folder; the null then passes to Path.Combine,
            // which throws ArgumentNullException.
            var destDirectory = System.IO.Path.Combine(Directory.GetParent(project.Path)?.FullName, project.Name + "-Migrated");

            var originalName = destDirectory;

            // For project "MyWorld", the first free of "MyWorld-Migrated", "MyWorld-Migrated-2",
            // "MyWorld-Migrated-3" is used; each name is built from the base, so suffixes never
            // stack.
            var attempts = 2;
            while (Directory.Exists(destDirectory))
            {
                destDirectory = $"{originalName}-{attempts}";
                attempts++;
            }

            // Files are added to the same list as folders, since DirectoryCopy takes a single
            // exclusion list.
            excludedPaths.Add("Library");
            excludedPaths.AddRange(excludedFiles);

            VRCLibLogger.LogInfo("Copying " + project.Path + " to " + destDirectory);
            project.Path.DirectoryCopy(destDirectory, true, excludedPaths, true, token, false, null);

            if (token.IsCancellationRequested)
            {
                VRCLibLogger.LogWarning("Migration Cancelled");
                return null;
            }

            return new UnityProject(destDirectory);
        }

        /// <summary>
        /// Reads the editor version from ProjectSettings/ProjectVersion.txt. "m_EditorVersion:
        /// 2019.4.31f1\r\n" gives "2019.4.31f1". A missing file or absent key logs an error and
        /// returns false with string.Empty.
        /// </summary>
        public bool TryGetProjectVersion(out string version)
        {
            var versionFile = System.IO.Path.Combine(ProjectSettingsPath, "ProjectVersion.txt");

            if (File.Exists(versionFile)) {
                // "." does not match "\n" but does match "\r", so the capture can end with "\r";
                // the Trim and Replace calls below remove it.
                var versionRegex = @"m_EditorVersion:\s*(.+)";
                var match = Regex.Match(File.ReadAllText(versionFile), versionRegex);

                if (match.Success) {
                    version = match.Groups[1].Value.Trim().Replace("\r", string.Empty)
                        .Replace("\n", string.Empty);

                    return true;
                }
            }

            VRCLibLogger.LogError($"Project version not found for {Path}");
            version = string.Empty;
            return false;
        }


        /// <summary>
        /// Returns false with 0 when the version file cannot be read. Otherwise parsing the major
        /// number is left to Utilities, so "2022.3.6f1" is expected to give 2022.
        /// </summary>
        public bool TryGetMajorProjectVersion(out int version)
        {
            if (!TryGetProjectVersion(out var projectVersion)) {
                version = 0;
                return false;
            }

            return Utilities.TryGetMajorUnityVersion(projectVersion, out version);
        }

        /// <summary>
        /// Rewrites "key: value" lines in ProjectSettings.asset through a lookbehind regex that
        /// replaces the run of letters, digits and dots after "key: ". For example,
        /// "disableOldInputManagerSupport: 1" becomes "...: 0". Every occurrence of a key is
        /// replaced. If any key has no match, it returns false before writing, so no change is
        /// saved even for keys that matched earlier.
        /// </summary>
        public static bool UpdateProjectSettingsAsset(string projectPath, Dictionary<string, string> newValues)
        {
            var projectSettingsPath = System.IO.Path.Combine(projectPath, "ProjectSettings", "ProjectSettings.asset");
            if (!File.Exists(projectSettingsPath))
            {
                VRCLibLogger.LogError("Could not find ProjectSettings at " + projectSettingsPath);
                return false;
            }

            var originalText = File.ReadAllText(projectSettingsPath);
            var modified = false;

            foreach (var kvp in newValues)
            {
                // The key is inserted into the pattern without escaping, and the value must start
                // right after one colon and one space.
                var valueRegex = $@"(?<={kvp.Key}: )([.0-9A-Za-z])+";

                if (Regex.IsMatch(originalText, valueRegex))
                {
                    originalText = Regex.Replace(originalText, valueRegex, kvp.Value);
                    modified = true;
                }
                else
                {
                    return false;
                }
            }

            // With an empty dictionary, nothing is written and the method still returns true.
            if (modified) File.WriteAllText(projectSettingsPath, originalText);

            return true;
        }

        /// <summary>
        /// Overwrites the target's EditorSettings.asset with the template for its type, using the
        /// Avatar, World or Base template. If the target has no Packages/manifest.json, it also
        /// copies the Base template's manifest. Returns false without changes when the template
        /// settings file is missing.
        /// </summary>
        private static bool UpdateProjectSettings(string destDirectory, ProjectSDKType projectSdkType)
        {
            var destSettingsPath = System.IO.Path.Combine(destDirectory, "ProjectSettings", "EditorSettings.asset");
            var relativeSettingsPath = System.IO.Path.Combine("ProjectSettings", "EditorSettings.asset");
            string newSettingsPath;

            // Legacy, Git and VPM variants of each type share one template; Unknown, LegacySDK2
            // and the Starter types use Base.
            switch (projectSdkType)
            {
                case ProjectSDKType.LegacySDK3Avatar:
                case ProjectSDKType.AvatarGit:
                case ProjectSDKType.AvatarVPM:
                    newSettingsPath = System.IO.Path.Combine(Templates.OfficialTemplatePath, "Avatar",relativeSettingsPath);
                    break;
                case ProjectSDKType.LegacySDK3World:
                case ProjectSDKType.WorldGit:
                case ProjectSDKType.WorldVPM:
                    newSettingsPath = System.IO.Path.Combine(Templates.OfficialTemplatePath, "World", relativeSettingsPath);
                    break;
                default:
                    newSettingsPath = System.IO.Path.Combine(Templates.OfficialTemplatePath, "Base", relativeSettingsPath);
                    break;
            }

            // 2019 to 2019: Update editor settings to work with selected project
            // 2017 to 2019: Copy editor settings for appropriate project type from Templates folder
            if (!File.Exists(newSettingsPath))
            {
                VRCLibLogger.LogError($"Cannot find source EditorSettings to copy at {newSettingsPath}");
                return false;
            }

            // CreateDirectory does nothing if ProjectSettings already exists, and creates it for a
            // copy that lacks one.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destSettingsPath));
            File.Copy(newSettingsPath, destSettingsPath, true);

            // The manifest is only added when missing (File.Copy without overwrite), so an
            // existing manifest is kept as is.
            var manifestPath = System.IO.Path.Combine(destDirectory, "Packages", "manifest.json");
            if (!File.Exists(manifestPath))
            {
                var builtInManifest = System.IO.Path.Combine(Templates.OfficialTemplatePath, "Base", "Packages", "manifest.json");

                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(manifestPath));
                File.Copy(builtInManifest, manifestPath);
            }

            return true;
        }

        /// <summary>
        /// This builds FastZip's ";"-separated exclusion filter. Each entry is prefixed with "-"
        /// and matches exactly that folder's full path as a regex.
        /// </summary>
        private string MakeDirFilterStringFromList(List<string> values)
        {
            var result = new StringBuilder();
            foreach (var dir in values)
            {
                // With Path "C:\p" and "Library", Regex.Escape gives "C:\\p\\Library" and the
                // entry becomes "-^C:\\p\\Library$;". A ";" in the path is escaped because it
                // separates filter entries.
                var p = Regex.Escape(System.IO.Path.Combine(Path, dir)).Replace(";", "\\;");
                result.Append("-^" + p + "$;");
            }
            return result.ToString();
        }

        /// <summary>
        /// Zips the project into the configured backup folder, leaving out the folders named below.
        /// Returns the success flag and archive path. The work runs synchronously and the result is
        /// wrapped in a completed Task. Any exception is logged and gives false with a null path.
        /// </summary>
        public Task<(bool, string)> MakeBackup()
        {
            try
            {
                var settings = Settings.Load();
                Directory.CreateDirectory(settings.projectBackupPath);

                // DateTime "s" format contains colons, which Windows does not allow in file names,
                // so they become dots: "MyWorld-backup-yyyy-MM-ddTHH.mm.ss.zip".
                var archivePath = System.IO.Path.Combine(settings.projectBackupPath, Name + "-backup-" + DateTime.Now.ToString("s").Replace(":", ".") + ".zip");
                var regex = MakeDirFilterStringFromList(new List<string>
                {
                    "Library", ".git", "Logs", "obj", "Temp"
                });
                // The extract options set here only affect extraction, not CreateZip.
                var fastZip = new FastZip
                {
                    CreateEmptyDirectories = false,
                    RestoreAttributesOnExtract = true,
                    RestoreDateTimeOnExtract = true,
                    EntryFactory = _zipEntryFactory,
                };
                VRCLibLogger.LogInfo("Zipping up project...");
                // Arguments are archive, source folder, recurse, file filter (null includes all
                // files) and directory filter.
                fastZip.CreateZip(archivePath, Path, true, null, regex);

                var success = File.Exists(archivePath);
                if (success)
                {
                    VRCLibLogger.LogInfo("Created backup at " + archivePath);
                }
                else
                {
                    VRCLibLogger.LogError("Could not create backup at " + archivePath + ".");
                }

                return Task.FromResult((success, archivePath));
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError("Could not make backup of " + Path + " because: " + e.Message);
            }

            // Reached only through the catch block; a normal run returns above.
            return Task.FromResult((false, (string?)null));
        }

        /// <summary>
        /// Builds all three providers from the same _path; GetSDKType calls this again when
        /// _provider is missing.
        /// </summary>
        private void RefreshProviders()
        {
            _provider = new UnityProjectPackageProvider(_path);
            _lockProvider = new Providers.UnityProjectPackageLockProvider(_path);
            _vpmProvider = new UnityProjectVPMProvider(_path);
        }

        /// <summary>
        /// Checks in priority order, returning the first hit. The UPM provider decides the Git
        /// types, worlds before avatars before base. The VPM provider or manifest dependencies
        /// decide the VPM types, where a resolver folder under Packages also counts as Starter.
        /// Then the Assets folder: an Udon folder means a legacy SDK3 world, otherwise the dll
        /// names under VRCSDK/Plugins decide. Anything else, including a project without Assets, is
        /// Unknown.
        /// </summary>
        public ProjectSDKType GetSDKType()
        {
            // The manifest load just below runs on Path even if the provider refresh leaves
            // _provider null.
            if (_provider == null) RefreshProviders();

            var manifest = VPMProjectManifest.Load(Path);

            if (_provider != null)
            {
                // could use project manifest.json here
                if (_provider.HasPackage("com.weldaria.worlds"))
                {
                    return ProjectSDKType.WorldGit;
                }

                if (_provider.HasPackage("com.weldaria.avatars"))
                {
                    return ProjectSDKType.AvatarGit;
                }

                if (_provider.HasPackage("com.weldaria.base"))
                {
                    return ProjectSDKType.StarterGit;
                }

                if (_vpmProvider.HasPackage("com.weldaria.worlds") || manifest.dependencies.ContainsKey("com.weldaria.worlds"))
                {
                    return ProjectSDKType.WorldVPM;
                }

                if (_vpmProvider.HasPackage("com.weldaria.avatars") || manifest.dependencies.ContainsKey("com.weldaria.avatars"))
                {
                    return ProjectSDKType.AvatarVPM;
                }

                // GetFolderForVPMPackage throws for ids that leave the Packages folder; this fixed
                // id stays inside it.
                if (_vpmProvider.HasPackage("com.weldaria.base") || manifest.dependencies.ContainsKey("com.weldaria.base") ||
                    Directory.Exists(GetFolderForVPMPackage("com.weldaria.core.vpm-resolver")))
                {
                    return ProjectSDKType.StarterVPM;
                }
            }

            if (!Directory.Exists(AssetsPath))
            {
                return ProjectSDKType.Unknown;
            }

            // Checked before the SDK dlls, so a project with an Udon folder is a world even if
            // avatar dlls are also present.
            if (Directory.Exists(System.IO.Path.Combine(AssetsPath, "Udon")))
            {
                return ProjectSDKType.LegacySDK3World;
            }

            var vrcPluginPath = System.IO.Path.Combine(AssetsPath, "VRCSDK", "Plugins");

            if (!Directory.Exists(vrcPluginPath))
            {
                return ProjectSDKType.Unknown;
            }

            // Only the Plugins folder itself is searched, not subfolders. Each check is a
            // substring match on the full path, and the SDK3 avatar name is tested before the SDK2
            // name.
            var dllFiles = Directory.GetFiles(vrcPluginPath, "*.dll");

            if (dllFiles.Any(dll => dll.Contains("VRCSDK3A.dll")))
            {
                return ProjectSDKType.LegacySDK3Avatar;
            }

            if (dllFiles.Any(dll => dll.Contains("VRCSDK2.dll")))
            {
                return ProjectSDKType.LegacySDK2;
            }

            return ProjectSDKType.Unknown;
        }

        /// <summary>
        /// Builds a temporary instance; a folder that is not a Unity project returns false.
        /// </summary>
        public static bool IsPreUPMProject(string path)
        {
            var project = new UnityProject(path);

            return project.valid && project.IsPreUPMProject();
        }

        /// <summary>
        /// True for all three Legacy types, including LegacySDK2, which cannot be migrated.
        /// </summary>
        public bool IsPreUPMProject()
        {
            var projectType = GetSDKType();
            return projectType == ProjectSDKType.LegacySDK2 ||
                   projectType == ProjectSDKType.LegacySDK3Avatar ||
                   projectType == ProjectSDKType.LegacySDK3World;
        }

        /// <summary>
        /// Returns an empty result when no repo package matches the name and version range.
        /// </summary>
        public PackageChangesResult GetPackageChanges(
            string name,
            string packageVersion)
        {
            var iPackage = Repos.GetPackageWithVersionMatch(
                name,
                packageVersion);
            if (iPackage == null)
            {
                return new PackageChangesResult();
            }

            return GetPackageChanges(iPackage);
        }

        /// <summary>
        /// Previews what adding a package would do, without changing files. It resolves the
        /// package's dependency tree against installed versions and the project's major Unity
        /// version. Dependencies become Added or Upgraded/Downgraded changesets, and legacy
        /// packages become Removed entries. Installed packages whose VPM dependency ranges the new
        /// versions would break are listed as conflicts. A separate pass compares the package's
        /// unity field with the project's editor version. A failed dependency resolution skips the
        /// first three parts but still runs the Unity check.
        /// </summary>
        public PackageChangesResult GetPackageChanges(
            IVRCPackage iPackage,
            IEnumerable<IVRCPackageProvider>? providers = null)
        {
            if (iPackage is not VRCPackageManifest package)
            {
                VRCLibLogger.LogError(
                    $"Couldn't check changes for {iPackage.Id} (couldn't cast it to VRCPackageManifest).");
                return new PackageChangesResult();
            }

            if (!package.CanBeAddedTo(this))
            {
                VRCLibLogger.LogError($"Couldn't check changes for {package.Id} {package.Version}. It is incompatible");
                return new PackageChangesResult();
            }

            // Built from the locked section of the VPM manifest, mapping id to version; used both
            // for resolution and for the preferred versions below.
            Dictionary<string, string> installedVersions = GetInstalledVersions();

            // A project without a readable version leaves this at 0, which also skips the Unity
            // conflict pass below.
            TryGetMajorProjectVersion(out var projectUnityVersion);

            var changes = new List<PackageChangeset>();
            var conflicts = new List<PackageConflict>();
            if (Repos.GetAllDependencies(package,
                out var dependencies,
                providers: providers,
                installedVersions: installedVersions,
                projectMajorVersion: projectUnityVersion))
            {
                foreach (var dependency in dependencies)
                {
                    // Dependencies that some installed package marks as legacy are left out of the
                    // preview, matching AddVPMPackage, which skips installing them.
                    if (VPMProvider.GetLegacyPackages().Contains(dependency.Key))
                    {
                        continue;
                    }

                    // The installed version is kept as the preferred match only if it satisfies
                    // the range. For example, installed 1.2.0 with range "^1.0.0" stays preferred,
                    // but with "^2.0.0" it is dropped, so the lookup picks freely.
                    string? preferred = installedVersions.TryGetValue(dependency.Key, out var version) ? version : null;
                    if (preferred != null &&
                        !Range.Parse(dependency.Value)
                            .IsSatisfied(Version.Parse(preferred), Settings.Load().showPrereleasePackages))
                    {
                        preferred = null;
                    }
                    IVRCPackage? dependencyPackage = Repos.GetPackageWithVersionMatch(dependency.Key, dependency.Value, providers, preferred);

                    if (dependencyPackage == null)
                    {
                        continue;
                    }

                    // For an added package, NewVersion holds the dependency range string, not a
                    // concrete version; the conflict pass below parses it as a version, and a
                    // failure there is caught and logged.
                    if (!VPMProvider.HasPackage(dependency.Key))
                    {
                        changes.Add(new PackageChangeset()
                        {
                            Package = dependencyPackage,
                            OldVersion = null,
                            NewVersion = dependency.Value,
                            Type = PackageChangeset.ChangeType.Added
                        });

                        continue;
                    }

                    // Capture changes already in in project
                    var existingPackage = VPMProvider.GetPackage(dependency.Key);
                    // HasPackageWithVersion compares against the range, so an installed version
                    // inside the range gives no changeset. Otherwise installed 1.2.0 against a
                    // chosen 1.3.0 compares below zero and is Upgraded; anything else counts as
                    // Downgraded.
                    if (existingPackage != null && !VPMProvider.HasPackageWithVersion(dependency.Key, dependency.Value))
                    {
                        changes.Add(new PackageChangeset()
                        {
                            Package = dependencyPackage,
                            OldVersion = existingPackage.Version,
                            NewVersion = dependencyPackage.Version,
                            Type = Version.Parse(existingPackage.Version).CompareTo(Version.Parse(dependencyPackage.Version)) < 0
                                    ? PackageChangeset.ChangeType.Upgraded
                                    : PackageChangeset.ChangeType.Downgraded
                        });

                        continue;
                    }
                }

                // Check for optional changes from packages already in project
                var existingPackages = VPMProvider.GetAll();
                // Packages that are themselves changing, or have no VPM dependencies, cannot
                // conflict and are skipped.
                foreach (var existingPackage in VPMProvider.GetAll())
                {
                    // Continue if package already matches a change from above
                    if (changes.Any(c => c.Package.Id == existingPackage.Id))
                        continue;

                    // Continue if package has no external dependencies
                    if (!(existingPackage.VPMDependencies.Count > 0))
                        continue;

                    // Every pair of changeset and dependency is tested, so the cost grows with
                    // changes times dependencies for each installed package.
                    foreach (var packageChangeset in changes)
                    {
                        foreach (var dependency in existingPackage.VPMDependencies)
                        {
                            try
                            {
                                var range = Range.Parse(dependency.Value);
                                var version = Version.Parse(packageChangeset.NewVersion);

                                // A conflict is recorded when an installed package depends on a
                                // changing package and the new version falls outside its declared
                                // range. The last condition keeps one conflict per installed
                                // package and conflicting id.
                                if (dependency.Key == packageChangeset.Package.Id && !range.IsSatisfied(version, Settings.Load().showPrereleasePackages) && conflicts.All(c => c.Package.Id != existingPackage.Id || c.ConflictingPackage != dependency.Key))
                                {
                                    conflicts.Add(new PackageConflict()
                                    {
                                        Package = existingPackage,
                                        ConflictingPackage = dependency.Key,
                                        VersionConstraint = dependency.Value,
                                        VersionRequired = packageChangeset.NewVersion,
                                    });
                                }
                            }
                            catch (Exception e)
                            {
                                VRCLibLogger.LogWarning($"Failed to check package for version conflicts: {dependency.Value} {e.Message}");
                            }
                        }
                    }
                }

                // Check and add legacy package removals
                if (package.legacyPackages != null)
                {
                    // existingPackages was read once before the loops, so only packages installed
                    // before this call can be marked Removed.
                    foreach (var legacyPackage in package.legacyPackages)
                    {
                        var existingPackage = existingPackages.Find(p => p.Id == legacyPackage);
                        if (existingPackage != null)
                        {
                            changes.Add(new PackageChangeset()
                            {
                                Package = existingPackage,
                                OldVersion = existingPackage.Version,
                                NewVersion = null,
                                Type = PackageChangeset.ChangeType.Removed
                            });
                        }
                    }
                }
            }

            // The local function keeps each conflict's package, Unity versions and change type;
            // the reason argument is not stored in the result.
            var unityConflicts = new List<UnityVersionConflict>();
            void AddUnityVersionConflict(IVRCPackage pkg, string? oldUnityVersion, string? newUnityVersion, PackageChangeset.ChangeType changeType, string reason)
            {
                unityConflicts.Add(new UnityVersionConflict()
                {
                    Package = pkg,
                    OldUnityVersion = oldUnityVersion,
                    NewUnityVersion = newUnityVersion,
                    Type = changeType,
                });
            }

            // Capture Unity version conflicts
            if (projectUnityVersion > 0)
            {
                // For 2022 or later projects: a package with no unity field conflicts when it
                // would be newly added, or when it replaces an installed build whose unity field
                // names 2022. A package that targets an older major conflicts only when it would
                // downgrade an installed build made for the project's major.
                if (projectUnityVersion >= 2022)
                {
                    // An installed build with no unity field, or one not mentioning 2022, raises
                    // no conflict in this case.
                    if (string.IsNullOrWhiteSpace(package.unity)) // No unity version indicates 2019-only
                    {
                        string? oldUnityVersion = null;
                        if (!VPMProvider.HasPackage(package.Id))
                        {
                            AddUnityVersionConflict(iPackage, oldUnityVersion, null, PackageChangeset.ChangeType.Added,
                                "No Unity version is defined");
                        }
                        else
                        {
                            var installedPackage = (VRCPackageManifest)VPMProvider.GetPackage(package.Id)!;

                            if (!string.IsNullOrWhiteSpace(installedPackage.unity) && installedPackage.unity.Contains("2022"))
                            {
                                var changeType = package.GetChangeType(installedPackage);
                                oldUnityVersion = installedPackage.unity;
                                AddUnityVersionConflict(iPackage, oldUnityVersion, null, changeType,
                                    "No Unity version is defined while the installed version targets 2022 projects");
                            }
                        }
                    }
                    else if (System.Version.Parse(package.unity).Major < projectUnityVersion && VPMProvider.HasPackage(package.Id)) // Installed package might have 2022 support
                    {
                        // The cast and the ! assume the installed package is a VRCPackageManifest
                        // and present, which HasPackage just checked.
                        var installedPackage = (VRCPackageManifest)VPMProvider.GetPackage(package.Id)!;
                        if (Utilities.TryGetMajorUnityVersion(installedPackage.unity, out var installedVersion) && installedVersion == projectUnityVersion)
                        {
                            var changeType = package.GetChangeType(installedPackage);
                            if (changeType == PackageChangeset.ChangeType.Downgraded)
                            {
                                AddUnityVersionConflict(iPackage, installedPackage.unity, package.unity, changeType,
                                    "Unity version mismatch");
                            }
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(package.unity) // package is marked 2022-only
                         && System.Version.Parse(package.unity).Major > projectUnityVersion)
                {
                    // For pre-2022 projects, a package targeting a newer major, such as "2022.3"
                    // in a 2019 project, conflicts when newly added. When a build is installed, it
                    // conflicts if the installed unity field parses to the project's major or
                    // lower.
                    string? oldUnityVersion = null;

                    if (!VPMProvider.HasPackage(package.Id))
                    {
                        AddUnityVersionConflict(iPackage, oldUnityVersion, package.unity, PackageChangeset.ChangeType.Added,
                            "Unity version mismatch");
                    }
                    else
                    {
                        var installedPackage = (VRCPackageManifest)VPMProvider.GetPackage(package.Id)!;

                        if (Utilities.TryGetMajorUnityVersion(installedPackage.unity, out var installedVersion) && installedVersion <= projectUnityVersion)
                        {
                            var changeType = package.GetChangeType(installedPackage);
                            oldUnityVersion = installedPackage.unity;
                            AddUnityVersionConflict(iPackage, oldUnityVersion, package.unity, changeType,
                                "Unity version mismatch");
                        }
                    }
                }
            }

            // Don't need to check conflicts for unity versions at this scope. They will always be caught by the legacy packages conflict check.
            return new PackageChangesResult {
                Changes = changes,
                PackageConflicts = conflicts,
                UnityVersionConflicts = unityConflicts
            };
        }

        /// <summary>
        /// The ! on locked assumes Load returns a manifest; Add throws on a duplicate key, which
        /// cannot occur when copying from another dictionary.
        /// </summary>
        public Dictionary<string, string> GetInstalledVersions()
        {
            var installedVersions = new Dictionary<string, string>();
            var locked = VPMProjectManifest.Load(Path)?.locked;

            foreach (var lockedPackage in locked!)
            {
                installedVersions.Add(lockedPackage.Key, lockedPackage.Value!.version!);
            }

            return installedVersions;
        }

        /// <summary>
        /// Installs a package and its dependency tree into Packages. For each dependency not
        /// installed at a matching version, it picks a release, fetches its archive and extracts
        /// it. A different installed version is first moved to a temp folder so a failure can
        /// restore it. Any failure logs, rolls back that one dependency where possible and returns
        /// false. Dependencies already extracted stay on disk and are not written to the locked
        /// section. On success, the root goes into dependencies, every extracted package into
        /// locked, and then the legacy cleanup of all installed packages runs.
        /// </summary>
        public bool AddVPMPackage(
            IVRCPackage iPackage,
            IEnumerable<IVRCPackageProvider>? providers = null,
            string? preferredVersion = null,
            bool ignoreUnityVersion = false)
        {
            if (iPackage is not VRCPackageManifest package)
            {
                VRCLibLogger.LogError($"Couldn't add {iPackage.Id} (couldn't cast it to VRCPackageManifest).");
                return false;
            }

            if (!package.CanBeAddedTo(this))
            {
                VRCLibLogger.LogError($"Couldn't add {iPackage.Id}@{iPackage.Version} to target project. It is incompatible");
                return false;
            }

            Dictionary<string, string> installedVersions = GetInstalledVersions();
            // With ignoreUnityVersion the major is forced to 0, the same value as an unreadable
            // version, so resolution does not select by editor version.
            TryGetMajorProjectVersion(out var unityVersionToUse);
            if (ignoreUnityVersion) {
                unityVersionToUse = 0;
            }
            // Collected before anything is installed, so its legacy scan sees the project as it
            // was; dependency changes are merged into it as each dependency is extracted.
            var packageChanges = GetProjectChangesForPackage(package);

            VRCLibLogger.LogVerbose($"Loading package dependencies for {package.Id} for Unity project version {unityVersionToUse}");
            if (Repos.GetAllDependencies(package,
                out var dependencies,
                providers: providers,
                installedVersions: installedVersions,
                projectMajorVersion: unityVersionToUse))
            {
                // Loaded once and edited in place for entries of uninstalled dependencies; it is
                // reloaded after the loop, which discards this copy's in-memory state.
                var vpmManifest = VPMProjectManifest.Load(Path);
                List<IVRCPackage> extractedPackages = new List<IVRCPackage>();
                foreach (var dependency in dependencies)
                {
                    // Refreshed on every pass because the previous dependency may have added or
                    // moved package folders.
                    VPMProvider.Refresh();

                    // A package already installed at a version inside the range needs no work; it
                    // is also not written to locked at the end.
                    if (VPMProvider.GetPackage(dependency.Key, dependency.Value) != null)
                    {
                        VRCLibLogger.LogVerbose("Skipping package because it is already installed: " + dependency.Key + "@" + dependency.Value);
                        continue;
                    }

                    if (VPMProvider.GetLegacyPackages().Contains(dependency.Key))
                    {
                        VRCLibLogger.LogVerbose("Skipping package because it is marked as legacy by other packages: " + dependency.Key);
                        continue;
                    }

                    // Check for mismatched versions that can lead to folders not getting resolved properly if the version is updated/downgraded
                    // When we have a cache manager for this, we probably won't have to do this anymore.
                    string? packageRollBackPath = null;
                    // The old folder's files go to a temp folder named from the id and a new Guid,
                    // so two runs never share one. installedVersions is rebuilt afterwards because
                    // the removal also changed the manifest.
                    if (VPMProvider.HasPackage(dependency.Key) && !VPMProvider.HasPackageWithVersion(dependency.Key, dependency.Value))
                    {
                        VRCLibLogger.LogVerbose("Found non-matching version of package in project, moving to temp folder to avoid issues with locked files and allow rollbacks");
                        packageRollBackPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{dependency.Key} - {Guid.NewGuid()}");
                        RemoveVPMPackage(dependency.Key, true, packageRollBackPath);
                        VPMProvider.Refresh();

                        installedVersions = GetInstalledVersions();
                    }

                    VPMProjectManifest.VPMPackageInfoMinimal? oldManifestDependency = null;
                    VPMProjectManifest.VPMPackageInfoMinimal? oldLockDependency = null;

                    // If this package isn't already installed, clear it out of the dependencies and locked in the manifest
                    // This prevents installing packages of a different version than the one that we want and failing to download
                    if (!VPMProvider.HasPackage(dependency.Key))
                    {
                        // The removed entries are kept in locals so the catch block can put them
                        // back after a failed install of a moved package.
                        if (vpmManifest.dependencies.ContainsKey(dependency.Key))
                        {
                            oldManifestDependency = vpmManifest.dependencies[dependency.Key];
                            vpmManifest.dependencies.Remove(dependency.Key);
                        }

                        if (vpmManifest.locked.ContainsKey(dependency.Key))
                        {
                            oldLockDependency = vpmManifest.locked[dependency.Key];
                            vpmManifest.locked.Remove(dependency.Key);
                        }

                        vpmManifest.Save();
                        installedVersions = GetInstalledVersions();
                    }

                    // Check for known version of package
                    var preferred = package.Id == dependency.Key ? preferredVersion : null;
                    // The caller's preferredVersion only applies to the requested package itself;
                    // dependencies fall back to whatever version is still locked.
                    preferred ??= installedVersions.TryGetValue(dependency.Key, out var version) ? version : null;

                    VRCLibLogger.LogVerbose($"Trying to find a fitting version of {dependency.Key}@{dependency.Value}. Preferred version: {preferred}, project Unity version: {unityVersionToUse}");
                    // unityVersionToUse narrows the match to releases for the project's major,
                    // unless it is 0.
                    var dependencyPackage = Repos.GetPackageWithVersionMatch(dependency.Key, dependency.Value, providers, preferred, unityVersionToUse);

                    if (dependencyPackage == null)
                    {
                        VRCLibLogger.LogError($"Couldn't find package {dependency.Key} {dependency.Value}");
                        return false;
                    }
                    VRCLibLogger.LogVerbose($"Got a match, package: {dependencyPackage.Id}@{dependencyPackage.Version}");
                    try
                    {
                        VRCLibLogger.LogVerbose($"Loading package archive for {dependencyPackage.Id}@{dependencyPackage.Version}");
                        // The async archive fetch is waited on synchronously, so this method
                        // blocks until the download or cache lookup finishes.
                        var archiveTask = Task.Run(() => Repos.GetPackageArchive(dependencyPackage.Id!,
                            dependencyPackage.Version!, providers));
                        archiveTask.Wait();
                        var resultInfo = archiveTask.Result;

                        if (resultInfo == null)
                        {
                            VRCLibLogger.LogError($"Couldn't find package {dependency.Key} {dependency.Value}");
                            // The rollback below restores the package's folder and its manifest entries.
                            throw new Exception("Could not get package archive");
                        }

                        // When the old version was moved to temp, deletion of the package folder
                        // is skipped: the move already emptied it of files, and any renamed
                        // leftovers remain.
                        if (!AddFromCacheAsFolder(dependencyPackage, resultInfo, !string.IsNullOrWhiteSpace(packageRollBackPath)))
                        {
                            throw new Exception("Could not extract package archive");
                        }

                        extractedPackages.Add(dependencyPackage);

                        VRCLibLogger.LogVerbose($"Successfully added package to project: {dependencyPackage.Id}@{dependencyPackage.Version}");

                        // The cast yields null for a non-manifest package, which
                        // GetProjectChangesForPackage treats as no changes.
                        var dependencyChanges = GetProjectChangesForPackage(dependencyPackage as VRCPackageManifest);
                        if (dependencyChanges == null)
                        {
                            VRCLibLogger.LogVerbose("Found no dependency changes, proceeding to next package");
                            continue;
                        }

                        packageChanges.Add(dependencyChanges);
                    }
                    catch (Exception e)
                    {
                        VRCLibLogger.LogError($"Failed to add package {dependency.Key}: {e.Message}");

                        // Rollback without removing manifest changes, as VPM usually stops execution at
                        // the first package that fails to install and we want to restore the whole dependency
                        // tree.
                        if (!string.IsNullOrWhiteSpace(packageRollBackPath))
                        {
                            // Files from the temp folder are moved back into the package folder
                            // and the saved manifest entries are restored. Without a rollback path
                            // there is nothing to restore, and the entries removed earlier stay
                            // out of the manifest.
                            RollBackPackage(packageRollBackPath, GetFolderForVPMPackage(dependency.Key));

                            // Restore package manifest dependencies
                            vpmManifest = VPMProjectManifest.Load(Path);
                            if (oldManifestDependency != null)
                            {
                                vpmManifest.dependencies.Add(dependency.Key, oldManifestDependency);
                            }


                            if (oldLockDependency != null)
                            {
                                vpmManifest.locked.Add(dependency.Key, oldLockDependency);
                            }

                            vpmManifest.Save();
                        }

                        return false;
                    }
                    finally
                    {
                        // Runs on success, failure and continue alike, so temp copies never
                        // outlive this dependency's iteration.
                        if (!string.IsNullOrWhiteSpace(packageRollBackPath))
                        {
                            VRCLibLogger.LogVerbose($"Cleaning up rollback package directory for package {dependency.Key}");
                            CleanUpTempDirectory(packageRollBackPath);
                        }
                    }
                }

                // Always add the requested package itself to dependencies
                vpmManifest = VPMProjectManifest.Load(Path);
                // A root package that is already locked keeps its dependency entry unchanged;
                // otherwise any old entry is replaced by one naming the exact version.
                if (!vpmManifest.locked.ContainsKey(package.Id))
                {
                    if (vpmManifest.dependencies.ContainsKey(package.Id))
                    {
                        vpmManifest.dependencies.Remove(package.Id);
                    }

                    vpmManifest.dependencies.Add(package.Id, new VPMProjectManifest.VPMPackageInfoMinimal { version = package.Version });
                    VRCLibLogger.LogVerbose("Added or updated package in vpm-manifest.json dependencies list: " + package.Id + "@" + package.Version);
                }


                // Each extracted package replaces its locked entry with its exact version and VPM
                // dependencies, so the lock matches what is now on disk.
                foreach (var dependencyPackage in extractedPackages)
                {
                    if (vpmManifest.locked.ContainsKey(dependencyPackage.Id!))
                    {
                        vpmManifest.locked.Remove(dependencyPackage.Id!);
                    }

                    vpmManifest.locked.Add(dependencyPackage.Id!, new VPMProjectManifest.VPMPackageInfoMinimal { version = dependencyPackage.Version, dependencies = dependencyPackage.VPMDependencies});
                    VRCLibLogger.LogVerbose("Added or updated package in vpm-manifest.json locked list: " + dependencyPackage.Id + "@" + dependencyPackage.Version);
                }
                vpmManifest.Save();

                VRCLibLogger.LogVerbose("Refreshing project's packages after changes");
                VPMProvider.Refresh();

                EnsureGitIgnoreSetup();

                VRCLibLogger.LogVerbose("Applying any outstanding project changes");
                // Applied after the manifest is saved, so legacy packages removed here are found
                // in the locked section by ApplyPendingChanges. Its return value is not checked.
                ApplyPendingChanges(packageChanges);

                VRCLibLogger.LogVerbose("Refreshing project's packages after everything is done");
                VPMProvider.Refresh();

                return true;
            }

            VRCLibLogger.LogError($"A dependency could not be found, could not add package: {package.Id} {package.Version}");
            return false;
        }

        /// <summary>
        /// Moves every file from the temp folder back under the target, keeping relative paths.
        /// With temp "T", the file "T\Runtime\A.cs" returns to "&lt;target&gt;\Runtime\A.cs".
        /// File.Move throws when the destination already exists, and such a file is logged and left
        /// in temp.
        /// </summary>
        private static void RollBackPackage(string tempDirectory, string targetDirectory)
        {
            foreach (var tempFile in Directory.GetFiles(tempDirectory, "*.*", SearchOption.AllDirectories))
            {
                var fileName = System.IO.Path.GetFileName(tempFile);
                // A file directly in the temp folder has an empty directory name, so Combine
                // returns the target folder itself.
                var folderStructure = tempFile.Replace(tempDirectory + System.IO.Path.DirectorySeparatorChar, "") ?? "";
                var resultingDirectory = System.IO.Path.Combine(targetDirectory, System.IO.Path.GetDirectoryName(folderStructure));

                if (!Directory.Exists(resultingDirectory))
                {
                    Directory.CreateDirectory(resultingDirectory);
                }

                try
                {
                    File.Move(tempFile, System.IO.Path.Combine(resultingDirectory, fileName));
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogWarning($"Failed to move file {tempFile}: {e.Message}");
                }
            }

            VRCLibLogger.LogVerbose($"Rolled back package to {targetDirectory}");
        }

        /// <summary>
        /// Deletes every file under the temp folder, logging failures at verbose level only; the
        /// folders themselves are left.
        /// </summary>
        private static void CleanUpTempDirectory(string tempDirectory)
        {
            foreach (var tempFile in Directory.GetFiles(tempDirectory, "*.*", SearchOption.AllDirectories))
            {
                try
                {
                    var file = new FileInfo(tempFile);
                    file.Delete();
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogVerbose($"Failed to delete file {tempFile}: {e.Message}");
                }
            }

            VRCLibLogger.LogVerbose($"Cleaned up temp directory {tempDirectory}");
        }

        private void EnsureGitIgnoreSetup()
        {
            var gitIgnorePath = System.IO.Path.Combine(Path, "Packages", ".gitignore");

            if (!File.Exists(gitIgnorePath))
            {
                File.Copy(Templates.GetPackagesGitignorePath(), gitIgnorePath);

                return;
            }

            var gitIgnoreLines = File.ReadAllLines(gitIgnorePath).ToList();
            var requiredIgnores = new List<string>();

            // Lines are compared exactly, so a copy differing only in spacing is not recognised
            // and the line is added again.
            requiredIgnores.Add("/*/");
            requiredIgnores.Add("!com.weldaria.core.*/");

            foreach (var ignore in requiredIgnores)
            {
                if (!gitIgnoreLines.Contains(ignore))
                {
                    gitIgnoreLines.Add(ignore);
                }
            }

            File.WriteAllLines(gitIgnorePath, gitIgnoreLines);
        }

        /// <summary>
        /// "x.x.x" matches any version. The newest release for the project's Unity major is tried
        /// first, then the newest of any major if none fits.
        /// </summary>
        public IVRCPackage? GetLatestPackageVersion(
            string name, IEnumerable<IVRCPackageProvider>? providers = null)
        {
            var providerList = providers == null ? null : providers.ToList();
            TryGetMajorProjectVersion(out var unityVersionToUse);
            var match = Repos.GetPackageWithVersionMatch(name, "x.x.x", providerList, projectMajorVersion: unityVersionToUse);
            if (match == null)
            {
                return Repos.GetPackageWithVersionMatch(name, "x.x.x", providerList);
            }
            return match;
        }

        /// <summary>
        /// Looks up a release by name and range, with the requested version also passed as
        /// preferred, then installs it through the main overload with that exact version preferred.
        /// Returns false when no release matches.
        /// </summary>
        public bool AddVPMPackage(
            string name,
            string? version = null,
            IEnumerable<IVRCPackageProvider>? providers = null)
        {
            var providerList = providers == null ? null : providers.ToList();

            TryGetMajorProjectVersion(out var unityVersionToUse);
            // A blank version means any release, so the newest match for the project's major is
            // taken.
            var versionToUse = string.IsNullOrWhiteSpace(version) ? "x.x.x" : version;
            if (Repos.GetPackageWithVersionMatch(name, versionToUse, providerList, version, unityVersionToUse) is not { } vrcPackage)
                return false;

            return AddVPMPackage(vrcPackage, providerList, vrcPackage.Version);
        }

        /// <summary>
        /// Installs one package from either a cached zip, extracted into Packages/&lt;id&gt;, or a
        /// folder, copied there. The existing folder is deleted first unless skipDeletion is set.
        /// Any other kind of source, or any extract or copy error, logs and returns false. Access
        /// denied on the folder usually means the editor still holds files open.
        /// </summary>
        private bool AddFromCacheAsFolder(IVRCPackage package, FileSystemInfo info, bool skipDeletion = false)
        {
            if (info.Extension == ".zip")
            {
                try
                {
                    var packageFolder = GetFolderForVPMPackage(package.Id);

                    if (Directory.Exists(packageFolder) && !skipDeletion)
                        Directory.Delete(packageFolder, true);

                    // If skipDeletion left files in place and the archive contains the same names,
                    // extraction throws and is reported below as a failed extract.
                    System.IO.Compression.ZipFile.ExtractToDirectory(info.FullName, packageFolder);
                }
                catch (UnauthorizedAccessException)
                {
                    VRCLibLogger.LogError("Could not clear package folder. Please close Unity and try again");
                    return false;
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogError("Could not extract package " + info.FullName + ": " + e.Message);
                    return false;
                }
            }
            else if (info.Attributes.HasFlag(FileAttributes.Directory))
            {
                try
                {
                    // The folder branch copies over whatever is already present and never deletes
                    // first, regardless of skipDeletion.
                    info.FullName.DirectoryCopy(GetFolderForVPMPackage(package.Id), true, null, false, default, false, null);
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogError("Could not copy package " + info.FullName + ": " + e.Message);
                    return false;
                }
            }
            else
            {
                VRCLibLogger.LogError("Cannot add Package from " + info.FullName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns Packages/&lt;id&gt; under the project after checking that the full path stays
        /// inside Packages. An id such as "../Assets" throws ArgumentException. So does an empty
        /// id, because the folder then equals Packages itself, which has no trailing separator to
        /// match.
        /// </summary>
        public string GetFolderForVPMPackage(string id)
        {
            var packagesFolder = System.IO.Path.Combine(Path, "Packages");
            var packageFolder = System.IO.Path.Combine(packagesFolder, id);

            var separators = new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
            var fullPackagesFolder = System.IO.Path.GetFullPath(packagesFolder).TrimEnd(separators);
            var fullPackageFolder = System.IO.Path.GetFullPath(packageFolder).TrimEnd(separators);
            // The trailing separator in the prefix stops a sibling such as "PackagesX" from
            // passing, and the comparison ignores case.
            if (!fullPackageFolder.StartsWith(fullPackagesFolder + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Package id does not resolve to a folder inside the Packages folder: " + id, nameof(id));
            }

            return packageFolder;
        }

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
        /// Refuses to remove a git package while any UPM package in the project has a repo version
        /// listing it under Dependencies or GitDependencies, unless forceRemove is set. The removal
        /// itself is passed on with forcing turned off.
        /// </summary>
        public bool RemoveGitPackage(string id, bool forceRemove = false)
        {
            VRCLibLogger.LogInfo("UnityProject removing git package " + id + " at " + DateTime.Now.ToShortTimeString());
            // prevent removing packages that others depend on
            if (!forceRemove)
            {
                // Collects every version from every repo, so a dependency declared by any listed
                // release blocks removal, not only the installed one.
                List<IVRCPackage> allPackages = new List<IVRCPackage>();
                foreach (var repo in Repos.GetAll)
                {
                    allPackages.AddRange(repo.GetAll());
                }

                foreach (var package in _provider.GetAll())
                {
                    // Every version that the repos list is checked. A package that no repo lists
                    // is a local package and is skipped.
                    if (allPackages.Where(p => p.Id == package.Id).Any(sourcePackage =>
                        (sourcePackage.Dependencies != null && sourcePackage.Dependencies.ContainsKey(id)) ||
                        (sourcePackage.GitDependencies != null && sourcePackage.GitDependencies.ContainsKey(id))))
                    {
                        VRCLibLogger.LogError("Could not remove " + id + " due to it being a dependency of " +
                                              package.Title);
                        return false;
                    }
                }
            }


            return _provider.RemoveGitPackage(id, false);
        }

        /// <summary>
        /// Removes a package from the VPM manifest, then deletes or moves its folder. With
        /// tempLocation, files are moved there with their relative paths kept, so RollBackPackage
        /// can restore them. Earlier renamed leftovers are deleted rather than moved. Non-removable
        /// packages need force. A missing folder still counts as success once the manifest step
        /// succeeds.
        /// </summary>
        public bool RemoveVPMPackage(string id, bool force = false, string? tempLocation = null)
        {
            // The manifest's RemovePackage also receives force, so the same flag covers both
            // checks.
            if (!force && VPMPackageProvider.nonRemovablePackages.Contains(id))
            {
                VRCLibLogger.LogWarning("Not removing " + id + " because doing so would break the WeldaRia project.");
                return false;
            }

            VRCLibLogger.LogInfo("UnityProject removing VPM package " + id + " at " + DateTime.Now.ToShortTimeString());
            var manifest = VPMProjectManifest.Load(Path);
            // The manifest is changed before the folder, so a later folder failure returns false
            // with the entry already gone.
            if (!manifest.RemovePackage(id, force))
            {
                VRCLibLogger.LogVerbose("Failed to remove package from manifest, see earlier logs");
                return false;
            }

            string packageDirPath;
            try
            {
                packageDirPath = GetFolderForVPMPackage(id);
            }
            catch (ArgumentException e)
            {
                VRCLibLogger.LogWarning("Could not remove package " + id + ". " + e.Message);
                return false;
            }

            // A package listed in the manifest but never extracted is already gone from disk, so
            // this counts as success.
            if (!Directory.Exists(packageDirPath))
            {
                VRCLibLogger.LogInfo("Package directory for " + id +
                                     " doesn't exist, skipping deletion");
                return true; // Skip if already not existing
            }

            try
            {
                // Instead of deleting the directory, we'll move it to a temp directory so we can roll back in the event of failure
                if (!string.IsNullOrWhiteSpace(tempLocation))
                {
                    if (!Directory.Exists(tempLocation))
                    {
                        Directory.CreateDirectory(tempLocation);
                    }

                    foreach (var tempFile in Directory.GetFiles(packageDirPath, "*.*", SearchOption.AllDirectories))
                    {
                        var fileName = System.IO.Path.GetFileName(tempFile);
                        var folderStructure = tempFile.Replace(packageDirPath + System.IO.Path.DirectorySeparatorChar, "") ?? "";
                        var resultingDirectory = System.IO.Path.Combine(tempLocation, System.IO.Path.GetDirectoryName(folderStructure));

                        // Leftovers matching the ".__old_..." pattern are deleted instead of being
                        // kept for rollback; a failed delete is only logged at verbose level.
                        if (_oldFileRegex.IsMatch(fileName))
                        {
                            // This file has already been moved before. It's safe to delete it now.
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch (Exception e)
                            {
                                VRCLibLogger.LogVerbose($"Attempted to clean up old file but failed: {e.Message}");
                            }

                            continue;
                        }

                        if (!Directory.Exists(resultingDirectory))
                        {
                            Directory.CreateDirectory(resultingDirectory);
                        }

                        try
                        {
                            // Retain original file in temp location
                            File.Move(tempFile, System.IO.Path.Combine(resultingDirectory, fileName));

                            // Move original file back into package folder and rename it so it doesn't get imported by Unity
                            if (File.Exists(tempFile))
                            {
                                // Renames any file still at the old path with a unique prefix, so
                                // a later removal's pattern check deletes it. One that cannot be
                                // moved is logged and stays in the package.
                                var oldFilePrefix = $".__old_{Guid.NewGuid()}__";
                                File.Move(tempFile, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(tempFile), oldFilePrefix + fileName));
                            }
                        }
                        catch (Exception e)
                        {
                            VRCLibLogger.LogWarning($"Failed to move file {tempFile}: {e.Message}");
                        }
                    }

                    VRCLibLogger.LogVerbose($"Moved package contents to {tempLocation}");
                }
                else
                {
                    // Remove the directory
                    Directory.Delete(packageDirPath, true);
                }

                return true;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogWarning("Could not remove package " + id + " at " + packageDirPath + ". " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Drops the lock entry before re-adding from the package's Url, so the UPM provider
        /// registers the package again under its id.
        /// </summary>
        public void UpdateGitPackage(IVRCPackage package)
        {
            _lockProvider.RemovePackage(package);
            AddGitPackage(package.Id, package.Url);
        }

        /// <summary>
        /// Delegates with default providers, preferred version and Unity check, ignoring whether
        /// the install succeeded.
        /// </summary>
        public void UpdateVPMPackage(IVRCPackage package)
        {
            AddVPMPackage(package);
        }

        /// <summary>
        /// Only the UPM provider is asked, so VPM packages are not found here; GetSDKType and the
        /// VPM provider cover those.
        /// </summary>
        public bool HasPackage(string id)
        {
            if (_provider == null)
            {
                return false;
            }

            return _provider.HasPackage(id);
        }

        /// <summary>
        /// Compares the guid stored in the path's ".meta" file with the given one; a missing or
        /// unreadable meta file gives false.
        /// </summary>
        private static bool FileGuidMatches(string path, string guid)
        {
            if (guid.Equals(""))
            {
                return true;
            }
            MetaFile meta = MetaFile.GetMetaFileAtPath(path + ".meta");

            if (meta == null)
                return false;

            if (meta.guid.Equals(guid))
            {
                return true;
            }
            VRCLibLogger.LogInfo("Returning false, found no matching guid");
            return false;
        }
    }
}
