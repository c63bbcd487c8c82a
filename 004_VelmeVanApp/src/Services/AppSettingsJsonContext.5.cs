using System.Text.Json.Serialization;

namespace VelmeVan.App.Services;

// Source-Generation statt Reflection: bei AOT/Trimming die einzige zuverlässige
// Variante, und beim Laden ohnehin um ein vielfaches schneller. Weil die Felder aus
// dieser Datei kommen, greift ein neuer Settings-Punkt ohne weiteres Zutun auch im
// nativen Build.
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class AppSettingsJsonContext : JsonSerializerContext;
