/*
 * Drives Readiness.Inspect through its states by changing one input at a time over one install:
 * the manifest's State and ContentAbi, the settings schema and the engine's bytes. Installed
 * builds the store and copies the real engine from bin, so only the deliberate change differs from
 * a working setup.
 */
using System;
using System.IO;
using Xunit;

namespace TekkenTagNativeRecomp.Launcher.Checks;

/// <summary>The state the launcher opens in: Readiness.Inspect past the cases LauncherTests.Run checks.</summary>
public class ReadinessTests
{
    static Store Installed(Temp t, Installation manifest)
    {
        var store = new Store(t["data"]);
        store.Config.Install = t["data/Installation"];
        store.Config.EngineDirectory = t["engine"];
        Directory.CreateDirectory(store.Config.EngineDirectory);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "bin", Catalog.EngineExe), Path.Combine(store.Config.EngineDirectory, Catalog.EngineExe));
        Json.Write(Path.Combine(store.Config.Install, "installation-v1.json"), manifest);
        return store;
    }

    /// <summary>
    /// Carries the catalog's ISO hash, ELF hash and ISO length, so the manifest itself matches the
    /// expected disc and any other state comes from the files around it.
    /// </summary>
    static Installation Ready() => new Installation { State = "ResourcesReady", IsoHash = Catalog.IsoHash, ElfHash = Catalog.ElfHash, IsoLength = Catalog.IsoBytes };

    [Fact]
    public void ManifestAndConfigDecideTheState()
    {
        using var t = new Temp();
        var store = Installed(t, new Installation { State = "Preparing" });
        Assert.Equal(GameStatus.Incomplete, Readiness.Inspect(store, t.Path));

        Json.Write(Path.Combine(store.Config.Install, "installation-v1.json"), new Installation { State = "ResourcesReady", ContentAbi = "other-abi" });
        Assert.Equal(GameStatus.Incompatible, Readiness.Inspect(store, t.Path));

        // Schema 2 makes a new Store over the same root report ConfigBlocked, and Inspect then
        // answers Recoverable even though the manifest still names another ABI.
        Json.Write(Path.Combine(store.Root, "settings-v1.json"), new Settings { Schema = 2 });
        var blocked = new Store(store.Root);
        Assert.True(blocked.ConfigBlocked);
        Assert.Equal(GameStatus.Recoverable, Readiness.Inspect(blocked, t.Path));
    }

    [Fact]
    public void AlteredEngineIsIncompatibleAndMissingElfIncomplete()
    {
        using var t = new Temp();
        var store = Installed(t, Ready());
        var engine = Path.Combine(store.Config.EngineDirectory, Catalog.EngineExe);
        var original = File.ReadAllBytes(engine);
        // Overwrites only the first byte with its low bit flipped and keeps the length; this
        // mismatch outranks an install folder that holds just the manifest.
        using (var f = new FileStream(engine, FileMode.Open, FileAccess.Write)) f.WriteByte((byte)(original[0] ^ 1));
        Assert.Equal(GameStatus.Incompatible, Readiness.Inspect(store, t.Path));

        File.WriteAllBytes(engine, original);
        // With the engine restored, the install folder still holds only the manifest, and Inspect
        // reports Incomplete.
        Assert.Equal(GameStatus.Incomplete, Readiness.Inspect(store, t.Path));
    }
}
