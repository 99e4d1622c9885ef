/*
 * Value types describing one package's version change and the conflicts that can come with it,
 * with one change kind shared by changesets and Unity version conflicts.
 */
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types
{
    public struct PackageChangeset
    {
        public enum ChangeType
        {
            Added,
            Upgraded,
            Downgraded,
            Removed
        }

        public IVRCPackage Package { get; set; }
        /// <summary>
        /// Both version strings are nullable, so a changeset can carry no prior or no resulting
        /// version.
        /// </summary>
        public string? OldVersion { get; set; }
        public string? NewVersion { get; set; }
        public ChangeType Type { get; set; }
    }

    public struct PackageConflict
    {
        public IVRCPackage Package { get; set; }
        /// <summary>
        /// The conflicting package is held by name only, unlike Package, which is the full package
        /// object.
        /// </summary>
        public string ConflictingPackage { get; set; }
        public string VersionConstraint { get; set; }
        public string VersionRequired { get; set; }
    }
    
    public struct UnityVersionConflict
    {
        public IVRCPackage Package { get; set; }
        public string OldUnityVersion { get; set; }
        public string NewUnityVersion { get; set; }
        /// <summary>
        /// Reuses the changeset change kind to say which way the Unity version moved.
        /// </summary>
        public PackageChangeset.ChangeType Type { get; set; }
    }
}
