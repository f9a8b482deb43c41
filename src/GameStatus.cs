/*
 * Install states that Readiness.Inspect returns and Shell.State holds, with fixed numbers.
 */
namespace TekkenTagNativeRecomp.Launcher;

public enum GameStatus {
    Uncompiled=0,
    Compiling=1,
    Ready=2,
    Incomplete=3,
    Incompatible=4,
    Recoverable=5,
    Checking=6,
}
