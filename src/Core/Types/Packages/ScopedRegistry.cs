/*
 * Holds a registry's name, url and an array of scope strings.
 */
namespace VRC.PackageManagement.Core.Types.Packages
{
    public class ScopedRegistry
    {
        public string name;
        public string url;
        public string[] scopes;
    }
}
