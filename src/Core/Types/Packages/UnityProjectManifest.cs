/*
 * Models the manifest as package ids mapped to version strings, plus a scoped registry list that
 * starts null, unlike dependencies.
 */
using System.Collections.Generic;

namespace VRC.PackageManagement.Core.Types.Packages
{
    /// <summary>
    /// The project's Unity manifest, Packages/manifest.json.
    /// </summary>
    public class UnityProjectManifest
    {
        public static string pathFromRoot = "Packages";
        public static string filename = "manifest.json";

        public Dictionary<string, string> dependencies = new Dictionary<string, string>();
        public List<ScopedRegistry> scopedRegistries;
    }
}
