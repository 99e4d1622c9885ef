/*
 * Exercises how Repos resolves packages: matching a version or range across several providers,
 * skipping versions that need a newer Unity major, hiding prereleases unless the setting is on,
 * looking up the latest package in the cached feeds, and following dependencies through a chain.
 * Most tests build in-memory providers with the Package and Provider helpers, so results depend
 * only on the manifests listed. The prerelease test writes the shared settings file and resets it
 * to defaults in a finally block. The assembly turns off parallel test runs, so other tests never
 * see the temporary setting.
 */
using System.Collections.Generic;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using Xunit;

namespace VRC.PackageManagement.Core.Tests
{
    public class ResolutionTests
    {
        /// <summary>
        /// The manifest's display name is its id. Unity and vpmDependencies default to null, so a
        /// package has no Unity requirement and no dependencies unless a test passes them. The
        /// description lets a test tell apart copies of the same version held by different
        /// providers.
        /// </summary>
        private static VRCPackageManifest Package(string id, string version, string unity = null, Dictionary<string, string> vpmDependencies = null, string description = "")
        {
            return new VRCPackageManifest(id, version, description, id) { unity = unity, vpmDependencies = vpmDependencies };
        }

        private static MockVPMPackageProvider Provider(params VRCPackageManifest[] packages)
        {
            var provider = new MockVPMPackageProvider();
            provider.AddPackages(packages);
            return provider;
        }

        /// <summary>
        /// The order of providers in the array decides which copy of a shared version is returned.
        /// </summary>
        [Fact]
        public void ProvidersAreMergedAndTheFirstProviderWinsASharedVersion()
        {
            var first = Provider(Package("com.example.tool", "1.0.0", description: "first"));
            var second = Provider(Package("com.example.tool", "1.0.0", description: "second"), Package("com.example.tool", "1.2.0"));
            var providers = new[] { first, second };

            // Both providers hold 1.0.0. The test expects the first provider's copy, whose
            // description is "first".
            Assert.Equal("first", Repos.GetPackageWithVersionMatch("com.example.tool", "1.0.0", providers).Description);
            // 1.2.0 exists only in the second provider, so the range is matched against the merged
            // versions of both.
            Assert.Equal("1.2.0", Repos.GetPackageWithVersionMatch("com.example.tool", ">=1.0.0", providers).Version);
            // The fourth argument is a preferred version. Because 1.0.0 satisfies the range, it is
            // returned instead of the newer 1.2.0.
            Assert.Equal("1.0.0", Repos.GetPackageWithVersionMatch("com.example.tool", ">=1.0.0", providers, "1.0.0").Version);
            // Merging leaves the first provider's own list unchanged; it still holds one version.
            Assert.Single(first.GetAllWithVersions()["com.example.tool"].Versions);
            // When no version satisfies the range, or the id is unknown, the result is null and no
            // exception is thrown.
            Assert.Null(Repos.GetPackageWithVersionMatch("com.example.tool", "2.x", providers));
            Assert.Null(Repos.GetPackageWithVersionMatch("com.example.missing", "1.0.0", providers));
        }

        [Fact]
        public void VersionsForANewerUnityMajorAreSkipped()
        {
            var providers = new[] { Provider(Package("com.example.tool", "1.0.0", "2019.4"), Package("com.example.tool", "2.0.0", "2022.3")) };

            // The fifth argument is the project's Unity major. With 2019, version 2.0.0 (unity
            // "2022.3") is skipped and 1.0.0 wins.
            Assert.Equal("1.0.0", Repos.GetPackageWithVersionMatch("com.example.tool", "x.x.x", providers, null, 2019).Version);
            // A preferred version is ignored when it needs a newer Unity major than the project
            // has.
            Assert.Equal("1.0.0", Repos.GetPackageWithVersionMatch("com.example.tool", "x.x.x", providers, "2.0.0", 2019).Version);
            Assert.Equal("2.0.0", Repos.GetPackageWithVersionMatch("com.example.tool", "x.x.x", providers, null, 2022).Version);
            // When no major is passed, nothing is filtered and the highest version, 2.0.0, is
            // chosen.
            Assert.Equal("2.0.0", Repos.GetPackageWithVersionMatch("com.example.tool", "x.x.x", providers).Version);
        }

        [Fact]
        public void PrereleasesAreOnlyChosenWithTheSetting()
        {
            var providers = new[] { Provider(Package("com.example.tool", "1.0.0"), Package("com.example.tool", "1.1.0-beta.1")) };
            // By default, 1.1.0-beta.1 is not chosen even though it is newer than 1.0.0.
            Assert.Equal("1.0.0", Repos.GetPackageWithVersionMatch("com.example.tool", ">=1.0.0", providers).Version);

            // The flag is saved to the settings file, not only set on the loaded object, before
            // the lookup runs again.
            var settings = Settings.Load();
            settings.showPrereleasePackages = true;
            settings.Save();
            try
            {
                Assert.Equal("1.1.0-beta.1", Repos.GetPackageWithVersionMatch("com.example.tool", ">=1.0.0", providers).Version);
            }
            finally
            {
                // A fresh Settings is saved so that later tests resolve with prereleases hidden
                // again.
                new Settings().Save();
            }
        }

        [Fact]
        public void LatestPackagesComeFromTheFeeds()
        {
            // These lookups read the feeds cached in the data folder when the module starts, not
            // an in-memory provider.
            Assert.Equal("3.1.0", Repos.GetLatestPackage("com.weldaria.worlds").Version);
            // With Unity major 2019 the test expects 3.0.0, so 3.1.0 is left out for that major.
            Assert.Equal("3.0.0", Repos.GetLatestCompatiblePackage("com.weldaria.worlds", 2019).Version);
            Assert.Equal("3.1.0", Repos.GetLatestCompatiblePackage("com.weldaria.worlds").Version);
            Assert.Null(Repos.GetLatestPackage("com.example.missing"));
        }

        [Fact]
        public void DependenciesAreFollowedThroughTheChainPreferringInstalledVersions()
        {
            var app = Package("com.example.app", "1.0.0", vpmDependencies: new Dictionary<string, string> { { "com.example.lib", "1.x" } });
            var providers = new[]
            {
                Provider(app,
                    Package("com.example.lib", "1.0.0", vpmDependencies: new Dictionary<string, string> { { "com.example.core", "^2.0.0" } }),
                    Package("com.example.lib", "1.1.0", vpmDependencies: new Dictionary<string, string> { { "com.example.core", "^2.0.0" } }),
                    Package("com.example.core", "2.0.0"), Package("com.example.core", "2.3.0"))
            };

            // The out dictionary maps each package id to its chosen version, and it includes the
            // root package itself.
            Assert.True(Repos.GetAllDependencies(app, out var latest, providers: providers));
            // With no other input, each range picks its highest match: lib 1.x gives 1.1.0, and
            // core ^2.0.0 gives 2.3.0.
            Assert.Equal(new Dictionary<string, string> { { "com.example.app", "1.0.0" }, { "com.example.lib", "1.1.0" }, { "com.example.core", "2.3.0" } }, latest);

            var installed = new Dictionary<string, string> { { "com.example.lib", "1.0.0" }, { "com.example.core", "1.0.0" } };
            // An installed version is kept when it satisfies the range: lib 1.0.0 fits 1.x. Core
            // 1.0.0 does not fit ^2.0.0, so the highest match, 2.3.0, is used.
            Assert.True(Repos.GetAllDependencies(app, out var preferred, providers: providers, installedVersions: installed));
            Assert.Equal(("1.0.0", "2.3.0"), (preferred["com.example.lib"], preferred["com.example.core"]));

            var needsCore = new Dictionary<string, string> { { "com.example.core", "^2.0.0" } };
            var newer = Provider(app, Package("com.example.lib", "1.1.0", vpmDependencies: needsCore), Package("com.example.lib", "1.2.0", "2023.1", needsCore),
                Package("com.example.core", "2.0.0"), Package("com.example.core", "2.1.0", "2023.1"), Package("com.example.core", "3.0.0"));
            // With project major 2022, lib 1.2.0 and core 2.1.0 (both unity "2023.1") are skipped,
            // and core 3.0.0 falls outside ^2.0.0. That leaves lib 1.1.0 and core 2.0.0.
            Assert.True(Repos.GetAllDependencies(app, out var compatible, providers: new[] { newer }, projectMajorVersion: 2022));
            Assert.Equal(("1.1.0", "2.0.0"), (compatible["com.example.lib"], compatible["com.example.core"]));

            // The suite asks for exactly core 2.0.0, but its plugin needs core >=2.3.0 and its
            // extra needs ^2.0.0.
            var suite = Package("com.example.suite", "1.0.0", vpmDependencies: new Dictionary<string, string> { { "com.example.core", "2.0.0" }, { "com.example.plugin", "1.0.0" }, { "com.example.extra", "1.0.0" } });
            var upgrading = Provider(suite, Package("com.example.core", "2.0.0"), Package("com.example.core", "2.3.0"),
                Package("com.example.plugin", "1.0.0", vpmDependencies: new Dictionary<string, string> { { "com.example.core", ">=2.3.0" } }), Package("com.example.extra", "1.0.0", vpmDependencies: needsCore));
            Assert.True(Repos.GetAllDependencies(suite, out var upgraded, providers: new[] { upgrading }));
            // The resolved core is 2.3.0, not the exact 2.0.0 the root asked for, so the version
            // satisfies the later, stricter requirement.
            Assert.Equal("2.3.0", upgraded["com.example.core"]);

            var broken = Package("com.example.broken", "1.0.0", vpmDependencies: new Dictionary<string, string> { { "com.example.missing", "1.x" } });
            // A dependency that no provider offers makes the whole resolution return false.
            Assert.False(Repos.GetAllDependencies(broken, out _, providers: providers));
        }
    }
}
