/*
 * Filesystem, hashing, zipping and process helpers, plus the scaffolding of a new package.
 * CreateStarterPackage ties several of them together: it writes a manifest through
 * VRCPackageManifest, builds runtime and editor assembly definitions with UnityAsmdef and
 * serializes them with Newtonsoft.Json. Directory copying and zipping both recurse through
 * subfolders and carry a root path down the recursion, so exclusions and archive entry names are
 * worked out relative to the top folder. Nothing here keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using Version = SemanticVersioning.Version;

namespace VRC.PackageManagement.Core
{
    public static class Utilities
    {
        /// <summary>
        /// Folder names of a Unity project; only ASSETS_FOLDER_NAME is checked in this file.
        /// </summary>
        public const string ASSETS_FOLDER_NAME = "Assets";
        public const string PACKAGES_FOLDER_NAME = "Packages";
        public const string PROJECTSETTINGS_FOLDER_NAME = "ProjectSettings";
        public const string LIBRARY_FOLDER_NAME = "Library";

        /// <summary>
        /// Looks for a folder called Assets inside the target path to see if it's a Unity project folder
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool FolderIsUnityProject(string path)
        {
            if (!Directory.Exists(path))
            {
                VRCLibLogger.LogVerbose($"{path} is not a Unity project because it does not exist");
                return false;
            }

            // Only immediate subfolders are searched, so an Assets folder nested deeper does not
            // qualify the path.
            if (Directory.GetDirectories(path, ASSETS_FOLDER_NAME).Length == 0)
            {
                VRCLibLogger.LogVerbose($"Path does not have a folder named Assets and is not a Unity project: {path}");
                return false;
            }

            return true;
        }

        public static bool FolderIsVPMPackage(string path)
        {
            if (!Directory.Exists(path))
                return false;

            var manifestPath = Path.Combine(path, "package.json");
            if (!File.Exists(manifestPath))
                return false;

            // The manifest must also load; a package.json that exists but for which
            // GetManifestAtPath yields null gives false.
            var manifest = VRCPackageManifest.GetManifestAtPath(manifestPath);
            if (manifest == null)
                return false;

            return true;
        }
        
        public static bool IsPathDirectory(string path)
        {
            if (path == null)
                return false;

            path = path.Trim();
            
            // Paths that exist are answered from the file system; only paths that don't exist fall
            // through to the name-based guesses below.
            if (Directory.Exists(path))
                return true;
            
            if (File.Exists(path))
                return false;

            // A trailing slash or backslash means a directory, otherwise a missing extension does:
            // "C:/out/build" counts as a directory, "C:/out/build.zip" does not.
            if (new[]{"\\","/"}.Any(x=>path.EndsWith(x))) 
                return true;

            return string.IsNullOrWhiteSpace(Path.GetExtension(path));
        }

        /// <summary>
        /// Copies this folder's files first, then recurses into subfolders, passing rootDir down
        /// unchanged so every level works out exclusions relative to the folder the top-level call
        /// started from.
        /// </summary>
        public static void DirectoryCopy(
            this string sourceDirName,
            string destDirName,
            bool copySubDirs,
            List<string> excludedPaths = null,
            bool logProgress = false,
            CancellationToken token = default,
            bool copyDotDirs = false,
            string rootDir = null)
        {
            var sourceDirectoryInfo = new DirectoryInfo(sourceDirName);
            
            if (!sourceDirectoryInfo.Exists)
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: " + sourceDirName);

            // Only the top-level call leaves rootDir null; the recursive calls pass the root's
            // full path.
            if (rootDir == null)
                rootDir = sourceDirName;
            
            // Normalizing to a full path makes the Replace calls below strip the same prefix that
            // DirectoryInfo.FullName produces.
            rootDir = new DirectoryInfo(rootDir).FullName;

            // A folder whose name starts with a dot is skipped whole, including the source folder
            // itself, unless copyDotDirs is set.
            if (!copyDotDirs && sourceDirectoryInfo.Name.StartsWith("."))
            {
                VRCLibLogger.LogInfo($"Skipping {sourceDirectoryInfo.Name} because it starts with a dot");
                return;
            }
            
            // At this point excludedPaths is matched against the folder's absolute path, while
            // files and subfolders below are matched against root-relative paths.
            if (token.IsCancellationRequested || excludedPaths != null && excludedPaths.Contains(sourceDirectoryInfo.FullName))
                return;

            if (logProgress)
                VRCLibLogger.LogInfo("Scanning Directory " + sourceDirName);

            DirectoryInfo[] dirs = sourceDirectoryInfo.GetDirectories();

            // If the destination directory doesn't exist, create it.
            if (logProgress)
                VRCLibLogger.LogInfo("Creating Directory " + destDirName);
            
            Directory.CreateDirectory(destDirName);

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = sourceDirectoryInfo.GetFiles();
            if (logProgress)
                VRCLibLogger.LogInfo($"Copying {files.Length} Files from {sourceDirectoryInfo.Name}");

            foreach (FileInfo file in files)
            {
                var fileName = file.Name;
                
                if (!string.IsNullOrWhiteSpace(rootDir))
                {
                    // Replace strips the root but keeps the leading separator: with root C:\src,
                    // C:\src\a\b.txt becomes \a\b.txt, so file exclusions must be written with
                    // that leading backslash.
                    var relativePath = Path.Combine(sourceDirectoryInfo.FullName, file.Name).Replace(rootDir, "");
                    if (excludedPaths != null && excludedPaths.Contains(relativePath))
                        continue;
                }
                
                string temppath = Path.Combine(destDirName, fileName);
                // Overwrite is on, so files already in the destination are replaced.
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    // Cancellation is checked between subfolders only, and the files already
                    // copied stay in place.
                    if (token.IsCancellationRequested)
                    {
                        VRCLibLogger.LogWarning("Migration Cancelled");
                        return;
                    }

                    string relativePath = subdir.FullName.Replace(rootDir, "");
                    // Subfolder paths have the leading separator trimmed, so with root C:\src the
                    // folder C:\src\a\c is matched as a\c.
                    relativePath = relativePath.TrimStart(Path.DirectorySeparatorChar);
                    
                    if (excludedPaths != null && excludedPaths.Contains(relativePath))
                        continue;


                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName,
                        temppath,
                        true,
                        excludedPaths,
                        logProgress,
                        token,
                        copyDotDirs,
                        rootDir);
                }
            }
        }

        /// <summary>
        /// Reads the file through an 8 MiB buffer (8388608 bytes) and returns the SHA-256 digest as
        /// Base64, unlike GetHashForBytes, which returns lowercase hex.
        /// </summary>
        public static string ComputeFileHash(string pathToFile)
        {
            using (SHA256 hashFunc = SHA256.Create())
            {
                using (BufferedStream stream = new BufferedStream(File.OpenRead(pathToFile), 8388608))
                {
                    byte[] checksum = hashFunc.ComputeHash(stream);
                    return Convert.ToBase64String(checksum);
                }
            }
        }

        public static void ZipDirectory(
            this ZipArchive zipArchive,
            string srcDir,
            IEnumerable<Regex> excludeFileList = null,
            IEnumerable<Regex> excludeDirList = null,
            string rootDir = "")
        {
            if (!Directory.Exists(srcDir))
            {
                throw new Exception("source directory for zipping doesn't exit");
            }

            
            DirectoryInfo directoryInfo = new DirectoryInfo(srcDir);
            // Zip Files on the top level
            directoryInfo.GetFiles().ToList().ForEach(file =>
            {
                // File rules are tested against the bare file name, and directory rules below
                // against the full path; an item is added only when no rule matches it.
                if (excludeFileList == null || excludeFileList
                    .Where(rule => rule.IsMatch(file.Name))
                    .Count() == 0)
                {
                    // Entry names join rootDir and the file name with a backslash, so a file two
                    // levels down becomes Sub\Inner\file.txt, while top-level files get just their
                    // name.
                    zipArchive.CreateEntryFromFile(file.FullName, string.IsNullOrEmpty(rootDir) ? file.Name : rootDir + "\\" + file.Name);
                }
            });

            //  recurse
            directoryInfo.GetDirectories().ToList().ForEach(directory =>
            {
                if (excludeDirList == null || excludeDirList
                    .Where(rule => rule.IsMatch(directory.FullName))
                    .Count() == 0)
                {
                    // Each subfolder's name is appended to rootDir, so nested entries keep their
                    // path inside the archive.
                    zipArchive.ZipDirectory(directory.FullName, excludeFileList, excludeDirList, 
                        !string.IsNullOrEmpty(rootDir) ? rootDir + "\\" + directory.Name : directory.Name);
                }
            });
        }
        
        // open windows explorer at the parameter path
        public static Process OpenFolder(string path)
        {
            // Returns null instead of throwing when the path is not an existing directory;
            // otherwise the shell opens it with its default handler.
            if (!Directory.Exists(path))
                return null;

            var attr = File.GetAttributes(path);
            if (!attr.HasFlag(FileAttributes.Directory))
                return null;
            
            return Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        
        /// <summary>
        /// Creates parentDirectory/id holding package.json, Editor and Runtime folders with one
        /// asmdef each, and a README, then returns the full path of the package folder.
        /// Directory.CreateDirectory does not fail on an existing folder, and File.WriteAllText
        /// replaces existing asmdef and README files.
        /// </summary>
        public static string CreateStarterPackage(string id, string parentDirectory, string packageType = null, string packageVersion = null)
        {
            var packageDir = Directory.CreateDirectory(Path.Combine(parentDirectory, id));
            var dependencies = new List<string>();

            var package = new VRCPackageManifest(id, "0.0.1", "Describe this Package", id);
            package.LocalPath = packageDir.FullName;

            // packageType always goes into the asmdef dependencies, but it becomes a vpmDependency
            // only when the official name list or the curated repo knows it; a blank
            // packageVersion calls GetPackage without a version.
            if (!string.IsNullOrWhiteSpace(packageType))
            {
                dependencies.Add(packageType);
                if (VRCPackageNames.List.Contains(packageType))
                {
                    var p = string.IsNullOrWhiteSpace(packageVersion)
                        ? Repos.Official.GetPackage(packageType)
                        : Repos.Official.GetPackage(packageType, packageVersion);
                    
                    package.vpmDependencies.Add(p.Id, p.Version);
                }
                else if (Repos.Curated.HasPackage(packageType))
                {
                    var p = string.IsNullOrWhiteSpace(packageVersion)
                        ? Repos.Curated.GetPackage(packageType)
                        : Repos.Curated.GetPackage(packageType, packageVersion);
                    
                    package.vpmDependencies.Add(p.Id, p.Version);
                }
            }
            
            package.Save();
            

            var editorFolder = Directory.CreateDirectory(Path.Combine(packageDir.FullName, "Editor"));
            var runtimeFolder = Directory.CreateDirectory(Path.Combine(packageDir.FullName, "Runtime"));
            
            var runtimeAsmdef = new UnityAsmdef(id, false, dependencies);
            File.WriteAllText(Path.Combine(runtimeFolder.FullName, $"{id}.asmdef"), JsonConvert.SerializeObject(runtimeAsmdef, Settings.JsonWriteOptions));
            
            var asmdef = new UnityAsmdef(id, true, dependencies);
            File.WriteAllText(Path.Combine(editorFolder.FullName, $"{id}.Editor.asmdef"), JsonConvert.SerializeObject(asmdef, Settings.JsonWriteOptions));
            
            // WriteReadme is a local function capturing id and packageDir; C# allows calling it
            // above its declaration.
            WriteReadme();
            
            void WriteReadme()
            {
                // The heading names the account returned by Environment.UserName.
                var readmeContents = $"# {id} by {Environment.UserName}";
                File.WriteAllText(
                    Path.Combine(packageDir.FullName, "README.md"),
                    readmeContents);
            }

            return packageDir.FullName;
        }
        
        public static Process OpenFileInDefaultEditor(string path)
        {
            // UseShellExecute hands the path to the OS, which opens it in the application
            // registered for its file type.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(path)
                {
                    UseShellExecute = true
                }
            };
            process.Start();
            return process;
        }
        
        public static string GetHashForBytes(byte[] bytes)
        {
            using (SHA256 hashFunc = SHA256.Create())
            {
                // Two lowercase hex characters per byte, so a SHA-256 digest gives 64 characters.
                return string.Concat(hashFunc.ComputeHash(bytes)
                    .Select(item => item.ToString("x2")));
            }
        }

        public static void AddDistinct<T>(this List<T> target, IEnumerable<T> itemsToAdd)
        {
            // Except also drops duplicates within itemsToAdd, so adding [1,1,2] to [2] appends
            // only 1; duplicates already in target are left alone.
            target.AddRange(itemsToAdd.Except(target));
        }

        public static bool TryGetMajorUnityVersion(string version, out int majorUnityVersion)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                majorUnityVersion = 0;
                return false;
            }

            // Only the text before the first dot is parsed: "2022.3.6f1" gives 2022, "2022" gives
            // 2022, and "abc.1" fails and sets 0.
            var splitVersionString = version.Split('.');
            if (splitVersionString.Length > 0
                && int.TryParse(splitVersionString[0], out var versionMajor))
            {
                majorUnityVersion = versionMajor;
                return true;
            }

            majorUnityVersion = 0;
            return false;
        }
    }
}
