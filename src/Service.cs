/*
 * Carries out the launcher's work on an installation: preparing a folder from a verified ISO,
 * locating and hash-checking the engine, building the engine's command line and environment,
 * starting it, and managing memory-card files and per-run log folders. Prepare writes the
 * installation-v1.json manifest that ReadInstall later requires. Launch reads that manifest,
 * verifies the disc, asks Plan for a ProcessStartInfo and hands it to NativeSpawn. State shared
 * between calls lives in the Store: its Config supplies folders, engine and display options, and
 * Event records progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace TekkenTagNativeRecomp.Launcher
{
	public class Service
	{
		public Store Store;

		public Service(Store s)
		{
			this.Store=s;
		}

		public Installation ReadInstall(){
			var install = Store.Config.Install;
			if(string.IsNullOrEmpty(install))
				throw new InvalidOperationException("Seleccione una carpeta y prepare la ISO.");
			// The manifest sits in the installation folder. Only schema 1 with the matching content ABI
			// and State "ResourcesReady" counts as prepared; an interrupted Prepare leaves
			// "Preparing" and is rejected here.
			var manifest = Path.Combine(install, "installation-v1.json");
			if(!File.Exists(manifest))
				throw new InvalidOperationException("El juego aún no está preparado.");
			var i = Json.Read<Installation>(manifest);
			if(i.Schema != 1 || i.ContentAbi != "ttt-slus20001-v2-1" || i.State != "ResourcesReady")
				throw new InvalidOperationException("Preparación pendiente o interrumpida; vuelva a preparar la ISO.");
			return i;
		}

		public void Prepare(string iso, string root, Action<int> progress, CancellationToken ct)
		{
			// The folder must be empty or already hold a manifest, so resources are never mixed
			// with unrelated files.
			root = Path.GetFullPath(root);
			Files.NoLinks(root);
			var manifest = Path.Combine(root, "installation-v1.json");
			if(Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any() && !File.Exists(manifest))
				throw new IOException("Use una carpeta vacía para no sobrescribir archivos personales.");
			Directory.CreateDirectory(root);
			// A manifest with a different schema or ABI stops the call; a compatible one, even in
			// state Preparing, lets the work run again in the same folder.
			if(File.Exists(manifest))
			{
				var existing = Json.Read<Installation>(manifest);
				if(existing.Schema != 1 || existing.ContentAbi != "ttt-slus20001-v2-1")
					throw new IOException("La carpeta pertenece a otra instalación.");
			}
			var drive = new DriveInfo(Path.GetPathRoot(root));
			if(drive.AvailableFreeSpace < 64L * 1024 * 1024)
				throw new IOException("Se requieren al menos 64 MB libres para preparar y verificar.");
			Store.Event("preparation","started");
			using(var d = new Disc(iso, false))
			{
				d.Verify(progress, ct);
				// Written only after the disc passes verification and before any resource work;
				// the size and last-write ticks recorded here are what Plan and Inspect later
				// compare.
				var next = new Installation{State="Preparing",IsoPath=Path.GetFullPath(iso),IsoHash="b6b7286de3f23f67659f25c42a681a0681ee988b35bbd139356f8ac0d9398956",IsoLength=d.Stream.Length,IsoWriteTicks=File.GetLastWriteTimeUtc(iso).Ticks};
				Json.Write(manifest, next);
				string final = Files.Child(root,"resources");
				// Resources left by an earlier run are reused only when their ELF hash matches;
				// damaged ones are kept and the call throws.
				if(Directory.Exists(final))
				{
					string elf=Files.Child(final,"game.elf");
					if(!File.Exists(elf)||Files.Hash(elf)!="8057ac6ffcdbe86f1956804797be85fca808811bf9ceb5e9e8dac1e4b05f889a")
						throw new IOException("Recursos existentes dañados: se conservan; elija una nueva carpeta.");
				}
				else
				{
					// Extraction goes into a uniquely named staging folder that is moved to
					// resources only once complete, so resources never appears half written.
					string staging=Files.Child(root,"staging-"+Guid.NewGuid().ToString("N"));
					Directory.CreateDirectory(staging);
					d.ExtractElf(Files.Child(staging,"game.elf"));
					ct.ThrowIfCancellationRequested();
					Directory.Move(staging, final);
				}
				next.State = "ResourcesReady";
				next.ElfHash = "8057ac6ffcdbe86f1956804797be85fca808811bf9ceb5e9e8dac1e4b05f889a";
				Json.Write(manifest, next);
			}
			// The Config folder is switched and saved only after the manifest reaches
			// ResourcesReady.
			Store.Config.Install = root; 
			Store.Save();
			Store.Event("preparation","resources_ready");
		}

		public string FindEngine(EngineInfo e, string workspace)
		{
			// A configured engine folder wins when it holds the engine executable; otherwise the
			// catalog hint under the workspace is tried, and with neither found the call throws.
			if(!string.IsNullOrEmpty(Store.Config.EngineDirectory)) {
				string u = Path.GetFullPath(Store.Config.EngineDirectory);
				if(File.Exists(Path.Combine(u, Catalog.EngineExe))) return u;
			}
			if(!string.IsNullOrEmpty(workspace))
			{
				string p = Files.Child(workspace, e.Hint);
				if(File.Exists(Path.Combine(p, Catalog.EngineExe))) return p;
			}
			throw new FileNotFoundException("Falta el motor local. Seleccione su carpeta. La conversión pública y la descarga de motores no están disponibles.");
		}

		public void CheckEngine(EngineInfo e, string dir)
		{
			// Every file listed in the catalog entry must exist under dir with the listed hash;
			// files beyond the list are not checked.
			foreach(var item in e.Files)
			{
				var path = Files.Child(dir, item.Key);
				if(!File.Exists(path) || Files.Hash(path) != item.Value)
					throw new InvalidDataException("Motor o dependencia ausente/modificada: no coincide con el catálogo local verificado.");
			}
		}

		/// <summary>
		/// Quotes one argument for the Windows command-line parser: backslashes stay literal except
		/// before a quote, where each is doubled and the quote is escaped. For example, a\"b
		/// becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\" so the trailing backslash cannot escape
		/// the closing quote. Nulls and line breaks throw.
		/// </summary>
		public static string Quote(string s)
		{
			if(s == null || s.IndexOf((char)0) >= 0 || s.IndexOf('\r') >= 0 || s.IndexOf('\n') >= 0)
				throw new ArgumentException("Ruta no válida.");
			var r = new StringBuilder("\"");
			int slashes = 0;
			foreach(char c in s)
			{
				// Backslashes are held back until the next character shows whether they precede a
				// quote or the end of the string.
				if(c == '\\') slashes++;
				else if(c == '"') 
				{
					r.Append('\\', slashes * 2 + 1).Append(c);
					slashes = 0;
				}
				else
				{
					r.Append('\\', slashes).Append(c);
					slashes = 0;
				}
			}
			return r.Append('\\', slashes * 2).Append('"').ToString();
		}

		public ProcessStartInfo Plan(string workspace, Installation i, int testFrames = 0, string state = null)
		{
			// Validate runs first, and the engine is found and hash-checked before any game file
			// is examined.
			var s = Store.Config; s.Validate();
			var engine = Catalog.Get(s.Engine); var dir = FindEngine(engine, workspace); CheckEngine(engine, dir);
			if(s.Aspect == "16:9" && !engine.Horplus) throw new InvalidOperationException("Este motor no admite Hor+ verificado.");
			string elf = Files.Child(s.Install, "resources/game.elf");
			if(!File.Exists(elf) || Files.Hash(elf) != "8057ac6ffcdbe86f1956804797be85fca808811bf9ceb5e9e8dac1e4b05f889a") throw new InvalidDataException("Faltan recursos preparados o están modificados.");
			// Here the ISO is matched only by size and last-write time; Launch performs the full
			// verification.
			var info = new FileInfo(i.IsoPath);
			if(!info.Exists || info.Length != i.IsoLength || info.LastWriteTimeUtc.Ticks != i.IsoWriteTicks)
				throw new InvalidDataException("La ISO ha cambiado o no está disponible. Vuelva a verificar/preparar.");
			// Each path goes through ForEngine, so non-ASCII paths become short aliases, and every
			// argument is quoted when the list is joined.
			var args = new List<string> { NativePaths.ForEngine(elf), "--disc", NativePaths.ForEngine(i.IsoPath), s.Mode == "borderless" ? "--fullscreen" : "--window" };
			if(s.Aspect == "16:9") args.AddRange(new[] { "--horplus", "--horplus-fsfix" });
			if(!string.IsNullOrEmpty(s.Card)) { CheckCard(s.Card); args.AddRange(new[] { "--memcard", NativePaths.ForEngine(s.Card) }); }
			// Test mode runs the given number of frames and can start from a saved state.
			if(testFrames > 0) { args.AddRange(new[] { "--run", testFrames.ToString() }); if(state != null) args.AddRange(new[] { "--load-state", NativePaths.ForEngine(state) }); }
			var psi = new ProcessStartInfo(Path.Combine(dir, Catalog.EngineExe), string.Join(" ", args.Select(Quote))) { UseShellExecute=false, WorkingDirectory=dir, CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true };
			// Inherited PS2_ and LLVM_PROFILE variables are removed first, so the parent's
			// environment can neither override nor add to the values set below.
			foreach(var k in psi.EnvironmentVariables.Keys.Cast<string>().Where(k=>k.StartsWith("PS2_",StringComparison.OrdinalIgnoreCase)||k.StartsWith("LLVM_PROFILE",StringComparison.OrdinalIgnoreCase)).ToArray()) psi.EnvironmentVariables.Remove(k);
			psi.EnvironmentVariables["PS2_BACKEND"] = s.Backend;
			// When Output is "auto", no size variable is set.
			if(s.Output!="auto") psi.EnvironmentVariables["PS2_OUTPUT_SIZE"]=s.Output;
			psi.EnvironmentVariables["PS2_GPU_CLUT_O1A"]="on";
			psi.EnvironmentVariables["PS2_GPU_DECODE_BATCH"]="on";
			psi.EnvironmentVariables["PS2_GPU_CLUT_O1B"]="on";
			psi.EnvironmentVariables["PS2_GPU_CLUT_O1B_WAYS"]="32";
			psi.EnvironmentVariables["PS2_BENCH"]="2,3";
			psi.EnvironmentVariables["PS2_VU0_MODE"]="on";
			psi.EnvironmentVariables["PS2_PACER_MODE"]="interpolated";
			psi.EnvironmentVariables["PS2_PACER_RATEFIX"]="1";
			psi.EnvironmentVariables["PS2_PACER_TARGET_MS"]="70";
			psi.EnvironmentVariables["PS2_SCALE"]=s.Scale.ToString();
			return psi;
		}

		public async Task<NativeChild> Launch(string workspace, int testFrames = 0, string state = null)
		{
			var i=ReadInstall();
			// The disc is opened and verified on the thread pool and is disposed if verification
			// throws; otherwise it stays open until the child has been started.
			using(var d = await Task.Run(()=>{var x=new Disc(i.IsoPath,true);try{x.Verify(null,CancellationToken.None);return x;}catch{x.Dispose();throw;}}))
			{
				// The log folder name, made of UTC time plus six hex digits, matches the pattern
				// PruneGameLogs deletes, and pruning first leaves room for this new folder among
				// those kept.
				var psi = Plan(workspace,i,testFrames,state); PruneGameLogs(20); var logs=Path.Combine(Store.Root,"GameLogs",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)); Directory.CreateDirectory(logs); var process=NativeSpawn.Start(psi,logs);
				Store.Event("execution","started_"+Store.Config.Engine);
				// Monitor waits off the caller's thread and records the exit code as an event when
				// the process ends.
				process.Monitor=Task.Run(()=>{process.WaitForExit();Store.Event("execution","exit_"+process.ExitCode); });
				return process;
			}
		}

		public static void CheckCard(string path) {
			// The size must equal Catalog.CardBytes, and opening read-write with no sharing fails
			// when the file is read-only or open elsewhere; the stream is closed right away.
			if(!File.Exists(path) || new FileInfo(path).Length != Catalog.CardBytes) throw new InvalidDataException("Tarjeta no válida: debe ser .ps2 de 8.650.752 bytes (528 × 16.384). No se modifica.");
			using(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {}
		}

		public void PruneGameLogs(int keep)
		{
			var root=Path.Combine(Store.Root,"GameLogs");
			if(!Directory.Exists(root)) return;
			// Folders are sorted newest first by name, and everything after the newest keep-1 is a
			// candidate, so with keep 20 and the folder made next there are 20 in all; only names
			// matching the timestamp pattern are deleted, and delete errors are ignored.
			foreach(var dir in Directory.GetDirectories(root).OrderByDescending(x=>Path.GetFileName(x),StringComparer.Ordinal).Skip(keep-1))
				try{if(System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(dir),"^\\d{8}-\\d{6}-[a-f0-9]{6}$"))Directory.Delete(dir,true);}catch{}
		}

		public static string EnsureCard(string path) {
			// An existing file is returned as it is, with no size check.
			if(File.Exists(path)) return path;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
			// 64 blocks of 135,168 bytes give 8,650,752 bytes of 0xFF; the card is written under a
			// temporary name and then moved, so path never holds a partial card.
			using(var o=new FileStream(temp, FileMode.CreateNew)){var p=Enumerable.Repeat((byte)0xFF, 135168).ToArray();for(int i=0;i<64;i++)o.Write(p,0,p.Length);o.Flush(true);}
			File.Move(temp,path); return path;
		}
		public string NewCard() 
		{ 
			string dir = Path.Combine(Store.Root,"Saves"); 
			Directory.CreateDirectory(dir); 
			string path = Path.Combine(dir,"MemoryCard-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ps2"); 
			// Writes the same blank 0xFF image as EnsureCard straight to a new random name;
			// CreateNew fails rather than overwrite an existing file.
			using(var o = new FileStream(path, FileMode.CreateNew)) { var p=Enumerable.Repeat((byte)0xFF,135168).ToArray(); for(int i=0; i<64; i++) o.Write(p,0,p.Length); o.Flush(true);} Store.Event("memory","created_blank_format_in_game"); return path;
		}
	}
}
