using System.Text.Json.Serialization;

namespace VelmeVan.Sync.OneDrive;

/// <summary>Graph meldet jeden Fehler in diesem Umschlag.</summary>
public sealed class GraphErrorEnvelope
{
    /// <summary>
    /// Error is null when the body has no "error" object. EnsureSuccessAsync then falls back to the
    /// status code.
    /// </summary>
    [JsonPropertyName("error")] public GraphError? Error { get; set; }
}
