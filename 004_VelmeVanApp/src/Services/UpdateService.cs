using System.Security.Cryptography;
using VelmeVan.Core.Json;
using VelmeVan.Core.Updates;

namespace VelmeVan.App.Services;

/// <summary>
/// Result of an update check; Failed is separate from UpToDate.
/// </summary>
public enum UpdateOutcome { UpToDate, Available, Skipped, Failed }

public enum UpdateOs { MacOS, Windows, Other }
