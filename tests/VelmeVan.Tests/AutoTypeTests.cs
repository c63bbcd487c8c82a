using VelmeVan.AutoType;

namespace VelmeVan.Tests;

public class AutoTypeTests
{
    private sealed class Recorder : IAutoTypeService
    {
        public readonly List<string> Typed = [];
        public AutoTypePermission CheckPermission() => AutoTypePermission.NotRequired;
        public void RequestPermission() { }
        public Task SendTextAsync(string text, CancellationToken ct = default) { Typed.Add(text); return Task.CompletedTask; }
        public Task SendKeyAsync(AutoTypeKey key, CancellationToken ct = default) { Typed.Add($"<{key}>"); return Task.CompletedTask; }
        public void YieldFocusToPreviousApplication() { }
    }

    /// <summary>
    /// Null means the placeholder is unknown.
    /// </summary>
    private static string? Fields(string name) => name switch { "USERNAME" => "alice", "PASSWORD" => "s3cret", _ => null };

    [Fact]
    public async Task PlaysSequence_AndStopsWhenTargetCheckThrows()
    {
        var service = new Recorder();
        await new AutoTypeEngine(service).PlaySequenceAsync("{USERNAME}{TAB}{PASSWORD}{ENTER}", Fields, TestContext.Current.CancellationToken, () => { });
        Assert.Equal(["alice", "<Tab>", "s3cret", "<Enter>"], service.Typed);

        var stopped = new Recorder();
        var checks = 0;
        await Assert.ThrowsAsync<InvalidOperationException>(() => new AutoTypeEngine(stopped).PlaySequenceAsync(
            "{USERNAME}{TAB}{PASSWORD}{ENTER}", Fields, TestContext.Current.CancellationToken,
            () => { if (++checks == 3) throw new InvalidOperationException("switched"); }));
        Assert.Equal(["alice", "<Tab>"], stopped.Typed);
    }

    [Fact]
    public async Task RepeatsEscapesAndAliases_UnknownPlaceholderTypesNothing()
    {
        var service = new Recorder();
        // Covered here: names are matched ignoring case; {TAB 2} repeats the key; {+} and {{} are
        // literal; consecutive literal characters go out as one text, "+{x"; ~ is Enter; and
        // {S:Feld x} is looked up as "S:FELD X".
        await new AutoTypeEngine(service).PlaySequenceAsync("{userName}{TAB 2}{+}{{}x~{ESC}{S:Feld x}", n => n == "S:FELD X" ? "v" : Fields(n), TestContext.Current.CancellationToken, () => { });
        Assert.Equal(["alice", "<Tab>", "<Tab>", "+{x", "<Enter>", "<Escape>", "v"], service.Typed);

        var untouched = new Recorder();
        // The whole sequence is parsed before anything is typed. An unknown placeholder, an
        // unclosed brace or an already cancelled token therefore sends nothing.
        await Assert.ThrowsAsync<FormatException>(() => new AutoTypeEngine(untouched).PlaySequenceAsync("{USERNAME}{TAB}{NOPE}", Fields, TestContext.Current.CancellationToken, () => { }));
        await Assert.ThrowsAsync<FormatException>(() => new AutoTypeEngine(untouched).PlaySequenceAsync("{USERNAME}{TAB", Fields, TestContext.Current.CancellationToken, () => { }));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new AutoTypeEngine(untouched).PlaySequenceAsync("{USERNAME}", Fields, new CancellationToken(true), () => { }));
        Assert.Empty(untouched.Typed);
    }

    [Fact]
    public async Task Factory_OffMacOs_GivesServiceThatRefusesToType()
    {
        Assert.SkipWhen(OperatingSystem.IsMacOS(), "macOS has the real service");
        var service = AutoTypeServiceFactory.Create();
        Assert.Equal(AutoTypePermission.NotRequired, service.CheckPermission());
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => service.SendTextAsync("x", TestContext.Current.CancellationToken));
    }
}
