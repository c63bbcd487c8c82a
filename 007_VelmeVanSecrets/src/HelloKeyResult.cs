namespace VelmeVan.Secrets;

/// <summary>Ergebnisklasse einer Operation mit dem Windows-Hello-Schlüssel.</summary>
public enum HelloKeyOutcome
{
    /// <summary>
    /// Callers may compare or store these numbers, so existing values must not be renumbered.
    /// </summary>
    Success = 0,
    Cancelled = 1,
    KeyGone = 2,
    Failed = 3,
}

/// <summary>Ergebnis, Rohcode und gegebenenfalls das entsiegelte Geheimnis.</summary>
public sealed record HelloKeyResult(HelloKeyOutcome Outcome, int Code, byte[]? Secret = null);
