/*
 * Covers the Templates helpers: listing the included and user templates, finding a template by
 * name or path, moving old user templates to the new folder, and creating projects from a
 * template. InstalledVersion and LockedVersion come from InstallTests through the static import.
 * Tests that add user templates or old-location folders delete them in finally blocks, because
 * those paths are shared by every test.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VRC.PackageManagement.Core.Types;
using Xunit;
using static VRC.PackageManagement.Core.Tests.InstallTests;

namespace VRC.PackageManagement.Core.Tests
{
    public class TemplateTests
    {
        [Fact]
        public void TemplatesAreListedWithTheirManifests()
        {
            var world = Path.Combine(Constants.TemplatesOfficialPath, "World");
            // The included templates are expected in this exact order, not sorted alphabetically.
            Assert.Equal(new[] { "Base", "World", "Avatar", "Avatar 2019", "World 2019" }, Templates.GetIncludedTemplates().Select(Path.GetFileName));
            Assert.All(Templates.GetIncludedTemplates(), t => Assert.True(Templates.DirectoryIsTemplate(t)));
            // A bare name matches the included folder regardless of case, while a path is returned
            // as given.
            Assert.Equal(world, Templates.GetTemplatePath("world"));
            Assert.Equal("/elsewhere/Mine", Templates.GetTemplatePath("/elsewhere/Mine"));
            Assert.Equal("World", Templates.GetManifestByName("World").displayName);
            Assert.Equal("ProjectTemplate", Templates.GetManifestInDir(world).category);
            // An unknown name gives null rather than throwing.
            Assert.Null(Templates.GetManifestByName("Missing"));
            Assert.True(File.Exists(Templates.GetPackagesGitignorePath()));

            var userTemplate = Path.Combine(Constants.TemplatesUserPath, "Mine");
            Utilities.DirectoryCopy(world, userTemplate, true);
            // This folder has no manifest, and the next assertion shows that GetUserTemplates
            // leaves it out.
            Directory.CreateDirectory(Path.Combine(Constants.TemplatesUserPath, "NotATemplate"));
            try
            {
                Assert.Equal(new[] { userTemplate }, Templates.GetUserTemplates());
                // The five included templates plus the one user template make six.
                Assert.Equal(6, Templates.GetAllTemplates().Count);
                // User templates come after the included ones; the copy is still named World
                // because it was copied from the World template.
                Assert.Equal("World", Templates.GetManifestsForTemplates(Templates.GetAllTemplates()).Last().displayName);
            }
            finally
            {
                Directory.Delete(Constants.TemplatesUserPath, true);
            }
        }

        [Fact]
        public void OldUserTemplatesAreMovedOnce()
        {
            // This guards that the old location sits under the temporary root, so the migration
            // and the cleanup below never touch a real documents folder.
            Assert.StartsWith(TestSetup.Root, Constants.TemplatesUserPathOld);
            TestSetup.Write(Constants.TemplatesUserPathOld, "Old/package.json", "{}");
            TestSetup.Write(Constants.TemplatesUserPathOld, "Old/Assets/Scene.txt", "scene");
            try
            {
                // Migration copies the old templates into the user folder and leaves a marker file
                // in the old folder.
                Assert.True(Templates.MigrateTemplatesFromDocsToAppdataIfNeeded());
                Assert.True(File.Exists(Path.Combine(Constants.TemplatesUserPath, "Old", "Assets", "Scene.txt")));
                Assert.True(File.Exists(Path.Combine(Constants.TemplatesUserPathOld, "YOU_CAN_DELETE_THIS_DIR.txt")));

                Directory.Delete(Constants.TemplatesUserPath, true);
                // With the marker present, a second call still returns true but copies nothing, so
                // the deleted user folder stays gone.
                Assert.True(Templates.MigrateTemplatesFromDocsToAppdataIfNeeded());
                Assert.False(Directory.Exists(Constants.TemplatesUserPath));
            }
            finally
            {
                Directory.Delete(Constants.TemplatesUserPathOld, true);
            }
        }

        [Fact]
        public async Task ProjectIsCreatedFromTheWorldTemplate()
        {
            // The folder name includes a space, and it becomes the productName written into
            // ProjectSettings.asset.
            var target = Path.Combine(TestSetup.NewFolder(), "My World");

            Assert.True(await Templates.CreateProjectFromTemplate(target, Templates.GetTemplatePath("World")));

            var project = new UnityProject(target);
            Assert.Contains("productName: My World", File.ReadAllText(Path.Combine(target, "ProjectSettings", "ProjectSettings.asset")));
            // The installed and locked versions both match the latest versions in the cached
            // feeds.
            Assert.Equal(("3.1.0", "3.1.0", "0.2.0"), (InstalledVersion(project, "com.weldaria.worlds"), InstalledVersion(project, "com.weldaria.base"), InstalledVersion(project, "com.weldaria.core.vpm-resolver")));
            Assert.Equal(("3.1.0", "3.1.0", "0.2.0"), (LockedVersion(project, "com.weldaria.worlds"), LockedVersion(project, "com.weldaria.base"), LockedVersion(project, "com.weldaria.core.vpm-resolver")));
            // The template's own package.json is not copied, but a Packages/.gitignore is added.
            Assert.False(File.Exists(Path.Combine(target, "package.json")));
            Assert.True(File.Exists(Path.Combine(target, "Packages", ".gitignore")));
        }

        [Fact]
        public async Task TemplatesOwnReadmeIsLeftOutAndAFailedCreationRemovesTheFolder()
        {
            var template = TestSetup.NewFolder("Template");
            Utilities.DirectoryCopy(Path.Combine(Constants.TemplatesOfficialPath, "Base"), template, true);
            // A README inside the template must not reach the new project.
            TestSetup.Write(template, "README.md", "# Template");
            var target = Path.Combine(TestSetup.NewFolder(), "Project");

            Assert.True(await Templates.CreateProjectFromTemplate(target, template));
            Assert.False(File.Exists(Path.Combine(target, "README.md")) || File.Exists(Path.Combine(target, "package.json")));

            // A template outside the templates folder, with an older editor version and an empty
            // vpm manifest, is still accepted.
            TestSetup.Write(template, "ProjectSettings/ProjectVersion.txt", "m_EditorVersion: 2021.3.0f1");
            TestSetup.Write(template, "Packages/vpm-manifest.json", "{ \"dependencies\": {} }");
            var unlisted = Path.Combine(TestSetup.NewFolder(), "Unlisted");
            Assert.True(await Templates.CreateProjectFromTemplate(unlisted, template));
            Assert.True(Directory.Exists(unlisted));

            // Without ProjectSettings.asset, creation returns false and the half-made target
            // folder is deleted.
            File.Delete(Path.Combine(template, "ProjectSettings", "ProjectSettings.asset"));
            var failing = Path.Combine(TestSetup.NewFolder(), "Failing");
            Assert.False(await Templates.CreateProjectFromTemplate(failing, template));
            Assert.False(Directory.Exists(failing));
            // A template path that does not exist also fails without leaving a folder.
            Assert.False(await Templates.CreateProjectFromTemplate(failing, Path.Combine(template, "missing")));
            Assert.False(Directory.Exists(failing));
        }
    }
}
