namespace VelmeVan.App.ViewModels;

public static class TotpDisplay
{
    /// <summary>True when an entry has a one-time code with ten seconds or less left.</summary>
    public static bool IsExpiring(bool hasTotp, int secondsRemaining)
    {
        // Ten seconds or fewer, inclusive; entries without a TOTP never count as expiring.
        return hasTotp && secondsRemaining <= 10;
    }
}
