using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;

namespace VelmeVan.App.Services;

/// <summary>
/// Provides details for the About dialog: app version, OS platform, and .NET runtime.
/// </summary>
internal static class AboutService
{
	public static AboutInfo GetInfo()
	{
		return new AboutInfo
		{
			Version = GetAppVersion(),
			Platform = RuntimeInformation.OSDescription,
			Runtime = RuntimeInformation.FrameworkDescription,
			Attribution = "KeePass attachment compression and database I/O implementations by Alex Sample",
		};
	}

	private static string GetAppVersion()
	{
		// The executing assembly is this app assembly, so the version reported is the app's rather
		// than a library's.
		var assembly = Assembly.GetExecutingAssembly();

		var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
			?.InformationalVersion;

		// The informational version is preferred because it can carry a suffix the numeric
		// assembly version cannot hold; an empty value falls through to the numeric one.
		if (!string.IsNullOrEmpty(informationalVersion))
			return informationalVersion;

		var version = assembly.GetName().Version;
		// Never returns null, so the required Version property is always set.
		return version?.ToString() ?? "Unknown";
	}
}

/// <summary>
/// Container for the information shown in the About dialog.
/// </summary>
internal sealed class AboutInfo
{
	public required string Version { get; set; }
	public required string Platform { get; set; }
	public required string Runtime { get; set; }
	public required string Attribution { get; init; }
}
