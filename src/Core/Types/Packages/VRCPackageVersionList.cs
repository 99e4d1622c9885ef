/*
 * Holds every known version of one package in a map from version string to package.
 * VersionsDescending and LatestVersion reload Settings on each access and apply its prerelease
 * preference. Newest-first ordering follows semantic versioning. The constructors build the map
 * from one package, by copying another list, by taking a given dictionary, or empty. Save writes
 * the list as JSON, and Clone copies the map while sharing the package objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SemanticVersioning;

namespace VRC.PackageManagement.Core.Types.Packages {
    public class VRCPackageVersionList : IVRCPackageVersionList {
        [JsonProperty("versions")] public Dictionary<string, IVRCPackage> Versions { get; set; }

        /// <summary>
        /// Keeps unparsable versions and stable versions, and keeps prereleases only when
        /// showPrereleasePackages is on. Unparsable versions sort as 0.0.0, so they end up last.
        /// Example: with the setting off, {"1.0.0", "2.0.0-beta", "junk"} yields 1.0.0, then junk.
        /// </summary>
        [JsonIgnore] public IOrderedEnumerable<IVRCPackage> VersionsDescending {
            get {
                var settings = Settings.Load();
                return
                    Versions.Values.Where(
                                p => !SemanticVersioning.Version.TryParse(p.Version, out var semanticVersion) ||
                                     !semanticVersion.IsPreRelease || settings.showPrereleasePackages)
                            .OrderByDescending(p => SemanticVersioning.Version.TryParse(p.Version, out var semanticVersion)
                                         ? semanticVersion
                                         : new SemanticVersioning.Version(0, 0, 0));
            }
        }

        /// <summary>
        /// Returns the first entry of VersionsDescending, or null when nothing passes the filter.
        /// </summary>
        [JsonIgnore] public IVRCPackage LatestVersion {
            get {
                var settings = Settings.Load();
                if (settings.showPrereleasePackages) {
                    return VersionsDescending.FirstOrDefault();
                }
                else {
                    return VersionsDescending.FirstOrDefault(p => !SemanticVersioning.Version.Parse(p.Version).IsPreRelease);
                }
            }
        }

        public VRCPackageVersionList(IVRCPackage package)
        {
            // On a null package or version the error is only logged and Versions stays null.
            if (package == null || package.Version == null) {
                VRCLibLogger.LogError("Package should not be null");
                return;
            }
            Versions = new Dictionary<string, IVRCPackage> { { package.Version, package } };
        }

        public VRCPackageVersionList(string id,
                                     IVRCPackageVersionList list)
        {
            Versions = new Dictionary<string, IVRCPackage>();
            // Builds a new dictionary, but the package objects are shared with the source list.
            foreach (KeyValuePair<string, IVRCPackage> entry in list.Versions)
            {
                Versions.Add(entry.Key, entry.Value);
            }
        }

        public VRCPackageVersionList(
            Dictionary<string, IVRCPackage> original)
        {
            // Keeps the caller's dictionary itself, so later changes on either side show up in
            // both.
            Versions = original;
        }

        public VRCPackageVersionList() {
            Versions = new Dictionary<string, IVRCPackage>();
        }

        public void Save(string path) {
            File.WriteAllText(path, JsonConvert.SerializeObject(this,  Settings.JsonWriteOptions));
        }

        /// <summary>
        /// Shallow copy: the new list gets its own dictionary, so adding or removing versions does
        /// not affect this one, but the packages are the same objects.
        /// </summary>
        public VRCPackageVersionList Clone() {
            var list = new Dictionary<string, IVRCPackage>();
            foreach (KeyValuePair<string, IVRCPackage> entry in Versions) {
                list.Add(entry.Key, entry.Value);
            }

            return new VRCPackageVersionList(list);
        }
    }
}
