using Avalonia.Input;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;

namespace VelmeVan.Tests;

public class HotkeyTests
{
    [Fact]
    public void Gestures_TranslateToPlatformCodes_AndRefuseBareOrUnknownKeys()
    {
        // Windows: a character key goes by scan code through the layout, others by fixed VK.
        Assert.True(WindowsHotkeyGesture.TryTranslate(PhysicalKey.K, KeyModifiers.Control | KeyModifiers.Alt, out var k, out var kMods));
        // The K key goes by its scan code and needs the layout; the modifier value is Alt (0x1)
        // plus Control (0x2) in the Win32 RegisterHotKey bits.
        Assert.Equal((true, (ushort)0x25, 0x3u), (k.NeedsLayout, k.ScanCode, kMods));
        Assert.True(WindowsHotkeyGesture.TryTranslate(PhysicalKey.F5, KeyModifiers.Shift | KeyModifiers.Meta, out var f5, out var f5Mods));
        // F5 needs no layout and has the fixed VK 0x74; Shift (0x4) plus Win (0x8) gives 0xC.
        Assert.Equal((false, 0x74u, 0xCu), (f5.NeedsLayout, f5.VirtualKey, f5Mods));
        // A key with no modifier is refused.
        Assert.False(WindowsHotkeyGesture.TryTranslate(PhysicalKey.K, KeyModifiers.None, out _, out _));
        // Tab has no translation, so even Control+Tab fails.
        Assert.False(WindowsHotkeyGesture.TryTranslate(PhysicalKey.Tab, KeyModifiers.Control, out _, out _));

        // macOS: Command+Shift+Space, the quick-search default.
        Assert.True(HotkeyGesture.TryTranslate(PhysicalKey.Space, KeyModifiers.Meta | KeyModifiers.Shift, out var code, out var carbon));
        // Carbon: Space is key code 0x31, and cmdKey 256 plus shiftKey 512 gives 768.
        Assert.Equal((0x31u, 768u), (code, carbon));
    }

    [Fact]
    public void Register_OnThisMachine_FailsInsteadOfThrowing()
    {
        // Only platforms without a registrar are expected to return Failed.
        Assert.SkipWhen(OperatingSystem.IsMacOS() || OperatingSystem.IsWindows(), "a real registrar exists here");
        var result = GlobalHotkeyHost.Register(GlobalHotkey.QuickSearch, PhysicalKey.Space, KeyModifiers.Meta | KeyModifiers.Shift, () => { });
        Assert.Equal(HotkeyRegistration.Failed("HotkeyNichtUnterstuetzt"), result);
        Assert.Equal(Strings.Get("HotkeyNichtUnterstuetzt"), GlobalHotkeyCommands.Describe(result));
        // Clears the host so other tests start with no registrations.
        GlobalHotkeyHost.UnregisterAll();
    }
}
