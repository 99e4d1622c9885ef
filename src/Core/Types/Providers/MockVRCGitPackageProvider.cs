/*
 * A fixed in-memory catalog of three package ids (base, worlds and avatars), each at versions
 * 3.0.0 and 3.0.2. The constructor builds all six manifests once and stores them both in a flat
 * list and in an id-to-version map, and no method changes either collection afterwards. The worlds
 * and avatars manifests each list base as a dependency keyed by its id. Lookups by id return the
 * first list entry. Lookups by id and version read the map, after checking that the id is present
 * in the list.
 */
using System.Collections.Generic;
using System.Linq;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers
{
    public class MockVRCGitPackageProvider : IUnityPackageProvider
    {
        /// <summary>
        /// Flat view read by GetAll, HasPackage and GetPackage(id). Its insertion order decides
        /// which version an id-only lookup returns.
        /// </summary>
        private List<IVRCPackage> _packages;
        /// <summary>
        /// Id-keyed view whose inner keys are version strings, read by GetPackage(id, version).
        /// </summary>
        private Dictionary<string, IVRCPackageVersionList> _packagesWithVersions;

        /// <summary>
        /// URL strings passed to the manifests as their last argument. The 3.0.2 manifests reuse
        /// the same constants as their 3.0.0 counterparts.
        /// </summary>
        public const string BasePackageGitUrl =
            "https://git.example/packages/packages-test.git?path=/packages/com.weldaria.base#3.0.0";

        public const string WorldPackageGitUrl =
            "https://git.example/packages/packages-test.git?path=/packages/com.weldaria.worlds#3.0.0";
        
        public const string AvatarPackageGitUrl =
            "https://git.example/packages/packages-test.git?path=/packages/com.weldaria.avatars#3.0.0";
        
        public const string BasePackageGitUrl2 =
            "https://git.example/packages/packages-test.git?path=/packages/com.weldaria.base#3.0.0";

        public const string WorldPackageGitUrl2 =
            "https://git.example/packages/packages-test.git?path=/packages/com.weldaria.worlds#3.0.0";
        
        public const string AvatarPackageGitUrl2 =
            "https://git.example/packages/packages-test.git?path=/packages/com.weldaria.avatars#3.0.0";

        public MockVRCGitPackageProvider()
        {
            
            // The two baseDefault dictionaries go to both worlds manifests, and the two
            // worldsDefault dictionaries go to both avatars manifests.
            Dictionary<string, string> baseDefaultFiles = new Dictionary<string, string>()
                {{"ProjectVersion.txt", ""}};
            Dictionary<string, string> baseDefaultAssets = new Dictionary<string, string>()
            {
                {"Assets\\VRCSDK", "515ff08df4e077d4d993a8f51262b2dc"},
                {"Assets\\Udon", "3cc58b3d9ee9c744f8af4e31a6c85eef"},
                {"Assets\\WeldaRia Examples", "e0dda7eb5bc47b540ae15fae52f0a6cc"},
                {"Packages\\com.weldaria.vrcsdk3", ""}
            };
            Dictionary<string, string> worldsDefaultFiles = new Dictionary<string, string>()
                {{"ProjectVersion.txt", ""}};
            Dictionary<string, string> worldsDefaultAssets = new Dictionary<string, string>()
            {
                {"Assets\\VRCSDK", "b721be74f324daf4fb75aa5f06ee65f5"},
            };
            VRCPackageManifest basePackage = new VRCPackageManifest("com.weldaria.base", "3.0.0", "Base Package",
                "WeldaRia Base", null, null, null, null, BasePackageGitUrl);
            
            VRCPackageManifest basePackage2 = new VRCPackageManifest("com.weldaria.base", "3.0.2", "Base Package",
                "WeldaRia Base", null, null, null, null, BasePackageGitUrl);
            
            // The dependency map pairs the base package id with a URL string rather than a version
            // number.
            VRCPackageManifest worldPackage  = new VRCPackageManifest("com.weldaria.worlds", "3.0.0", "Worlds Package", 
                "WeldaRia Worlds", null, new Dictionary<string, string>()
                {
                    { "com.weldaria.base", BasePackageGitUrl }
                }
                , baseDefaultAssets, baseDefaultFiles, WorldPackageGitUrl);
            
            VRCPackageManifest worldPackage2 = new VRCPackageManifest("com.weldaria.worlds", "3.0.2", "Worlds Package", 
                "WeldaRia Worlds", null, new Dictionary<string, string>()
                    {
                        { "com.weldaria.base", BasePackageGitUrl}
                    }
                , baseDefaultAssets, baseDefaultFiles, WorldPackageGitUrl);
            
            VRCPackageManifest avatarPackage = new VRCPackageManifest("com.weldaria.avatars", "3.0.0", "Avatars Package", 
                "WeldaRia Avatars", null, new Dictionary<string, string>()
                {
                    { "com.weldaria.base", BasePackageGitUrl }
                }, worldsDefaultAssets, worldsDefaultFiles, AvatarPackageGitUrl);
            
            VRCPackageManifest avatarPackage2 = new VRCPackageManifest("com.weldaria.avatars", "3.0.2", "Avatars Package", 
                "WeldaRia Avatars", null, new Dictionary<string, string>()
                    {
                        { "com.weldaria.base", BasePackageGitUrl }
                    }
                , worldsDefaultAssets, worldsDefaultFiles, AvatarPackageGitUrl);
            
            // All 3.0.0 manifests come before the 3.0.2 ones. An id-only lookup such as
            // GetPackage("com.weldaria.worlds") therefore returns worldPackage at 3.0.0, never
            // worldPackage2.
            _packages = new List<IVRCPackage>()
            {
                basePackage,
                worldPackage,
                avatarPackage,
                
                basePackage2,
                worldPackage2,
                avatarPackage2
            };
            
            // Each inner key repeats the version given to its manifest. A lookup for a version
            // that is not listed, such as "3.0.1", finds no key and yields null.
            _packagesWithVersions = new Dictionary<string, IVRCPackageVersionList>()
            {
                { "com.weldaria.base", new VRCPackageVersionList()
                {
                    Versions = new Dictionary<string, IVRCPackage>()
                    {
                        { "3.0.0", basePackage },
                        { "3.0.2", basePackage2 }
                    }
                }},
                { "com.weldaria.worlds", new VRCPackageVersionList()
                {
                    Versions = new Dictionary<string, IVRCPackage>()
                    {
                        { "3.0.0", worldPackage },
                        {"3.0.2", worldPackage2 }
                    }
                }},
                { "com.weldaria.avatars", new VRCPackageVersionList()
                {
                    Versions = new Dictionary<string, IVRCPackage>()
                    {
                        { "3.0.0", avatarPackage },
                        {"3.0.2", avatarPackage2 }
                    }
                }}
            };
            
        }

        public List<IVRCPackage> GetAll()
        {
            // Returns the live list, so changes made by the caller affect this provider.
            return _packages;
        }

        public bool HasPackage(string id)
        {
            return _packages.Any(p => p.Id.Equals(id));
        }
        
        public IVRCPackage GetPackage(string id)
        {
            if (HasPackage(id))
            {
                // Returns the first match in list order, which for every id here is the 3.0.0
                // manifest.
                return _packages.Find(p => p.Id.CompareTo(id) == 0);
            }

            return null;
        }

        public IVRCPackage GetPackage(string id, string version)
        {
            // For example, ("com.weldaria.avatars", "3.0.2") passes all three checks and returns
            // avatarPackage2. An unknown id fails at HasPackage before the map is indexed.
            if (HasPackage(id) && _packagesWithVersions.ContainsKey(id) && _packagesWithVersions[id].Versions.ContainsKey(version))
            {
                return _packagesWithVersions[id].Versions[version];
            }

            return null;
        }

        public Dictionary<string, IVRCPackageVersionList> GetAllWithVersions()
        {
            // Returns the live dictionary, not a copy.
            return _packagesWithVersions;
        }
    }
}
