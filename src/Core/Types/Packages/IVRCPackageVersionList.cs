/*
 * Holds package entries in a string-keyed dictionary, and exposes a latest entry and a descending
 * ordering of them.
 */
using System.Collections.Generic;
using System.Linq;


namespace VRC.PackageManagement.Core.Types.Packages
{
    public interface IVRCPackageVersionList
    {
        Dictionary<string, IVRCPackage> Versions { get; set; }

        IVRCPackage LatestVersion { get; }
        IOrderedEnumerable<IVRCPackage> VersionsDescending { get; }
    }
}
