using System;
using System.IO;

namespace VRC.PackageManagement.Core
{
    public static class Constants
    {
        /// <summary>
        /// Cached feed listings, and the archives downloaded from them.
        /// </summary>
        public static readonly string ReposProvidersCacheDir = Path.Combine(VCC.DataPath, "Repos");

        /// <summary>
        /// The Templates folder shipped beside the library's binaries.
        /// </summary>
        public static readonly string TemplatesOfficialPath = Path.Combine(AppContext.BaseDirectory, "Templates");

        public static readonly string TemplatesUserPath = Path.Combine(VCC.DataPath, "Templates");

        /// <summary>
        /// Where user templates were kept before they moved to the data folder.
        /// </summary>
        public static readonly string TemplatesUserPathOld = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), VCC.PRODUCT_NAME, "Templates");
    }
}
