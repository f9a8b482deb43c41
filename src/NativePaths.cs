/*
 * Turns a path into a form the engine accepts: the full path when every character is ASCII,
 * otherwise the Windows 8.3 short alias, throwing IOException when no ASCII alias can be had.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace TekkenTagNativeRecomp.Launcher
{
	public static class NativePaths
	{
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern uint GetShortPathName(string path, StringBuilder output, uint count);

		public static string ForEngine(string path)
		{
			path = Path.GetFullPath(path);
			if(path.All(c => c <= 127)) return path;
			var output = new StringBuilder(32768);
			uint r = GetShortPathName(path, output, (uint)output.Capacity);
			// r of 0 means the call failed, and r at or above the capacity means the buffer was
			// too small; the alias can still hold non-ASCII characters when short names are not
			// generated on that volume.
			if(r == 0 || r >= output.Capacity || output.ToString().Any(c => c > 127))
				throw new IOException("El motor actual no admite esta ruta Unicode y Windows no ofrece un alias corto. Use para los archivos del juego una ruta con caracteres ASCII; el launcher no modifica el motor ni la ISO.");
			return output.ToString();
		}
	}
}
