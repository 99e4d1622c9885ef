/*
 * Models a package.json with public fields whose names match its JSON keys, and implements
 * IVRCPackage through JSON-ignored properties that read those fields. GetManifestAtPath loads a
 * manifest from disk and records its folder in LocalPath, and Save writes it back to that folder.
 * CanBeAddedTo checks the package's dependencies against the project's SDK type and legacy list.
 * GetChangeType decides by semantic version whether replacing an installed copy is an upgrade or a
 * downgrade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SemanticVersioning;

namespace VRC.PackageManagement.Core.Types.Packages {
    public class VRCPackageManifest : IVRCPackage {
        public const string Filename = "package.json";

        // Basic info
        public string name;
        public string displayName;
        public string version;
        public string unity;
        public string description;

        public Dictionary<string, string> dependencies;
        public Dictionary<string, string> gitDependencies;
        public Dictionary<string, string> vpmDependencies;

#region Unused and unimplemented

        // File lists from UPM but we should ignore it
        // Samples
        public Sample[] samples;

        // Changelog URL
        public string changelogUrl;

        // Author name and email and URL
        public Author author;

        // Documentation URL
        public string documentationUrl;

        // Keywords
        public string[] keywords;
        public string license;
        public string licensesUrl;

        // VPM Stuff
        public string unityRelease;
        public string weldariaVersion;
#endregion

        /// <summary>
        /// Defaults to true, so a manifest that omits the key deserializes as hidden.
        /// </summary>
        public bool hideInEditor = true;

        /// <summary>
        /// Newtonsoft's ShouldSerialize naming convention: the field is written only when it is
        /// false, so the default value is never saved.
        /// </summary>
        public bool ShouldSerializehideInEditor() {
            return !this.hideInEditor;
        }

        public string repo;
        public string zipSHA256;
        public string url;
        public Dictionary<string, string> headers;

        // Reserved while this is WIP so we don't have to refactor all the code later
        public Dictionary<string, string> legacyFolders;
        public Dictionary<string, string> legacyFiles;
        public List<string> legacyPackages;

        // Implementations
        [JsonIgnore]
        public string Id => name;

        [JsonIgnore]
        public string Version => version;

        [JsonIgnore]
        public string Description => description;

        [JsonIgnore]
        public string Title => displayName;

        [JsonIgnore]
        public Dictionary<string, string> Dependencies => dependencies;

        [JsonIgnore]
        public Dictionary<string, string> GitDependencies => gitDependencies;

        [JsonIgnore]
        public Dictionary<string,string> VPMDependencies {
            // Creates an empty dictionary on first read and stores it, so the getter never returns
            // null and the field is no longer null afterwards.
            get => vpmDependencies ?? (vpmDependencies = new Dictionary<string, string>());
            set => vpmDependencies = value;
        }
        
        [JsonIgnore]
        public string Url => url;

        public string LocalPath { get; set; }

        [JsonIgnore]
        public string Repo => repo;

        [JsonIgnore]
        public string ZipSHA256 => zipSHA256;

        [JsonIgnore]
        public Dictionary<string, string> Headers => headers;

        [JsonIgnore]
        public string UnityVersion => unity;

        [JsonIgnore]
        public List<string> LegacyPackages => legacyPackages;

        /// <summary>
        /// Returns null when the JSON is null, has no name, or fails to deserialize; the last case
        /// is logged as fatal. File.ReadAllText sits outside the try, so a missing or unreadable
        /// file throws to the caller.
        /// </summary>
        public static IVRCPackage GetManifestAtPath(string manifestPath) {
            string json = File.ReadAllText(manifestPath);
            try {
                var manifest = FromJson(json);
                if (manifest == null || manifest.name == null) {
                    VRCLibLogger.LogError($"Could not parse manifest for package at {manifestPath}");
                    return null;
                }

                // LocalPath becomes the folder that holds package.json, which is where Save writes
                // later.
                manifest.LocalPath = new FileInfo(manifestPath).DirectoryName;

                return manifest;
            }
            catch (Exception e) {
                VRCLibLogger.Log.Fatal($"Couldn't deserialize {manifestPath}: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// LocalPath must already be set, for example by GetManifestAtPath, or the target path
        /// cannot be built.
        /// </summary>
        public void Save() {
            File.WriteAllText(
                Path.Combine(LocalPath, Filename),
                ToJson(this)
            );
        }

        /// <summary>
        /// Example: ("Packages", "com.example.tool") gives Packages/com.example.tool/package.json.
        /// A blank argument is logged and yields null.
        /// </summary>
        private static string GetManifestPath(string searchDir, string packageId) {
            if (string.IsNullOrWhiteSpace(searchDir) || string.IsNullOrWhiteSpace(packageId)) {
                VRCLibLogger.LogError($"Can't get manifest path in dir: {searchDir} for package: {packageId}");
                return null;
            }

            return Path.Combine(searchDir, packageId, Filename);
        }

        public static VRCPackageManifest FromJson(string json) {
            return JsonConvert.DeserializeObject<VRCPackageManifest>(json, Settings.JsonReadOptions);
        }

        public static string ToJson(VRCPackageManifest manifest) {
            return JsonConvert.SerializeObject(manifest, Settings.JsonWriteOptions);
        }

        public VRCPackageManifest() {
        }

        /// <summary>
        /// Every dictionary left null by the caller becomes empty. vpmDependencies is not a
        /// parameter, so it always starts empty here, and unity is left unset.
        /// </summary>
        public VRCPackageManifest(
            string     itemPackageId,
            string     itemVersion,
            string     itemDescription,
            string     itemName,
            Dictionary<string, string> dependencies = null,
            Dictionary<string, string> gitDependencies = null,
            Dictionary<string, string> legacyFolders = null,
            Dictionary<string, string> legacyFiles = null,
            string url = null
        ) {
            name = itemPackageId;
            version = itemVersion;
            description = itemDescription;
            displayName = itemName;
            this.dependencies = dependencies ?? new Dictionary<string, string>();
            this.gitDependencies = gitDependencies ?? new Dictionary<string, string>();
            vpmDependencies ??= new Dictionary<string, string>();
            this.legacyFolders = legacyFolders ?? new Dictionary<string, string>();
            this.legacyFiles = legacyFiles ?? new Dictionary<string, string>();
            this.url = url;
        }

        /// <summary>
        /// The project's SDK type decides the check. Unknown and starter projects accept any
        /// package. Avatar projects reject packages that reach the worlds package, and world
        /// projects reject those that reach the avatars package. Any SDK type not named in the
        /// switch keeps canAdd false. A package passing that test is still rejected if the project
        /// lists its id as legacy.
        /// </summary>
        public bool CanBeAddedTo(UnityProject project) {
            bool canAdd = false;
            switch (project.GetSDKType()) {
                case UnityProject.ProjectSDKType.Unknown:
                case UnityProject.ProjectSDKType.StarterGit:
                case UnityProject.ProjectSDKType.StarterVPM:
                    canAdd = true;
                    break;
                case UnityProject.ProjectSDKType.LegacySDK3Avatar:
                case UnityProject.ProjectSDKType.AvatarGit:
                case UnityProject.ProjectSDKType.AvatarVPM:
                    canAdd = !ContainsWorldDependencies();
                    break;
                case UnityProject.ProjectSDKType.LegacySDK3World:
                case UnityProject.ProjectSDKType.WorldGit:
                case UnityProject.ProjectSDKType.WorldVPM:
                    canAdd = !ContainsAvatarDependencies(project);
                    break;
            }

            if (!canAdd) {
                return false;
            }

            var legacyPackages = project.VPMProvider.GetLegacyPackages();
            
            return !legacyPackages.Contains(this.Id);
        }

        public bool ContainsWorldDependencies() {
            // A false return counts as having no world dependency.
            if (!Repos.GetAllDependencies(this, out var allDependencies)) {
                return false;
            }
            return Id == "com.weldaria.worlds" || allDependencies.ContainsKey("com.weldaria.worlds");
        }

        public bool ContainsAvatarDependencies(UnityProject project) {
            // Unlike the world check, this one passes the project's installed versions into the
            // dependency lookup.
            if (!Repos.GetAllDependencies(this, out var allDependencies, installedVersions: project.GetInstalledVersions())) {
                return false;
            }

            return Id == "com.weldaria.avatars" || allDependencies.ContainsKey("com.weldaria.avatars");
        }

        /// <summary>
        /// Throws when the ids differ or the version strings are equal. Both versions are parsed as
        /// semantic versions, so a malformed string throws. A new version greater than or equal to
        /// the old one counts as Upgraded.
        /// </summary>
        public PackageChangeset.ChangeType GetChangeType(VRCPackageManifest packageToOverwrite) {
            if (packageToOverwrite.Id != this.Id) {
                throw new ArgumentException("Can't get change type for packages with different IDs");
            }

            if (packageToOverwrite.Version == this.Version) {
                throw new ArgumentException("Can't get change type for identical packages");
            }

            var newVersion = SemanticVersioning.Version.Parse(this.Version);
            var oldVersion = SemanticVersioning.Version.Parse(packageToOverwrite.Version);
            // Example: this 1.2.0 replacing 1.10.0 compares numerically as lower, so the result is
            // Downgraded even though a plain string comparison would order them the other way.
            if (newVersion.CompareTo(oldVersion) >= 0) {
                return PackageChangeset.ChangeType.Upgraded;
            }

            return PackageChangeset.ChangeType.Downgraded;
        }
    }
}
