/*
 * Covers what launching relies on: a manifest still marked Preparing stops Launch before any
 * game-log folder exists, arguments are quoted by Windows command-line rules, a memory card of the
 * wrong size is refused, and old game-log folders are pruned.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TekkenTagNativeRecomp.Launcher.Checks;

/// <summary>PLAY: what Service.Launch and Service.Plan rest on before the engine starts.</summary>
public class PlayTests
{
    [Fact]
    public async Task LaunchRefusesAnInstallStillPreparing()
    {
        using var t = new Temp();
        var store = new Store(t["data"]);
        store.Config.Install = t["data/Installation"];
        Json.Write(Path.Combine(store.Config.Install, "installation-v1.json"), new Installation { State = "Preparing" });
        await Assert.ThrowsAsync<InvalidOperationException>(() => new Service(store).Launch(AppContext.BaseDirectory));
        Assert.False(Directory.Exists(t["data/GameLogs"]));
    }

    [Fact]
    public void QuoteFollowsWindowsCommandLineRules()
    {
        // A trailing backslash is doubled so it cannot escape the closing quote, and backslashes
        // before an embedded quote are doubled with the quote escaped; a newline is refused
        // outright.
        Assert.Equal("\"C:\\a\\\\\"", Service.Quote("C:\\a\\"));
        Assert.Equal("\"a\\\\\\\"b\"", Service.Quote("a\\\"b"));
        Assert.Throws<ArgumentException>(() => Service.Quote("a\nb"));
    }

    [Fact]
    public void CheckCardRefusesAnotherSize()
    {
        using var t = new Temp();
        File.WriteAllBytes(t["small.ps2"], new byte[Catalog.CardBytes - 1]);
        Assert.Throws<InvalidDataException>(() => Service.CheckCard(t["small.ps2"]));
    }

    [Fact]
    public void PruneGameLogsKeepsTheNineteenNewestAndOtherFolders()
    {
        using var t = new Temp();
        var logs = t["data/GameLogs"];
        var names = Enumerable.Range(0, 25).Select(i => $"20261215-1200{i:00}-abcdef").ToArray();
        foreach (var name in names.Append("20261215-115959-manual")) Directory.CreateDirectory(Path.Combine(logs, name));
        // With 25 timestamped folders and a limit of 20, the six oldest go and 19 remain, while
        // the manual folder stays even though its name sorts first.
        new Service(new Store(t["data"])).PruneGameLogs(20);
        var left = Directory.GetDirectories(logs).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal);
        Assert.Equal(names.Skip(6).Prepend("20261215-115959-manual"), left);
    }
}
