/*
 * Finds Unity project templates on disk, reads their package.json manifests, and creates new
 * projects by copying a template. Official templates are the fixed names in Names under
 * OfficialTemplatePath, and user templates are the subfolders of the user template path that hold
 * a package.json. GetAllTemplates merges both sets into one list of full paths.
 * CreateProjectFromTemplate copies a template into the target folder, sets the product name,
 * resolves packages and adds a resolver package. MigrateTemplatesFromDocsToAppdataIfNeeded should
 * run before GetUserTemplates, so that templates in the old location are found.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core
{
    public class Templates
    {
        /// <summary>
        /// A settable static field, unlike UserTemplatePath, and every official lookup below reads
        /// it. Reassigning it moves where included templates, manifests and the gitignore path are
        /// resolved.
        /// </summary>
        public static string OfficialTemplatePath = Constants.TemplatesOfficialPath;
        public static string UserTemplatePath => Constants.TemplatesUserPath;
        /// <summary>
        /// Returns false only when the copy or the marker write throws. When there is no old
        /// folder, or the marker file is already there, it returns true without copying.
        /// </summary>
        public static bool MigrateTemplatesFromDocsToAppdataIfNeeded()
        {
            if (Directory.Exists(Constants.TemplatesUserPathOld))
            {
                string migrationDonePath = Path.Combine(Constants.TemplatesUserPathOld, "YOU_CAN_DELETE_THIS_DIR.txt");
                if (File.Exists(migrationDonePath))
                    // User already marked the migration as completed.
                    return true;

                try
                {
                    // If this doesnt fail it also creates any necesssary directories
                    Utilities.DirectoryCopy(Constants.TemplatesUserPathOld, Constants.TemplatesUserPath, true);
                    // The marker is written only after a successful copy, so a failed copy is
                    // retried on the next call, while a finished one is never repeated.
                    File.WriteAllText(migrationDonePath, "Your templates have been moved to " + Constants.TemplatesUserPath);
                    
                    return true;
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogError("Could not copy old user templates to new location: " + e.Message + ". You can try to copy them yourself or create them anew.");
                    return false;
                }
            }
            else
                // Nothing to do here
                return true;
        }
        /// <summary>
        /// Union drops exact duplicate path strings, with included templates first. Because both
        /// sources return full paths, the result can be passed straight to
        /// GetManifestsForTemplates.
        /// </summary>
        public static List<string> GetAllTemplates() => GetIncludedTemplates().Union(GetUserTemplates()).ToList();
        /// <summary>
        /// A template whose folder or package.json is missing adds a null, so the result always has
        /// the same count and order as the input.
        /// </summary>
        public static List<Manifest> GetManifestsForTemplates(List<string> templates)
        {
            List<Manifest> manifests = new List<Manifest>();
            foreach (string template in templates)
            {
                var manifest = GetManifestByName(template);
                manifests.Add(manifest);
            }
            return manifests;
        }
        /// <summary>
        /// Looks only one level deep. If the user folder does not exist it is created and an empty
        /// list is returned.
        /// </summary>
        public static List<string> GetUserTemplates()
        {
            var templateDirs = new List<string>();
            if (!Directory.Exists(Constants.TemplatesUserPath))
            {
                Directory.CreateDirectory(Constants.TemplatesUserPath);
                return templateDirs;
            }
            foreach (var dir in Directory.EnumerateDirectories(Constants.TemplatesUserPath))
            {
                if (DirectoryIsTemplate(dir))
                    templateDirs.Add(dir);
            }

            return templateDirs;
        }
        /// <summary>
        /// GetFiles returns full paths and the test is a substring match, so any top-level file
        /// whose path contains "package.json" counts, but subfolders are not searched.
        /// </summary>
        public static bool DirectoryIsTemplate(string path)
        {
            if (Directory.Exists(path))
                return Directory.GetFiles(path).Any(file => file.Contains("package.json"));

            return false;
        }
        /// <summary>
        /// Existence is not checked, so all five official paths are returned even if some folders
        /// are absent.
        /// </summary>
        public static List<string> GetIncludedTemplates()
        {
            List<string> templates = new List<string>();

            foreach (var includedTemplate in Names.List)
                templates.Add(Path.Combine(OfficialTemplatePath, includedTemplate));
            
            return templates;
        }
        /// <summary>
        /// Returns true only when package resolution succeeds. If any step throws, the whole
        /// targetDir is deleted, including anything it held before the call. If resolution merely
        /// fails, false is returned and the copied files stay.
        /// </summary>
        public static async Task<bool> CreateProjectFromTemplate(string targetDir, string templatePath)
        {
            if (templatePath != null && !Directory.Exists(templatePath))
            {
                VRCLibLogger.Log.Error("Cannot find template path " + templatePath);
                return false;
            }

            try
            {
                // Assure Directory exists so we dont threw DirectoryNotFound Exception
                Directory.CreateDirectory(targetDir);

                // The template's own manifest and readme are left out, so they are not copied into
                // the new project.
                var excludedPaths = new List<string>() { @"\package.json".FixFolderSlashes(), @"\README.md".FixFolderSlashes() };
                await Task.Run(() => Utilities.DirectoryCopy(templatePath, targetDir, true, excludedPaths, false, default, false, templatePath));

                // A template without ProjectSettings.asset is rejected after copying, and the
                // catch below removes the copied files.
                string assetPath = Path.Combine(targetDir, "ProjectSettings", "ProjectSettings.asset");
                if (!File.Exists(assetPath))
                    throw new FileNotFoundException("Could not find ProjectSettings", assetPath);

                // The folder's last segment becomes productName, so a target of
                // C:\Projects\MyWorld gives "MyWorld". Failing to write it only logs a warning.
                string projectName = new DirectoryInfo(targetDir).Name;

                // Initialize packages
                if (!UnityProject.UpdateProjectSettingsAsset(targetDir, new Dictionary<string, string>()
                {
                    { "productName", projectName }
                }))
                    VRCLibLogger.LogWarning("Could not set projectName in ProjectSettings.");
                UnityProject project = new UnityProject(targetDir);
                bool resolved = VPMProjectManifest.Resolve(targetDir);
                if (resolved)
                {
                    // Adding this package to the new project in case it hasnt locked its own version we can make sure that the subsequent editor version creates the correct packages on resolve
                    var bestMatch = Repos.Official.GetAllWithVersions().Where(p => p.Key == "com.weldaria.core.vpm-resolver").Select(p => p.Value).ToList();
                    IVRCPackage package = null;
                    if (bestMatch.Count > 0)
                    {
                        // If a specific unity project is our target attempt to target the major minor version of that edition - this only applies to legacy projects with incomplete manifests
                        if (project.TryGetProjectVersion(out string ver))
                            package = bestMatch[0].VersionsDescending.FirstOrDefault(v => ((VRCPackageManifest)v).unity is string unity && ver.StartsWith(unity)) ?? bestMatch[0].LatestVersion;
                        else // Normally new Projects dont have a manifest - its initializes once they open it.
                            package = bestMatch[0].LatestVersion;
                    }
                    // An empty match list leaves package null, and the throw sends the whole
                    // creation down the cleanup path.
                    if (package == null)
                        throw new FileNotFoundException("Unable to download latest resolver package.");
                    if (!project.AddVPMPackage(package))
                        VRCLibLogger.LogWarning("Could not add Resolver to project, it may not be able to keep its own packages up to date without the Creator Companion.");

                    VRCLibLogger.LogInfo("Successfully resolved packages for new Project.");
                }
                else
                    VRCLibLogger.LogError("Could not resolve packages for new Project.");

                return resolved;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError("Failed creating Project from template because: " + e.Message);
                // A failed delete is only logged, and the method still returns false.
                try
                {
                    if (Directory.Exists(targetDir))
                        Directory.Delete(targetDir, true);
                    return false;
                }
                catch (Exception deleteException)
                {
                    VRCLibLogger.LogError("Could not delete target directory because: " + deleteException.Message);
                    return false;
                }
            }
        }

        public static string GetTemplatePath(string template)
        {

            // Matching ignores case, so "world" maps to OfficialTemplatePath plus "World". Any
            // other input is returned unchanged and is treated as a path.
            var foundTemplateInTemplates = Names.List.FirstOrDefault(t => t.ToLower() == template.ToLower());
            if (foundTemplateInTemplates != null && !string.IsNullOrWhiteSpace(foundTemplateInTemplates))
            {
                template = Path.Combine(OfficialTemplatePath, foundTemplateInTemplates);
            }

            return template;
        }

        public static string GetPackagesGitignorePath()
        {
            // Always points into the Base template, and the file's existence is not checked.
            string path = Path.Combine(OfficialTemplatePath, Names.BASE, "Packages", ".gitignore");

            return path;
        }
        
        /// <summary>
        /// Fields map to the keys of a template's package.json. category stays "ProjectTemplate"
        /// unless the JSON gives a value.
        /// </summary>
        public class Manifest
        {
            public string name;
            public string displayName;
            public string description;
            public string defaultScene;
            public string category = "ProjectTemplate";
            public string version;
            public Dictionary<string, string> dependencies;

            /// <summary>
            /// Returns null for a missing file. Nothing is caught here, so read errors reach the
            /// caller.
            /// </summary>
            public static Manifest Get(string path)
            {
                if (!File.Exists(path))
                {
                    VRCLibLogger.Log.Error("Cannot load Template Manifest from " + path);
                    return null;
                }

                string json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<Manifest>(json, Settings.JsonReadOptions);
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Settings.JsonWriteOptions);
            }

        }

        public static Manifest GetManifestInDir(string path)
        {
            if (!Directory.Exists(path))
            {
                VRCLibLogger.Log.Error("Cannot find dir " + path + " for Manifest");
                return null;
            }

            return Manifest.Get(Path.Combine(path, "package.json"));
        }

        /// <summary>
        /// Path.Combine returns its second argument when that argument is absolute, so full paths
        /// from GetUserTemplates also work here, not only official names.
        /// </summary>
        public static Manifest GetManifestByName(string name)
        {
            string path = Path.Combine(OfficialTemplatePath, name);
            if (!Directory.Exists(path))
            {
                VRCLibLogger.Log.Error("Cannot find target dir " + path);
                return null;
            }

            return GetManifestInDir(path);
        }

        public class Names
        {
            /// <summary>
            /// A new array is built on each access, with Base first, so a caller changing it does
            /// not affect other callers.
            /// </summary>
            public static string[] List { get => new string[] { BASE, WORLD, AVATAR, AVATAR2019, WORLD2019 }; }

            public const string BASE = "Base";

            public const string WORLD = "World";
            public const string AVATAR = "Avatar";
            public const string AVATAR2019 = "Avatar 2019";
            public const string WORLD2019 = "World 2019";
        }
    }
}
