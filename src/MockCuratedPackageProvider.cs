/*
 * Supplies a fixed, in-memory listing of two hardcoded package manifests for testing, with no file
 * or network access. The constructor builds both manifests, puts them in the list and gives each
 * one a version list holding only that manifest. The query methods then only read those
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VRC.Utilities.Packages;

namespace VRC.PackageManagement
{
    public class MockCuratedPackageProvider : IVRCPackageProvider
    {
        /// <summary>
        /// Git URL and package id pairs are kept as public constants, so other code can refer to
        /// the same values the manifests below are built from.
        /// </summary>
        public const string UDON_SHARP_PACKAGE_GIT_URL = "https://code.example/sampledev/UdonSharp.git?path=Assets/UdonSharp#1.0-dev";
        public const string UDON_SHARP_PACKAGE_NAME = "com.sampledev.udonsharp";
        
        public const string CLIENT_SIM_PACKAGE_GIT_URL = "https://github.com/weldaria-community/ClientSim.git#0.2.0";
        public const string CLIENT_SIM_PACKAGE_NAME = "com.weldaria.clientsim";
        
        private List<VRCPackageManifest> _packages;
        private Dictionary<string, VRCPackageVersionList> _packagesWithVersions;
    
        private RepoDescription _description = new RepoDescription("Curated Packages", "MockRepo");

        public MockCuratedPackageProvider()
        {
            // Both manifests are at version 1.0.0 and take their id and git URL from the constants
            // above; their dependency maps point at the git URLs of two other packages.
            var udonSharpPackage = new VRCPackageManifest(UDON_SHARP_PACKAGE_NAME, "1.0.0",
                "An experimental compiler for compiling C# to Udon assembly", "UdonSharp"
                , null, 
                new Dictionary<string, string>() {
                    {"com.weldaria.base", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0"},
                    {"com.weldaria.worlds", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.worlds#3.0.0"}
                }
                , new Dictionary<string, string>()
                {
                    {@"Assets\UdonSharp", "b031f928e5c709b4887f6513084aaa51"},
                    {@"Assets\Gizmos\UdonSharp", "6e940dfc89ce4ca41b651e05bc21be6b"}
                }, 
                null, UDON_SHARP_PACKAGE_GIT_URL);
            
            // Unlike the first manifest, this one also passes a map from a Unity package name to a
            // version string.
            var clientSimPackage = new VRCPackageManifest(CLIENT_SIM_PACKAGE_NAME, "1.0.0", 
                "WeldaRia Client Simulator for testing SDK3 worlds in Unity.", "WeldaRia Client Simulator",
                new Dictionary<string, string>()
                {
                    { "com.unity.xr.oculus.standalone", "2.38.4" }
                },
                new Dictionary<string, string>() {
                    {"com.weldaria.base", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0"},
                    {"com.weldaria.worlds", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.worlds#3.0.0"}
                }
                , new Dictionary<string, string>()
                {
                    {@"Assets\CyanEmu", "91b9a83a129504741a363d9a324de958"}
                }, 
                null, CLIENT_SIM_PACKAGE_GIT_URL);
        
            _packages = new List<VRCPackageManifest>(new[]
            {
                udonSharpPackage, clientSimPackage
            });
        
            // Each id maps to a version list holding just its single 1.0.0 manifest.
            _packagesWithVersions = new Dictionary<string, VRCPackageVersionList>
            {
                {UDON_SHARP_PACKAGE_NAME, new VRCPackageVersionList(udonSharpPackage)},
                {CLIENT_SIM_PACKAGE_NAME, new VRCPackageVersionList(clientSimPackage)}
            };
        }

        public List<VRCPackageManifest> GetAll()
        {
            return _packages;
        }

        public bool HasPackage(string id)
        {
            // Uses string Equals, so a null id returns false rather than throwing.
            return _packages.Any(p => p.Id.Equals(id));
        }

        public Dictionary<string, VRCPackageVersionList> GetAllWithVersions()
        {
            return _packagesWithVersions;
        }

        public VRCPackageManifest GetPackage(string id)
        {
            // Unlike HasPackage, an unknown id throws from First instead of returning false or
            // null.
            return _packages.First(p => p.Id.Equals(id));
        }

        public RepoDescription Description => _description;
    }
}
