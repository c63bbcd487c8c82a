namespace VelmeVan.App.Services;

[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::VelmeVan.App.Services.UpdateManifest))]
internal sealed partial class UpdateManifestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
