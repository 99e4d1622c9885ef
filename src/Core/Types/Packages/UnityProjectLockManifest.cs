/*
 * Models the lock file as a map from package id to lock entry; the static fields give its folder
 * and file name.
 */
using System.Collections.Generic;

namespace VRC.PackageManagement.Core.Types.Packages
{
    /// <summary>
    /// The project's Unity lock file, Packages/packages-lock.json.
    /// </summary>
    public class UnityProjectLockManifest
    {
        public static string pathFromRoot = "Packages";
        public static string filename = "packages-lock.json";

        public Dictionary<string, UPMPackageLock> dependencies = new Dictionary<string, UPMPackageLock>();
    }
}
