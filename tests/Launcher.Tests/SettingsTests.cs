/*
 * Checks that Settings.Validate resets unrecognised choices and a path-like install name to the
 * defaults while keeping a valid suffixed name, and that Localizer matches a language code in any
 * case and falls back to English.
 */
using Xunit;

namespace TekkenTagNativeRecomp.Launcher.Checks;

/// <summary>SETTINGS and the header's language switch: the rules their values pass through.</summary>
public class SettingsTests
{
    [Fact]
    public void ValidatePutsUnknownValuesBackToDefaults()
    {
        var settings = new Settings { Backend = "opengl", Output = "800x600", Mode = "exclusive", Aspect = "21:9", InstallName = "../Installation" };
        settings.Validate();
        var defaults = new Settings();
        Assert.Equal((defaults.Backend, defaults.Output, defaults.Mode, defaults.Aspect, defaults.InstallName), (settings.Backend, settings.Output, settings.Mode, settings.Aspect, settings.InstallName));

        settings.InstallName = "Installation-0a1b2c3d";
        settings.Validate();
        Assert.Equal("Installation-0a1b2c3d", settings.InstallName);
    }

    [Fact]
    public void LocalizerLoadsTheCodeAnyCaseAndFallsBackToEnglish()
    {
        var spanish = new Localizer("ES");
        Assert.Equal("es", spanish.Language);
        Assert.Equal("Jugar", spanish["play"]);
        // An unknown code gives the language en and English strings rather than failing.
        var unknown = new Localizer("xx");
        Assert.Equal("en", unknown.Language);
        Assert.Equal("Play", unknown["play"]);
    }
}
