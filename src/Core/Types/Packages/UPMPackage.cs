/*
 * Wraps the fields of a Unity package.json in a UPMPackageSource and exposes them through the
 * IVRCPackage interface. A UPMPackage is built from raw JSON text, from a file path, from a
 * ready-made source object, or by copying the common fields of any other IVRCPackage. Every
 * interface property reads straight through to the shared source object. Features that plain Unity
 * packages lack, such as git or VPM dependencies, URLs, headers and legacy packages, always report
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core.Types.Packages {
    public class UPMPackage : IVRCPackage {
        /// <summary>
        /// Single backing store for every property below; no property reads any other state.
        /// </summary>
        private UPMPackageSource _source;
        public string Id => _source.name;
        public string Version => this._source.version;
        public string Description => this._source.description;
        public string Title => this._source.displayName;

        /// <summary>
        /// Returns the source's own dictionary, so a caller that edits it changes this package.
        /// </summary>
        public Dictionary<string, string> Dependencies => this._source.dependencies;
        public Dictionary<string, string> GitDependencies => null;
        public Dictionary<string, string> VPMDependencies {
            get => null;
            // The setter only logs and discards the value, so the getter keeps returning null.
            set => VRCLibLogger.LogInfo("Can't set vpmDependencies for UPMPackage");
        }
        public string Url => null;
        public string LocalPath { get; set; }

        [JsonIgnore]
        public string Repo { get; set; }
        [JsonIgnore]
        public string ZipSHA256 { get; set; }
        [JsonIgnore]
        public Dictionary<string, string> Headers => null;
        [JsonIgnore]
        public List<string> LegacyPackages => null;

        public string UnityVersion => _source.unity;

        public UPMPackage(string source) {
            // Reads the JSON with the shared Settings.JsonReadOptions.
            _source = JsonConvert.DeserializeObject<UPMPackageSource>(source, Settings.JsonReadOptions);
        }

        public UPMPackage(UPMPackageSource source) {
            _source = source;
        }

        public UPMPackage(IVRCPackage package) {
            // Copies the interface values field by field, so any IVRCPackage, including a
            // VRCPackageManifest, can be viewed as a plain Unity package.
            _source = new UPMPackageSource(package);
        }

        public static UPMPackage FromPath(string path) {
            // Reads the whole file as text and hands it to the JSON-string constructor.
            return new UPMPackage(File.ReadAllText(path));
        }

        /// <summary>
        /// Public lowercase fields so the JSON keys of a package.json bind to them by name.
        /// </summary>
        public class UPMPackageSource {
            public string name;
            public string version;
            public string description;
            public string displayName;
            public string unity;
            public Dictionary<string, string> dependencies;

            /// <summary>
            /// Used when the fields are read from a package.json.
            /// </summary>
            public UPMPackageSource() {
            }

            public UPMPackageSource(IVRCPackage package) {
                name = package.Id;
                version = package.Version;
                description = package.Description;
                displayName = package.Title;
                unity = package.UnityVersion;
                // The dependency dictionary is assigned by reference, not copied.
                dependencies = package.Dependencies;
            }
        }
    }
}
