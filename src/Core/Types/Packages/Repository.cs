/*
 * Plain struct of four string fields for a repository's type, URL, branch and commit.
 */
namespace VRC.PackageManagement.Core.Types.Packages
{
    public struct Repository
    {
        public string type;
        public string url;
        public string branch;
        public string commit;
    }
}
