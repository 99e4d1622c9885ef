/*
 * Supplies a fixed, in-memory repository for testing, with three package ids that each come at
 * versions 3.0.0 and 3.0.2. The constructor builds six manifests, lists all of them in _packages
 * and groups them by id into hand-written version maps. The query methods only read these
 * collections. Because the flat list holds both versions of each id, a lookup by id alone returns
 * the first one listed, which is the 3.0.0 manifest.
 */
using System.Collections.Generic;
using System.Linq;
using VRC.Utilities.Packages;

namespace VRC.PackageManagement
{
    public class MockVRCPackageProvider : IVRCPackageProvider
    {
        private List<VRCPackageManifest> _packages;
        private Dictionary<string, VRCPackageVersionList> _packagesWithVersions;
        
        public const string BasePackageGitUrl = "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0";
        public const string WorldPackageGitUrl = "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.worlds#3.0.0";
        public const string AvatarPackageGitUrl = "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.avatars#3.0.0";
        
        /// <summary>
        /// These hold the same strings as the three constants above them.
        /// </summary>
        public const string BasePackageGitUrl2 = "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0";
        public const string WorldPackageGitUrl2 = "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.worlds#3.0.0";
        public const string AvatarPackageGitUrl2 = "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.avatars#3.0.0";
        
        private RepoDescription _description = new RepoDescription("WeldaRia Official", "MockRepo");

        public MockVRCPackageProvider()
        {
            //Create mock packages here for testing
            
            //SDK Base v3.0.0
            var originalBaseCommon = new Dictionary<string, string>()
            {
                {"ProjectVersion.txt", ""}
            };
            // Keyed by project folder paths; one entry has an empty string as its value.
            var originalBaseUnsafe = new Dictionary<string, string>()
            {
                {@"Assets\VRCSDK", "515ff08df4e077d4d993a8f51262b2dc"},
                {@"Assets\Udon", "3cc58b3d9ee9c744f8af4e31a6c85eef"},
                {@"Assets\WeldaRia Examples", "e0dda7eb5bc47b540ae15fae52f0a6cc"},
                {@"Packages\com.weldaria.vrcsdk3", ""}
            };
            
            //SDK Base v3.0.2
            var base302Common = new Dictionary<string, string>()
            {
                {"ProjectVersion.txt", ""}
            };
            var base302Unsafe = new Dictionary<string, string>()
            {
                {@"Assets\VRCSDK", "b721be74f324daf4fb75aa5f06ee65f5"}
            };
            
            // The two base manifests differ only in version, pass no dependency or path maps, and
            // use the same git URL constant.
            VRCPackageManifest baseManifest = new VRCPackageManifest("com.weldaria.base", "3.0.0", "Base Package", 
                "WeldaRia Base", null, null, null, null, BasePackageGitUrl);
            VRCPackageManifest base302Manifest = new VRCPackageManifest("com.weldaria.base", "3.0.2", "Base Package", 
                "WeldaRia Base", null, null, null, null, BasePackageGitUrl);
            
            
            //SDK Worlds v3.0.0
            VRCPackageManifest worldsManifest = new VRCPackageManifest("com.weldaria.worlds", "3.0.0", "Worlds Package", 
                "WeldaRia Worlds", null, new Dictionary<string, string>()
                {
                    {"com.weldaria.base", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0"}
                }, originalBaseUnsafe, originalBaseCommon, WorldPackageGitUrl);
            
            //SDK Worlds v3.0.2
            VRCPackageManifest worlds302Manifest = new VRCPackageManifest("com.weldaria.worlds", "3.0.2", "Worlds Package", 
                "WeldaRia Worlds", null, new Dictionary<string, string>()
                {
                    {"com.weldaria.base", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0"}
                }, originalBaseUnsafe, originalBaseCommon, WorldPackageGitUrl);
            
            //SDK Avatars v3.0.0
            VRCPackageManifest avatarsManifest = new VRCPackageManifest("com.weldaria.avatars", "3.0.0", "Avatars Package", 
                "WeldaRia Avatars", null, new Dictionary<string, string>()
                {
                    {"com.weldaria.base", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0"}
                }, base302Unsafe, base302Common, AvatarPackageGitUrl);
            
            //SDK Avatars v3.0.2
            VRCPackageManifest avatars302Manifest = new VRCPackageManifest("com.weldaria.avatars", "3.0.2", "Avatars Package", 
                "WeldaRia Avatars", null, new Dictionary<string, string>()
                {
                    {"com.weldaria.base", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0"}
                }, base302Unsafe, base302Common, AvatarPackageGitUrl);
            
            // The order matters for GetPackage: Find returns the first match, so a lookup by id
            // yields the 3.0.0 manifest held in the first three slots.
            _packages = new List<VRCPackageManifest>(new []
            {
                baseManifest, worldsManifest, avatarsManifest, base302Manifest, worlds302Manifest, avatars302Manifest
            });
            
            // The version maps are written out by hand with both versions per id, rather than
            // built from a single manifest as the other providers do.
            _packagesWithVersions = new Dictionary<string, VRCPackageVersionList>
            {
                {"com.weldaria.base", new VRCPackageVersionList(){
                    versions = new Dictionary<string, VRCPackageManifest>()
                    {
                        {"3.0.0", baseManifest} , {"3.0.2", base302Manifest}
                    }
                }},
                {"com.weldaria.worlds", new VRCPackageVersionList(){
                    versions = new Dictionary<string, VRCPackageManifest>()
                    {
                        {"3.0.0", worldsManifest} , {"3.0.2", worlds302Manifest}
                    }
                }},
                {"com.weldaria.avatars", new VRCPackageVersionList(){
                    versions = new Dictionary<string, VRCPackageManifest>()
                    {
                        {"3.0.0", avatarsManifest} , {"3.0.2", avatars302Manifest}
                    }
                }}
            };
        }

        public List<VRCPackageManifest> GetAll()
        {
            return _packages;
        }

        public bool HasPackage(string id)
        {
            return _packages.Any(p => p.Id.Equals(id));
        }

        public VRCPackageManifest GetPackage(string id)
        {
            // Checked first so that unknown ids return null; known ids return the 3.0.0 manifest,
            // because it precedes 3.0.2 in the list.
            if (HasPackage(id))
            {
                return _packages.Find(p => p.Id.CompareTo(id) == 0);
            }

            return null;
        }

        public Dictionary<string, VRCPackageVersionList> GetAllWithVersions()
        {
            return _packagesWithVersions;
        }

        public RepoDescription Description => _description;
    }
}
