using System.Text.Json.Serialization;

namespace VelmeVan.Sync.OneDrive;

/// <summary>Das Konto, wie <c>/me</c> es liefert — nur zur Anzeige.</summary>
public sealed class GraphUser
{
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }

    [JsonPropertyName("userPrincipalName")] public string? UserPrincipalName { get; set; }

    [JsonPropertyName("mail")] public string? Mail { get; set; }
}

/// <summary>Ein OneDrive oder die Bibliothek eines Teams.</summary>
public sealed class Drive
{
    [JsonPropertyName("id")] public string? Id { get; set; }

    [JsonPropertyName("name")] public string? Name { get; set; }
}

/// <summary>Ein Team aus <c>/me/joinedTeams</c>.</summary>
public sealed class Team
{
    [JsonPropertyName("id")] public string? Id { get; set; }

    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }

    [JsonPropertyName("isArchived")] public bool? IsArchived { get; set; }
}

/// <summary>Verweis auf den Ordner, in dem ein Element liegt.</summary>
public sealed class ItemReference
{
    [JsonPropertyName("driveId")] public string? DriveId { get; set; }

    [JsonPropertyName("id")] public string? Id { get; set; }
}

/// <summary>Der Inhalt von <see cref="GraphErrorEnvelope"/>.</summary>
public sealed class GraphError
{
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>Die Antwort des Anmeldedienstes auf eine Token-Anfrage — Zugang oder Fehler.</summary>
public sealed class TokenResponse
{
    [JsonPropertyName("access_token")] public string? AccessToken { get; set; }

    /// <summary>Sekunden ab jetzt.</summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }

    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }

    [JsonPropertyName("error")] public string? Error { get; set; }

    [JsonPropertyName("error_description")] public string? ErrorDescription { get; set; }
}

[JsonSerializable(typeof(GraphUser))]
[JsonSerializable(typeof(Drive))]
[JsonSerializable(typeof(TeamCollection))]
[JsonSerializable(typeof(DriveItemCollection))]
[JsonSerializable(typeof(DriveItem))]
[JsonSerializable(typeof(GraphErrorEnvelope))]
[JsonSerializable(typeof(TokenResponse))]
internal sealed partial class GraphJsonContext : JsonSerializerContext;
