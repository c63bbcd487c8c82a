using VelmeVan.App;
using System.Text.Json.Serialization;

namespace VelmeVan.App.Services;

[JsonSerializable(typeof(AppSettings))]
internal sealed partial class AppSettingsJsonContext : JsonSerializerContext
{
}
