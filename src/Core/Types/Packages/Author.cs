/*
 * Holds a package author's name, email and url as fields.
 */
namespace VRC.PackageManagement.Core.Types.Packages
{
    public class Author
    {
        public string name;	
        public string email;
        public string url;
    }
}
