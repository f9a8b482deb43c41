/*
 * Classifies the configured installation into a GameStatus by running checks from cheapest to most
 * costly and stopping at the first one that fails, and makes deep copies of Settings. A missing
 * manifest, wrong versions, unfinished preparation, an engine mismatch, a missing or altered ELF,
 * and a changed or unreadable ISO each map to a status. Ready is returned only after the full disc
 * verification passes.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization.Json;

namespace TekkenTagNativeRecomp.Launcher
{
    public static class Readiness
    {
        public static GameStatus Inspect(Store s, string workspace) {
            if(s.ConfigBlocked)
				return GameStatus.Recoverable;
			var manifest = Path.Combine(s.Config.Install, "installation-v1.json");
			// With no manifest, a folder that already holds anything is Incomplete, while a
			// missing or empty one is Uncompiled.
			if(!File.Exists(manifest)) return Directory.Exists(s.Config.Install)&&Directory.EnumerateFileSystemEntries(s.Config.Install).Any()?GameStatus.Incomplete:GameStatus.Uncompiled;
			// InvalidDataException, which CheckEngine throws on a hash mismatch, maps to
			// Incompatible; any other exception, such as a missing engine, maps to Recoverable.
			try {
				var m = Json.Read<Installation>(manifest);
				if(m.Schema!=1||m.ContentAbi!="ttt-slus20001-v2-1")return GameStatus.Incompatible;
				if(m.State!="ResourcesReady")return GameStatus.Incomplete;
				var svc = new Service(s);
				var i = svc.ReadInstall(); if(i.IsoHash!="b6b7286de3f23f67659f25c42a681a0681ee988b35bbd139356f8ac0d9398956"||i.ElfHash!="8057ac6ffcdbe86f1956804797be85fca808811bf9ceb5e9e8dac1e4b05f889a"||i.IsoLength!=634030080L)return GameStatus.Incompatible;
				var e=Catalog.Get(s.Config.Engine); svc.CheckEngine(e,svc.FindEngine(e,workspace));
				var elf=Files.Child(s.Config.Install,"resources/game.elf"); if(!File.Exists(elf)||Files.Hash(elf)!="8057ac6ffcdbe86f1956804797be85fca808811bf9ceb5e9e8dac1e4b05f889a")return GameStatus.Incomplete;
				if(!File.Exists(i.IsoPath))return GameStatus.Recoverable;
				// Size and last-write time are compared before the full verification, so a moved
				// or replaced ISO is caught without reading it.
				var iso=new FileInfo(i.IsoPath);if(iso.Length!=i.IsoLength||iso.LastWriteTimeUtc.Ticks!=i.IsoWriteTicks)return GameStatus.Recoverable;
				using(var d=new Disc(i.IsoPath,false))d.Verify(null,CancellationToken.None);
				return GameStatus.Ready;
			} catch(InvalidDataException) { return GameStatus.Incompatible;
			} catch { return GameStatus.Recoverable; }
		}
		public static Settings Clone(Settings s) {
			// Round-trips the settings through JSON, so the copy shares no objects with the
			// original.
			using(var m = new MemoryStream()) { var j = new DataContractJsonSerializer(typeof(Settings), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat=true }); j.WriteObject(m, s); m.Position=0; return (Settings)j.ReadObject(m); }
		}
	}
}
