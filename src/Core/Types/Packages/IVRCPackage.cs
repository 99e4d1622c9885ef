/*
 * Describes a package manifest whose properties map to JSON keys through Json.NET attributes. Most
 * properties are read-only; only the vpmDependencies map and the local path can be set through
 * this interface.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core.Types.Packages
{
    public interface IVRCPackage
    {
        [JsonProperty("id")]
        string Id { get; }
        [JsonProperty("version")]
        string Version { get; }
        [JsonProperty("description")]
        string Description { get; }
        /// <summary>
        /// The JSON key is displayName, not title, so serialized manifests use that name for this
        /// property.
        /// </summary>
        [JsonProperty("displayName")]
        string Title { get; }

        [JsonProperty("unity")]
        string UnityVersion { get; }
        [JsonProperty("dependencies")]
        Dictionary<string, string> Dependencies { get; }
        [JsonProperty("gitDependencies")]
        Dictionary<string, string> GitDependencies { get; }

        /// <summary>
        /// Unlike the other dependency maps, this one has a setter, so callers can replace it after
        /// loading.
        /// </summary>
        [JsonProperty("vpmDependencies")]
        Dictionary<string, string> VPMDependencies { get; set; }

        [JsonProperty("url")]
        string Url { get; }

        [JsonProperty("localPath")]
        string LocalPath { get; set; }

        [JsonProperty("repo")]
        string Repo { get; }

        [JsonProperty("zipSHA256")]
        string ZipSHA256 { get; }
        [JsonProperty("headers")]
        Dictionary<string, string> Headers { get; }
        [JsonProperty("legacyPackages")]
        List<string> LegacyPackages { get; }
    }
}
