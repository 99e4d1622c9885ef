/*
 * Carries package changesets together with package-dependency and Unity version conflicts, as
 * three lists.
 */
using System.Collections.Generic;

namespace VRC.PackageManagement.Core.Types;

public struct PackageChangesResult
{
    public List<PackageChangeset> Changes { get; set; }
    public List<PackageConflict> PackageConflicts { get; set; }
    public List<UnityVersionConflict> UnityVersionConflicts { get; set; }
}
