/*
 * Holds the single status line shown by the UI as observable properties: a message, success or
 * error, and an optional countdown. Every Show method goes through Set, which also records an end
 * time. A caller then polls Update, which lowers SecondsRemaining and clears the message once the
 * end time has passed.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelmeVan.App.Services;

/// <summary>
/// Die Statusmeldung unten links: Freitext mit optionalem Countdown.
/// </summary>
public sealed partial class StatusMessage : ObservableObject
{
    public static StatusMessage Instance { get; } = new();

    [ObservableProperty] private string _text = string.Empty;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isSuccess;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private bool _hasCountdown;
    [ObservableProperty] private double _totalSeconds;

    /// <summary>Sekunden bis zum Ende, rückwärts gezählt.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecondsRemainingWhole))]
    private double _secondsRemaining;

    /// <summary>
    /// Rounds up, so 17.6 seconds left displays as 18 and a last fraction of a second displays as
    /// 1.
    /// </summary>
    public int SecondsRemainingWhole => (int)Math.Ceiling(SecondsRemaining);

    private DateTime _endsAtUtc;

    /// <summary>
    /// Countdowns are flagged as success and last at least one second, so a total of 0 or less
    /// becomes 1.
    /// </summary>
    public void ShowCountdown(string text, int totalSeconds, DateTime nowUtc)
        => Set(text, true, nowUtc, Math.Max(1, totalSeconds), countdown: true);

    public void ShowCountdown(string text, int totalSeconds)
        => ShowCountdown(text, totalSeconds, DateTime.UtcNow);

    /// <summary>
    /// Success and error messages end after a fixed five seconds.
    /// </summary>
    public void ShowSuccess(string text, DateTime nowUtc) => Set(text, true, nowUtc, 5, countdown: false);
    public void ShowSuccess(string text) => ShowSuccess(text, DateTime.UtcNow);
    public void ShowError(string text, DateTime nowUtc) => Set(text, false, nowUtc, 5, countdown: false);
    public void ShowError(string text) => ShowError(text, DateTime.UtcNow);

    private void Set(string text, bool success, DateTime nowUtc, int seconds, bool countdown)
    {
        Text = text;
        IsSuccess = success;
        IsError = !success;
        HasCountdown = countdown;
        TotalSeconds = seconds;
        SecondsRemaining = seconds;
        _endsAtUtc = nowUtc.AddSeconds(seconds);
        IsActive = true;
    }

    /// <returns>true, solange die Meldung noch zählt.</returns>
    public bool Update(DateTime nowUtc)
    {
        if (!IsActive) return false;
        // For example, a 30-second countdown polled 12.4 seconds after it started leaves 17.6.
        var remaining = (_endsAtUtc - nowUtc).TotalSeconds;
        if (remaining <= 0)
        {
            Clear();
            return false;
        }
        SecondsRemaining = remaining;
        return true;
    }

    public bool Update() => Update(DateTime.UtcNow);

    /// <summary>
    /// Resets only the countdown and flags; Text, HasCountdown and TotalSeconds keep their last
    /// values.
    /// </summary>
    public void Clear()
    {
        SecondsRemaining = 0;
        IsActive = false;
        IsSuccess = false;
        IsError = false;
    }
}
