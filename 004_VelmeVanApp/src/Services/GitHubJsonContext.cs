using System.Text.Json.Serialization;

namespace VelmeVan.App.Services;

[JsonSerializable(typeof(GitHubRelease))]
internal sealed partial class GitHubJsonContext : JsonSerializerContext;
