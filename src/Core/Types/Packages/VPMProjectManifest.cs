/*
 * Reads and writes a project's Packages/vpm-manifest.json, which holds the requested packages
 * (dependencies) and the resolved set (locked). Its static methods check a project against that
 * file and act on it. ResolveIsNeeded finds listed packages that are missing or legacy, and
 * CanResolveProject asks the providers whether each one can be found. Resolve installs what is
 * missing, CleanUpUnavailablePackages drops what cannot be found, and Nuke with Reinstall deletes
 * the locked package folders and resolves again. Each of these methods takes the "locked" list
 * when it has entries and falls back to "dependencies" otherwise. Each also builds its own
 * UnityProject from the directory it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Providers;

namespace VRC.PackageManagement.Core.Types.Packages {
    public class VPMProjectManifest {
        /// <summary>
        /// Verdict for one package in CanResolveProject, along with a readable reason.
        /// </summary>
        public struct ResolveResult
        {
            public bool canResolve;
            public string reason;
        }
        /// <summary>
        /// Per-package entry stored under both dependencies and locked in the manifest JSON.
        /// </summary>
        public class VPMPackageInfoMinimal {
            public string version;
            public string packageUrl;
            public string repoUrl;
            public Dictionary<string, string> dependencies;
        }

        /// <summary>
        /// Private, so it is left out of the JSON; Load sets it so that Save knows where to write.
        /// </summary>
        private string _absolutePath;

        public Dictionary<string, VPMPackageInfoMinimal> dependencies =
            new Dictionary<string, VPMPackageInfoMinimal>();

        public Dictionary<string, VPMPackageInfoMinimal> locked =
            new Dictionary<string, VPMPackageInfoMinimal>();

        public static string pathFromRoot = "Packages";
        public static string filename = "vpm-manifest.json";

        /// <summary>
        /// Creates the parent folder first, so saving a new manifest works in a project that has no
        /// Packages folder yet.
        /// </summary>
        public void Save() {
            var directory = Directory.GetParent(_absolutePath);
            if (directory != null) {
                Directory.CreateDirectory(directory.FullName);
            }

            File.WriteAllText(_absolutePath,
                JsonConvert.SerializeObject(this, Settings.JsonWriteOptions)
            );
        }

        /// <summary>
        /// Refuses when id is not in locked. Unless force is set, it also refuses when any locked
        /// entry lists id among its dependencies. On success it removes id from both maps and
        /// writes the file at once.
        /// </summary>
        public bool RemovePackage(string id, bool force = false) {
            if (!this.locked.ContainsKey(id)) {
                VRCLibLogger.LogVerbose($"Package {id} does not exist in the locked list, aborting removal");
                return false;
            }

            foreach (KeyValuePair<string, VPMPackageInfoMinimal> entry in this.locked) {
                string packageId = entry.Key;
                VPMPackageInfoMinimal package = entry.Value;
                // Example: if locked holds A with dependencies {B: 1.0.0}, then RemovePackage("B")
                // fails, while RemovePackage("B", true) removes B and leaves A's dependency entry
                // as it is.
                if (!force && package.dependencies != null && package.dependencies.ContainsKey(id)) {
                    VRCLibLogger.LogError($"Could not remove {id} due to it being a dependency of {packageId}");
                    return false;
                }
            }

            this.dependencies.Remove(id);
            this.locked.Remove(id);

            this.Save();
            return true;
        }

        public static bool Exists(string projectDirectory, out string manifestPath) {
            // manifestPath is filled in even when the file does not exist, so Load can create the
            // file at that path.
            manifestPath = Path.Combine(projectDirectory, pathFromRoot, filename);
            return File.Exists(manifestPath);
        }

        /// <summary>
        /// Loading has a side effect: a missing manifest is created empty and saved at once, so
        /// after this call the file and its Packages folder exist.
        /// </summary>
        public static VPMProjectManifest Load(string projectDirectory) {
            bool exists = Exists(projectDirectory, out string manifestPath);
            if (!exists) {
                VPMProjectManifest manifest = new VPMProjectManifest {
                    _absolutePath = manifestPath
                };
                manifest.Save();
                return manifest;
            }

            var json = File.ReadAllText(manifestPath);
            // Uses the default serializer settings, unlike the package classes that pass
            // Settings.JsonReadOptions.
            var data = JsonConvert.DeserializeObject<VPMProjectManifest>(json);

            data._absolutePath = manifestPath;
            return data;
        }

        /// <summary>
        /// Returns true as soon as a listed package is either legacy or not returned by the
        /// project's VPMProvider for the listed version. It returns false for an invalid project,
        /// for a project with no manifest, or when every listed package is found.
        /// </summary>
        public static bool ResolveIsNeeded(string targetDir) {
            VRCLibLogger.LogVerbose($"Checking if resolve is needed for {targetDir}");
            var project = new UnityProject(targetDir);
            if (!project.valid) {
                VRCLibLogger.LogError($"Could not resolve manifest for invalid project in {targetDir}");
                return false;
            }

            if (!Exists(targetDir, out string manifestPath)) {
                VRCLibLogger.LogVerbose($"No manifest found, resolve is not needed for {targetDir}");
                return false;
            }

            // Exists has already confirmed the file, so this Load reads it rather than creating
            // one.
            var manifest = Load(targetDir);

            var listing = manifest.locked is {Count: > 0} ? manifest.locked : manifest.dependencies;

            List<string> olderLegacyPackages = project.VPMProvider.GetLegacyPackages();

            foreach (KeyValuePair<string, VPMPackageInfoMinimal> entry in listing) {
                string packageId = entry.Key;
                string version = entry.Value.version;
                if (olderLegacyPackages.Contains(packageId)) {
                    VRCLibLogger.LogVerbose(
                        $"Legacy package {packageId} found, resolve is needed for {targetDir}");
                    return true;
                }

                var info = project.VPMProvider.GetPackage(packageId, version);
                if (info == null) {
                    VRCLibLogger.LogVerbose(
                        $"Package {packageId} {version} not found, resolve is needed for {targetDir}");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills resolveAvailability with one entry per listed package, keyed as "id @ version". It
        /// returns true only when none of them is unresolvable. When resolving is not needed and
        /// allPackages is false, it returns false with an empty map, so a false result alone does
        /// not mean something is missing.
        /// </summary>
        public static bool CanResolveProject(
            string targetDir,
            out Dictionary<string, ResolveResult> resolveAvailability,
            bool          allPackages = false,
            IEnumerable<IVRCPackageProvider> providers = null) {
            resolveAvailability = new Dictionary<string, ResolveResult>();

            // For now, we want to only display a project *cannot* be resolved if it has installed packages
            // No packages defined = no need to be worried about all packages resolving, that can happen when
            // the user decides to add packages
            var project = new UnityProject(targetDir);
            if (!project.valid) {
                VRCLibLogger.LogError($"Could not resolve manifest for invalid project in {targetDir}");
                return false;
            }

            bool resolveNeeded = ResolveIsNeeded(targetDir);
            
            if (!resolveNeeded && !allPackages) {
                return false;
            }

            var manifest = Load(targetDir);
            if (manifest == null) {
                return false;
            }

            var listing = manifest.locked is {Count: > 0} ? manifest.locked : manifest.dependencies;

            // Materializes the providers once so the lookup in the loop does not re-enumerate
            // them; null stays null.
            var providerList = providers?.ToList();
            // The success flag is ignored; whatever value the out parameter holds is passed on to
            // the lookup.
            project.TryGetMajorProjectVersion(out int majorUnityProjectSDKVersion);

            foreach (KeyValuePair<string, VPMPackageInfoMinimal> entry in listing) {
                string packageId = entry.Key;
                string version = entry.Value.version;

                // With allPackages set, packages that are already installed are still checked
                // against the providers, so every listed package gets an entry.
                if (project.VPMProvider.GetPackage(packageId, version) != null && !allPackages) {
                    // This is fine, everything is already downloaded
                    continue;
                }

                var packageFromAnyProvider = Repos.GetPackageWithVersionMatch(
                    packageId,
                    version,
                    providerList,
                    version,
                    majorUnityProjectSDKVersion
                );

                if (packageFromAnyProvider == null) {
                    // Not installed and not in any providers, cannot be resolved
                    string packageIdent = $"{packageId} @ {version}";

                    // Keys cannot collide, because each one comes from a distinct key of the
                    // listing dictionary.
                    resolveAvailability.Add(
                        packageIdent,
                        new ResolveResult{
                            canResolve = false,
                            reason = "Package does not exist in any of the added listings"}
                    );
                } else {
                    // we don't have to do any additional checks, the filter on the providers should've handled all of that
                    string packageIdent = $"{packageId} @ {version}";
                    resolveAvailability.Add(
                        packageIdent,
                        new ResolveResult{
                            canResolve=true,
                            reason="Package is available"}
                    );
                }
            }

            // An empty map counts as resolvable, for example when the listing has no entries.
            return resolveAvailability.Count(entry => !entry.Value.canResolve) == 0;
        }

        /// <summary>
        /// Drops every package that CanResolveProject marks as unresolvable, forcing removal past
        /// dependents. A failed removal sets the result to false, but the loop carries on with the
        /// rest. When no resolve is needed, the map comes back empty, so nothing is removed and
        /// true is returned.
        /// </summary>
        public static bool CleanUpUnavailablePackages(string targetDir, IEnumerable<IVRCPackageProvider> providers = null) {
            if (CanResolveProject(targetDir, out var resolveAvailability, providers: providers)) {
                VRCLibLogger.LogVerbose("All packages are available, no need to clean up");
                return false;
            }

            UnityProject project = new UnityProject(targetDir);
            bool success = true;
            
            foreach (KeyValuePair<string, ResolveResult> entry in resolveAvailability) {
                string resolveIdent = entry.Key;
                var result = entry.Value;
                if (result.canResolve) {
                    continue;
                }

                // Recovers the id from the "id @ version" key; for example, "com.example.tool @
                // 1.2.0" becomes "com.example.tool".
                string packageId = resolveIdent.Split('@')[0].Trim();
                bool removed = project.RemoveVPMPackage(packageId, true);
                if (success && !removed) {
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Returns true when nothing needs resolving or every missing package is added. Packages
        /// already reported by the VPMProvider are skipped. A failed package that is also legacy is
        /// removed from the project instead of failing the call.
        /// </summary>
        public static bool Resolve(
            string targetDir,
            IEnumerable<IVRCPackageProvider> providers = null) {
            UnityProject project = new UnityProject(targetDir);
            if (!project.valid) {
                VRCLibLogger.LogError($"Could not resolve manifest for invalid project in {targetDir}");
                return false;
            }

            // Should we run this everytime? Technically, resolve won't be run twice, since it will have already applied
            // and will not be applied again until the file change list passes
            DeleteLegacyPackageFolders(targetDir);
            
            if (!ResolveIsNeeded(targetDir)) {
                return true;
            }

            var manifest = Load(targetDir);
            if (manifest == null) {
                return true;
            }

            var listing = manifest.locked is {Count: > 0} ? manifest.locked : manifest.dependencies;

            var failedAdding = new List<string>();


            foreach (KeyValuePair<string, VPMPackageInfoMinimal> entry in listing) {
                string packageId = entry.Key;
                string version = entry.Value.version;

                if (project.VPMProvider.GetPackage(packageId, version) != null) {
                    continue;
                }

                if (!project.AddVPMPackage(packageId, version, providers)) {
                    VRCLibLogger.LogError($"Could not resolve package {packageId} {version}");
                    failedAdding.Add(packageId);
                    continue;
                }

                VRCLibLogger.LogInfo($"Resolved package {packageId} {version}");
            }

            // Remove failed packages that are legacy packages
            var legacyPackages = project.VPMProvider.GetLegacyPackages();

            // Example: if A and L both fail to add and only L is legacy, L is still removed below,
            // but A makes the whole call return false.
            bool resolveFailed = failedAdding.Any(p => !legacyPackages.Contains(p));

            foreach (string package in failedAdding.Where(p => legacyPackages.Contains(p))) {
                project.RemoveVPMPackage(package, true);
            }

            if (resolveFailed) {
                return false;
            }

            VRCLibLogger.LogInfo($"Resolved all VPM Packages in {targetDir}");

            return true;
        }

        /// <summary>
        /// Deletes each folder under Packages whose package.json parses and whose name appears in
        /// locked. The manifest itself is left untouched, so its list still says what to reinstall.
        /// Folders without a readable manifest are skipped. The first exception stops the loop and
        /// returns false, leaving later folders in place.
        /// </summary>
        public static bool Nuke(string targetDir) {
            var project = new UnityProject(targetDir);
            if (!project.valid) {
                VRCLibLogger.LogError($"Could not resolve manifest for invalid project in {targetDir}");
                return false;
            }
            VRCLibLogger.LogVerbose($"Removing all VPM packages from project {project.Path}");

            string packagesDir = Path.Combine(project.Path, "Packages");
            // If the manifest is missing, Load creates it together with the Packages folder, so
            // the enumeration below has a folder to read. The new manifest has an empty locked
            // map, so nothing is deleted.
            var manifest = Load(project.Path);
            // ToList takes a snapshot before any folder is deleted during the loop.
            foreach (string packageDir in Directory.EnumerateDirectories(packagesDir).ToList()) {
                try {
                    string manifestPath = Path.Combine(packageDir, "package.json");
                    if (!File.Exists(manifestPath)) {
                        continue;
                    }

                    IVRCPackage package = VRCPackageManifest.GetManifestAtPath(manifestPath);
                    if (package == null) {
                        continue;
                    }
                    if (!manifest.locked.ContainsKey(package.Id)) {
                        continue;
                    }
                    VRCLibLogger.LogVerbose($"Nuking package {package.Id}");
                    Directory.Delete(packageDir, true);
                } catch (Exception e) {
                    VRCLibLogger.LogError($"Failed to nuke package at {packageDir}: {e}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A failed Nuke is only logged as a warning; Resolve then runs either way, and its result
        /// is what this method returns.
        /// </summary>
        public static bool Reinstall(
            string targetDir,
            IEnumerable<IVRCPackageProvider> providers = null) {
            var project = new UnityProject(targetDir);
            if (!project.valid) {
                VRCLibLogger.LogError($"Could not resolve manifest for invalid project in {targetDir}");
                return false;
            }
            VRCLibLogger.LogVerbose($"Reinstalling all the packages in {project.Path}");
            if (!Nuke(targetDir)) {
                VRCLibLogger.LogWarning("Something went wrong while nuking packages, will proceed with resolve");
            }
            VRCLibLogger.LogVerbose("Resolving packages after nuking");

            return Resolve(targetDir, providers);
        }

        /// <summary>
        /// Recursively deletes the folder of every package the VPMProvider reports as legacy,
        /// skipping those with no folder. Unlike the other entry points, it does not check that the
        /// project is valid.
        /// </summary>
        public static void DeleteLegacyPackageFolders(string projectPath) {
            var project = new UnityProject(projectPath);
            var legacyPackages = project.VPMProvider.GetLegacyPackages();
            foreach (string legacyPackage in legacyPackages) {
                string legacyPackagePath = project.GetFolderForVPMPackage(legacyPackage);

                if (!Directory.Exists(legacyPackagePath)) {
                    continue;
                }

                VRCLibLogger.LogInfo($"Removing legacy package folder: {legacyPackagePath}");
                Directory.Delete(legacyPackagePath, true);
            }
        }
    }

}
