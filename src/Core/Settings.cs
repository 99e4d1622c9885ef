/*
 * Keeps the user's settings in one JSON file in the data folder. Load returns a fresh default
 * instance when the file is absent or deserializes to null, and Save recreates the data folder
 * before overwriting the file. Both serializer setting sets are public and static, so other
 * readers can share them.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Deserializer;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The user's settings, kept as settings.json in the library's data folder.
    /// </summary>
    public class Settings
    {
        private static readonly string SettingsPath = Path.Combine(VCC.DataPath, "settings.json");

        /// <summary>
        /// Maps the interfaces IVRCPackage and IVRCPackageVersionList to concrete classes, so JSON
        /// fields declared with those interfaces can be deserialized.
        /// </summary>
        public static JsonSerializerSettings JsonReadOptions = new JsonSerializerSettings
        {
            Converters =
            {
                new ConcreteTypeConverter<IVRCPackage, VRCPackageManifest>(),
                new ConcreteTypeConverter<IVRCPackageVersionList, VRCPackageVersionList>()
            }
        };

        /// <summary>
        /// Leaves null fields out when writing, so unset values never appear in the saved text.
        /// </summary>
        public static JsonSerializerSettings JsonWriteOptions = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        public HashSet<VPMPackageProvider.SerializableCreationInfo> userRepos = new HashSet<VPMPackageProvider.SerializableCreationInfo>();
        public List<string> userPackageFolders = new List<string>();
        public bool showPrereleasePackages;
        public string projectBackupPath = Path.Combine(VCC.DataPath, "Backups");

        /// <summary>
        /// A missing file gives the defaults.
        /// </summary>
        public static Settings Load()
        {
            if (!File.Exists(SettingsPath))
            {
                return new Settings();
            }

            return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SettingsPath), JsonReadOptions) ?? new Settings();
        }

        public void Save()
        {
            // Creating the folder first lets the very first save succeed; CreateDirectory does
            // nothing when the folder already exists.
            Directory.CreateDirectory(VCC.DataPath);
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(this, JsonWriteOptions));
        }
    }
}
