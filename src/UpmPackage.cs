/*
 * Adapts package.json-style data to the package interface: a nested source object holds the JSON
 * fields, and each interface property reads one of them. The object can come from JSON text, from
 * a file, from a ready source, or from the values of another package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using VRC.Utilities.Packages;

namespace VRC.PackageManagement
{
    public class UPMPackage : IVRCPackage
    {
        /// <summary>
        /// The field names mirror the package.json keys, so JSON deserialization fills them by
        /// name; displayName backs Title.
        /// </summary>
        public class UPMPackageSource
        {
            public string name;
            public string version;
            public string description;
            public string displayName;
            public Dictionary<string, string> dependencies;

            public UPMPackageSource(IVRCPackage package)
            {
                name = package.Id;
                version = package.Version;
                description = package.Description;
                displayName = package.Title;
                dependencies = package.Dependencies;
            }
        }
        private UPMPackageSource _source;

        public string Id => _source.name;

        public string Version => _source.version;

        public string Description => _source.description;

        public string Title => _source.displayName;

        public Dictionary<string, string> Dependencies => _source.dependencies;

        /// <summary>
        /// These two are always null, because the source holds no git dependencies or URL.
        /// </summary>
        public Dictionary<string, string> GitDependencies => null;

        public string Url => null;

        public UPMPackage(string source)
        {
            _source = JsonConvert.DeserializeObject<UPMPackageSource>(source, Settings.JsonReadOptions);
        }

        public UPMPackage(UPMPackageSource source)
        {
            _source = source;
        }

        public UPMPackage(IVRCPackage package)
        {
            _source = new UPMPackageSource(package);
        }

        public static UPMPackage FromPath(string path)
        {
            return new UPMPackage(File.ReadAllText(path));
        }
    }
}
