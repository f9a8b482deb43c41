/*
 * Runs the two command-line check modes against a fresh temporary folder, with the test output
 * folder as the base, and reads back the JSON report each mode writes there. A zero exit code and
 * a Success flag must agree, and Error becomes the assertion message.
 */
using System;
using System.IO;
using Xunit;

namespace TekkenTagNativeRecomp.Launcher.Checks;

/// <summary>The --self-test and --launcher-tests modes, run as Program.Main runs them, on this output folder.</summary>
public class ModeTests
{
    [Fact]
    public void SelfTestPassesWithTheEngineInBin()
    {
        using var t = new Temp();
        Assert.Equal(0, Tests.Run(t.Path, AppContext.BaseDirectory));
        var result = Json.Read<Tests.Result>(t["selftest-results.json"]);
        Assert.True(result.Success, result.Error);
        Assert.Contains("real_engine_and_DLL_hashes", result.Passed);
    }

    [Fact]
    public void LauncherTestsPass()
    {
        using var t = new Temp();
        Assert.Equal(0, LauncherTests.Run(t.Path, AppContext.BaseDirectory));
        var result = Json.Read<Tests.Result>(t["launcher-tests.json"]);
        Assert.True(result.Success, result.Error);
    }
}
