using System;
using System.IO;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;

// Creates a World project in the folder named on the command line, adds a curated package to it
// and prints what the project now holds.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <new project folder>");
    return 2;
}

// The feed servers can't be reached from here: the stand-in listings become the cached copies of
// the official and curated feeds, which the library falls back to.
var feeds = Path.Combine(AppContext.BaseDirectory, "feeds");
foreach (var (listingFile, cacheFile) in new[] { ("official.json", "vrc-official.json"), ("curated.json", "vrc-curated.json") })
{
    var listing = VPMPackageProvider.GetRepoList(File.ReadAllText(Path.Combine(feeds, listingFile)));
    foreach (var versions in listing.Versions.Values)
        foreach (var package in versions.Versions.Values)
            package.LocalPath = Path.Combine(feeds, package.LocalPath);
    VPMPackageProvider.Create(Path.Combine(Constants.ReposProvidersCacheDir, cacheFile), null, listing).Save();
}

var path = Path.GetFullPath(args[0]);
if (!await Templates.CreateProjectFromTemplate(path, Templates.GetTemplatePath("World")))
    return 1;

var project = new UnityProject(path);
if (!project.AddVPMPackage("com.llealloo.audiolink"))
    return 1;

Console.WriteLine($"{project.Name}: {project.GetSDKType()}");
foreach (var locked in VPMProjectManifest.Load(path).locked)
    Console.WriteLine($"  {locked.Key} {locked.Value.version}");
return 0;
