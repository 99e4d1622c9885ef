namespace VRC.PackageManagement.Core.Types.Packages
{
    /// <summary>
    /// Ids of the official SDK packages.
    /// </summary>
    public static class VRCPackageNames
    {
        public static string[] List => new[] { "com.weldaria.base", "com.weldaria.worlds", "com.weldaria.avatars" };
    }
}
