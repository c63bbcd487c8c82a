using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelmeVan.App.Services;

/// <summary>
/// Zusammenführen zweier unabhängig bearbeiteter Kopien einer Einstellungsdatei:
/// Werte der eigenen Fassung werden nur dann über die Fassung auf der Platte
/// geschrieben, wenn sie gegenüber dem Ausgangsstand geändert wurden oder auf der
/// Platte fehlen.
/// </summary>
public static class SettingsMerge
{
    /// <param name="onDisk">Aktuelle Fassung auf der Platte.</param>
    /// <param name="baseline">Der Stand, von dem die eigene Fassung ausging.</param>
    /// <param name="mine">Die eigene Fassung. Ist sie oder die Plattenfassung kein JSON-Objekt, gilt sie unverändert.</param>
    /// <returns>Der zu schreibende Inhalt.</returns>
    public static string Merge(string onDisk, string baseline, string mine)
    {
        if (Parse(mine) is not JsonObject mineObj)
            return mine;
        if (Parse(onDisk) is not JsonObject disk)
            return mine;
        // A missing or broken baseline counts as empty, so every one of mine's keys is written
        // over the disk.
        var baseObj = Parse(baseline) as JsonObject ?? new JsonObject();

        foreach (var entry in mineObj)
        {
            // Keys only on disk are kept. Example: baseline a=1, mine a=1, disk a=2 keeps 2; mine
            // a=3 writes 3.
            if (!baseObj.TryGetPropertyValue(entry.Key, out var was)
                || !JsonNode.DeepEquals(was, entry.Value) // angefasst
                || !disk.ContainsKey(entry.Key))          // oder auf der Platte fehlend
                disk[entry.Key] = entry.Value?.DeepClone();
        }
        return disk.ToJsonString();
    }

    /// <summary>JSON lesen; leerer oder ungültiger Text ergibt <c>null</c>.</summary>
    private static JsonNode? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json); }
        catch (JsonException) { return null; }
    }
}
