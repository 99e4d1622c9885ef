/*
 * Models one entry of a Unity package lock file: its resolved version, its depth, its source kind
 * and its dependency map, together with string constants that name the source kinds.
 */
using System.Collections.Generic;

namespace VRC.PackageManagement
{
    public class UPMPackageLock {
        public class SourceType {
            public const string REGISTRY = "registry";
            public const string LOCAL = "local";
            public const string LOCAL_TARBALL = "local-tarball";
            public const string BUILTIN = "builtin";
            public const string GIT = "git";

            /// <summary>
            /// Builds a new array on each access, so changes made by one caller do not affect
            /// another.
            /// </summary>
            public static string[] List => new[] {REGISTRY, LOCAL, LOCAL_TARBALL, BUILTIN, GIT};
        }
        
        public string version;
        public int depth;
        public string source; // registry, local, local-tarball, builtin, git
        public Dictionary<string, string> dependencies;
        public string url; //Only for source=registry
    }
}
