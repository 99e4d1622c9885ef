/*
 * Models one entry of a Unity package lock, holding the resolved version, its depth, where it came
 * from, its dependencies and an optional URL. SourceType names the allowed values of the source
 * field.
 */
namespace VRC.PackageManagement.Core.Types.Packages {
    public class UPMPackageLock {
        public string version;
        public int depth;
        public string source;
        public System.Collections.Generic.Dictionary<string, string> dependencies;
        public string url;

        /// <summary>
        /// String constants for the values the source field can hold.
        /// </summary>
        public class SourceType {
            public const string REGISTRY = "registry";
            public const string LOCAL = "local";
            public const string LOCAL_TARBALL = "local-tarball";
            public const string BUILTIN = "builtin";
            public const string GIT = "git";

            /// <summary>
            /// Builds a new array on every access, so a caller can change the result without
            /// affecting later calls.
            /// </summary>
            public static string[] List =>
                new string[] {
                    REGISTRY,
                    LOCAL,
                    LOCAL_TARBALL,
                    BUILTIN,
                    GIT
                };
        }
    }
}
