using System;
using System.IO;

namespace TekkenTagNativeRecomp.Launcher.Checks;

/// <summary>A fresh folder under the system temp folder, removed on Dispose.</summary>
sealed class Temp : IDisposable
{
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    public Temp() { Directory.CreateDirectory(Path); }
    public string this[string relative] => System.IO.Path.Combine(Path, relative);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
