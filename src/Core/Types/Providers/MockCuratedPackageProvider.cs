/*
 * Serves a fixed, in-memory catalog of two package manifests through the package provider
 * interface. The constructor builds both manifests once and puts the same two objects into a flat
 * list and into a dictionary keyed by package name, where each is wrapped in a version list.
 * GetAll, HasPackage and GetPackage(id) search the list, while the versioned lookups go through
 * the dictionary. Nothing is read from disk or network, and neither collection is reassigned after
 * construction. GetAll and GetAllWithVersions return the internal collections themselves, so a
 * caller that edits them changes what every later call sees.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers
{
    public class MockCuratedPackageProvider : IVRCPackageProvider
    {
        private List<IVRCPackage> _packages;
        /// <summary>
        /// Keyed by the package name constants; each value wraps one manifest, and its Versions
        /// dictionary is what the versioned lookups index by version string.
        /// </summary>
        private Dictionary<string, IVRCPackageVersionList> _packagesWithVersions;

        public const string UDON_SHARP_PACKAGE_GIT_URL = "https://github.com/example-user/UdonSharp.git?path=Assets/UdonSharp#1.0-dev";
        public const string UDON_SHARP_PACKAGE_NAME = "com.weldaria.udonsharp";

        public const string CLIENT_SIM_PACKAGE_GIT_URL =
            "https://github.com/weldaria-community/ClientSim.git#0.2.0";

        public const string CLIENT_SIM_PACKAGE_NAME = "com.weldaria.clientsim";

        public MockCuratedPackageProvider()
        {
            var udonSharpManifest = new VRCPackageManifest(
                UDON_SHARP_PACKAGE_NAME,
                "1.0.0",
                "An experimental compiler for compiling C# to Udon assembly",
                "UdonSharp",
                null,
                new Dictionary<string, string>
                {
                    {"com.weldaria.base", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0"},
                    {"com.weldaria.worlds", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.worlds#3.0.0"}
                },
                new Dictionary<string, string>
                {
                    {"Assets\\UdonSharp", "b031f928e5c709b4887f6513084aaa51"},
                    {"Assets\\Gizmos\\UdonSharp", "6e940dfc89ce4ca41b651e05bc21be6b"}
                },
                null,
                UDON_SHARP_PACKAGE_GIT_URL
            );

            var clientSimManifest = new VRCPackageManifest(
                CLIENT_SIM_PACKAGE_NAME,
                "1.0.0",
                "WeldaRia Client Simulator for testing SDK3 worlds in Unity.",
                "WeldaRia Client Simulator",
                new Dictionary<string, string> {{"com.unity.xr.oculus.standalone", "2.38.4"}},
                new Dictionary<string, string>
                {
                    {"com.weldaria.base", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.base#3.0.0"},
                    {"com.weldaria.worlds", "https://github.com/weldaria/packages-test.git?path=/packages/com.weldaria.worlds#3.0.0"}
                },
                new Dictionary<string, string>
                {
                    {"Assets\\CyanEmu", "91b9a83a129504741a363d9a324de958"}
                },
                null,
                CLIENT_SIM_PACKAGE_GIT_URL
            );

            // Both collections are filled from the same two manifest variables, so the list-based
            // and the dictionary-based lookups describe the same packages.
            _packages = new List<IVRCPackage>()
            {
                udonSharpManifest,
                clientSimManifest
            };
            _packagesWithVersions = new Dictionary<string, IVRCPackageVersionList>
            {
                {
                    UDON_SHARP_PACKAGE_NAME,
                    new VRCPackageVersionList(udonSharpManifest)
                },
                {
                    CLIENT_SIM_PACKAGE_NAME,
                    new VRCPackageVersionList(clientSimManifest)
                }
            };
        }

        public List<IVRCPackage> GetAll()
        {
            return _packages;
        }

        public bool HasPackage(string id)
        {
            // string.Equals compares ordinally and case-sensitively, so an id that differs only in
            // letter case reports false.
            return _packages.Any(p => p.Id.Equals(id));
        }

        public Dictionary<string, IVRCPackageVersionList> GetAllWithVersions()
        {
            return _packagesWithVersions;
        }

        public IVRCPackage GetPackage(string id)
        {
            // Unlike HasPackage, First throws InvalidOperationException when no id matches, so an
            // unknown id here is an exception rather than null.
            return _packages.First(p => p.Id.Equals(id));
        }

        public IVRCPackage GetPackage(string id, string version)
        {
            // Checking both keys first keeps the two indexers below from throwing
            // KeyNotFoundException; a missing id or version returns null instead.
            if (HasPackageWithVersion(id, version))
            {
                return _packagesWithVersions[id].Versions[version];
            }

            return null;
        }

        public bool HasPackageWithVersion(string id, string version)
        {
            // The && short-circuits, so the Versions lookup only runs once the id key is known to
            // exist.
            return _packagesWithVersions.ContainsKey(id) && _packagesWithVersions[id].Versions.ContainsKey(version);
        }

        public Task<FileSystemInfo> GetPackageArchive(string name, string version)
        {
            // No archive is ever produced: the task is already completed with a null result, so
            // callers receive null rather than a file or an exception.
            return Task.FromResult<FileSystemInfo>(null);
        }
    }
}
