/*
 * Extends those package lookups with a check for a specific id and version, and an asynchronous
 * fetch of a package archive as a file-system entry.
 */
using System.IO;
using System.Threading.Tasks;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers
{
    public interface IVRCPackageProvider : IUnityPackageProvider
    {
        bool HasPackageWithVersion(string id, string version);
        Task<FileSystemInfo> GetPackageArchive(string name, string version);
    }
}
