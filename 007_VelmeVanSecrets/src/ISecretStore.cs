namespace VelmeVan.Secrets;

/// <summary>
/// A key/value store for secrets.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// Returns null for a missing key; implementations reject null or empty keys on Set.
    /// </summary>
    string? Get(string key);
    void Set(string key, string value);
    void Delete(string key);

    bool IsPersistent { get; }
    string DisplayName { get; }
}
