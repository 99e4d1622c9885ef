/*
 * Defines lookups over a set of packages: list them all, check for an id, fetch by id with or
 * without a version, or get version lists in a string-keyed map.
 */
using System.Collections.Generic;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers
{
    public interface IUnityPackageProvider
    {
        List<IVRCPackage> GetAll();
        bool HasPackage(string id);
        Dictionary<string, IVRCPackageVersionList> GetAllWithVersions();
        IVRCPackage GetPackage(string id);
        IVRCPackage GetPackage(string id, string version);
    }
}
