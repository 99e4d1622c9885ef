/*
 * Plain struct holding a sample's display name, description and path as strings.
 */
namespace VRC.PackageManagement.Core.Types.Packages
{
    public struct Sample
    {
        public string displayName;
        public string description;
        public string path;
    }
}
