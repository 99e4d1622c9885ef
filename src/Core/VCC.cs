/*
 * Holds the launcher's shared names, identifiers, update endpoints, registry keys and local data
 * paths, choosing release or beta values from the IsReleaseVersion flag. Expression-bodied members
 * reread the flag on every access, while static readonly fields are computed once, when the class
 * is first initialized.
 */
using System;
using System.IO;

namespace VRC.PackageManagement.Core
{
	public static class VCC
	{
		/// <summary>
		/// Static field initializers run in textual order, so this is already true when the
		/// readonly fields below read it.
		/// </summary>
		public static bool IsReleaseVersion = true;
		/// <summary>
		/// Yields an empty string, not null, for a non-release build.
		/// </summary>
		public static string ReleaseVersionDefine => IsReleaseVersion ? "IS_RELEASE_VERSION" : "";

		public const string UpdateEndpointBaseStaging = "https://updates.example/vcc-staging/Builds/";
		public const string UpdateEndpointBaseRelease = "https://updates.example/vcc/Builds/";
		
		public static readonly string UserAgent = "VCCLauncher 1.0";

		public static string AppNameShort => IsReleaseVersion ? "VCC" : "VCC-Beta";
		public static string AppName => IsReleaseVersion ? "WeldaRia Creator Companion" : "WeldaRia Creator Companion Beta";
		public static string AppGUID => IsReleaseVersion ? "{A20FE4C3-FE52-495B-B0DA-92992240BFC0}" : "{4E86A119-4182-4452-8194-1023700B9A7E}";
		public static string AppProductName => IsReleaseVersion ? "CreatorCompanion" : "CreatorCompanionBeta";

		public static string UpdateEndpointBase => IsReleaseVersion ? UpdateEndpointBaseRelease : UpdateEndpointBaseStaging;

		/// <summary>
		/// Fixed at type initialization, so a later change to IsReleaseVersion leaves this endpoint
		/// unchanged.
		/// </summary>
		public static readonly string LatestVersionEndpoint = UpdateEndpointBase + Types.InstallerMetadata.LatestBuildFileName;

		public static readonly string AppExecutableName = "CreatorCompanion.exe";
		public static readonly string AppPublisher = "WeldaRia Inc";
		public static readonly string AppUrl = "https://publisher.example";

		public static string PRODUCT_NAME => IsReleaseVersion ? "WeldaRiaCreatorCompanion" : "WeldaRiaCreatorCompanion-Beta";

		public static readonly string RegKeyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\" + AppNameShort;
		public static readonly string RegKeyVersion = "Version";
		public static readonly string RegKeyUpdateEndpoint = "UpdateEndpoint";
		public static readonly string DownloadPrefix = "Game";

		/// <summary>
		/// For a release build this resolves to the WeldaRiaCreatorCompanion folder under the
		/// user's local application data.
		/// </summary>
		public static readonly string DataPath = System.IO.Path.Combine(
			Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
			PRODUCT_NAME);
		/// <summary>
		/// Same base as DataPath, plus an Updater subfolder.
		/// </summary>
		public static readonly string UpdaterPath = System.IO.Path.Combine(
			Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
			PRODUCT_NAME, "Updater");
	}
}
