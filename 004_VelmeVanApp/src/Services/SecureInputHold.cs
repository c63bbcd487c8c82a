using System;

namespace VelmeVan.App.Services;

/// <summary>
/// Hält den sicheren Eingabemodus höchstens einmal: mehrfaches Anfordern oder
/// Abgeben schaltet ihn nicht doppelt ein oder aus.
/// </summary>
public sealed class SecureInputHold
{
    private readonly Func<bool> _enable;
    private readonly Action _disable;

    public SecureInputHold(Func<bool> enable, Action disable)
    {
        _enable = enable;
        _disable = disable;
    }

    public bool IsHeld { get; private set; }

    /// <summary>Den Modus halten — solange er gehalten wird, ist ein weiterer Aufruf ohne Wirkung.</summary>
    public void Acquire()
    {
        if (IsHeld) return;
        // If enabling fails IsHeld stays false, so a later Acquire retries and Release won't call
        // disable.
        IsHeld = _enable();
    }

    /// <summary>Den Modus abgeben — ein zweiter Aufruf ist ohne Wirkung.</summary>
    public void Release()
    {
        if (!IsHeld) return;
        // Cleared before the disable callback, so a reentrant or throwing disable can't trigger a
        // second disable.
        IsHeld = false;
        _disable();
    }
}
