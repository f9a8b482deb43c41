/*
 * Settings, the engine catalog, JSON persistence, a per-root data store with logging, path-safety
 * helpers and a read-only ISO9660 reader for the game disc. Store loads Settings through Json and
 * Validate, which consults Catalog, and refuses to save over a file it could not read. Disc parses
 * the primary volume descriptor, root directory and SYSTEM.CNF at construction, so Verify and
 * ExtractElf can rely on Entries, Boot and Serial being set. Both use Files.Hash against the
 * constant digests in Catalog.
 */
using System;
using System.IO;
namespace TekkenTagNativeRecomp.Launcher {[System.Runtime.Serialization.DataContract]public class Settings{[System.Runtime.Serialization.DataMember]public int Schema=1;[System.Runtime.Serialization.DataMember]public string Install="";[System.Runtime.Serialization.DataMember]public string Engine="f61e";[System.Runtime.Serialization.DataMember]public string EngineDirectory="";[System.Runtime.Serialization.DataMember]public string Aspect="4:3";[System.Runtime.Serialization.DataMember]public string Mode="borderless";[System.Runtime.Serialization.DataMember]public string Profile="Original";[System.Runtime.Serialization.DataMember]public string Card="";[System.Runtime.Serialization.DataMember]public string Background="";[System.Runtime.Serialization.DataMember]public int Scale=1;[System.Runtime.Serialization.DataMember]public string Language="";[System.Runtime.Serialization.DataMember]public string InstallName="Installation";[System.Runtime.Serialization.DataMember]public string Backend="vulkan";[System.Runtime.Serialization.DataMember]public string Output="auto";[System.Runtime.Serialization.DataMember]public bool CloseOnPlay=true;[System.Runtime.Serialization.DataMember]public bool PadNavigation=true;
 /// <summary>
 /// Invalid values fall back to defaults, but an unknown Schema throws instead. The engine fallback
 /// comes before the Horplus check so that Catalog.Get gets a known id; it throws only if "f61e"
 /// itself is missing from the catalog. Any engine without Horplus forces the aspect back to 4:3.
 /// </summary>
 public void Validate(){if(!System.Text.RegularExpressions.Regex.IsMatch(InstallName??"","^Installation(?:-[a-f0-9]{8})?$"))InstallName="Installation";if(Backend!="vulkan"&&Backend!="d3d12")Backend="vulkan";if(!System.Linq.Enumerable.Contains(new[]{"auto","960x720","1280x720","1920x1080","2560x1440"},Output))Output="auto";if(Schema!=1)throw new InvalidDataException("Versión de configuración no compatible; se conserva el archivo original.");if(Scale<1||Scale>3)Scale=1;if(Aspect!="4:3"&&Aspect!="16:9")Aspect="4:3";if(Mode!="window"&&Mode!="borderless")Mode="borderless";if(!System.Linq.Enumerable.Any(Catalog.Engines,e=>e.Id==Engine)){Engine="f61e";Aspect="4:3";}if(!Catalog.Get(Engine).Horplus)Aspect="4:3";}}
 /// <summary>
 /// Loaded from the engines.json resource; ToString supplies the label shown when an engine is
 /// listed.
 /// </summary>
 [System.Runtime.Serialization.DataContract]public class EngineInfo{[System.Runtime.Serialization.DataMember]public string Id,Name,Hint,Notes;[System.Runtime.Serialization.DataMember]public bool Experimental,Horplus;[System.Runtime.Serialization.DataMember]public System.Collections.Generic.Dictionary<string,string> Files;public override string ToString(){return Name+(Experimental?" · experimental":" · referencia");}}
 /// <summary>
 /// Engines is read from the embedded resource when the class is first used, so a missing or
 /// malformed engines.json fails there.
 /// </summary>
 public static class Catalog{public const string IsoHash="b6b7286de3f23f67659f25c42a681a0681ee988b35bbd139356f8ac0d9398956",ElfHash="8057ac6ffcdbe86f1956804797be85fca808811bf9ceb5e9e8dac1e4b05f889a",CardHash="262618984df7f3e8a9e61eff204ac40c242d421c503eb1e13371679e494a45cd";public const long IsoBytes=634030080,CardBytes=8650752;public const string EngineExe="TekkenTagNativeRecompEngine.exe";public static EngineInfo[] Engines=Json.Resource<EngineInfo[]>("engines.json");public static EngineInfo Get(string id){return System.Linq.Enumerable.FirstOrDefault(Engines,x=>x.Id==id)??throw new InvalidDataException("Motor no reconocido.");}}
 public static class Json{
 /// <summary>
 /// UseSimpleDictionaryFormat reads dictionaries such as EngineInfo.Files as plain JSON objects
 /// rather than key/value arrays.
 /// </summary>
 public static T Read<T>(string p){using(FileStream f=File.OpenRead(p))return(T)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T),new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings{UseSimpleDictionaryFormat=true}).ReadObject(f);}
 public static T Resource<T>(string name){using(Stream s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)??throw new FileNotFoundException("Falta recurso del launcher."))return(T)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T),new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings{UseSimpleDictionaryFormat=true}).ReadObject(s);}
 /// <summary>
 /// Writes to a uniquely named temp file opened with CreateNew and flushed to disk, then swaps it
 /// in. An existing file is replaced and kept as p.previous, otherwise the temp is moved. A failed
 /// write therefore leaves the old file unchanged, apart from a stray .tmp.
 /// </summary>
 public static void Write<T>(string p,T obj){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p)));string t=p+"."+Guid.NewGuid().ToString("N")+".tmp";using(var f=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None)){new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T),new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings{UseSimpleDictionaryFormat=true}).WriteObject(f,obj);f.Flush(true);}if(File.Exists(p))File.Replace(t,p,p+".previous");else File.Move(t,p);}
 }
 /// <summary>
 /// Any read or validation failure, including a Schema other than 1, leaves defaults in Config and
 /// sets ConfigBlocked so that Save will not overwrite the file on disk. The Logs folder is created
 /// first because Event appends there.
 /// </summary>
 public class Store{public readonly string Root;public Settings Config;public bool ConfigBlocked;public Store(string root){Root=Path.GetFullPath(root);Directory.CreateDirectory(Root);Directory.CreateDirectory(Path.Combine(Root,"Logs"));string p=Path.Combine(Root,"settings-v1.json");try{Config=File.Exists(p)?Json.Read<Settings>(p):new Settings();Config.Validate();}catch{Config=new Settings();ConfigBlocked=true;Event("config","unreadable_preserved");}Event("startup","launcher_1_0");}
 /// <summary>
 /// Validate runs again before writing because callers may have changed Config fields directly
 /// since loading.
 /// </summary>
 public void Save(){if(ConfigBlocked)throw new InvalidOperationException("Configuración anterior no compatible. Elija otro directorio de datos o restaure una copia; no se sobrescribe.");Config.Validate();Json.Write(Path.Combine(Root,"settings-v1.json"),Config);Event("config","saved");}
 /// <summary>
 /// One line per event in Logs/group.log, stamped with a round-trip UTC time. Any character outside
 /// letters, digits and _.:- becomes an underscore, so "bad code!" is logged as "bad_code_". The
 /// group is not sanitised. The lock serialises appends made through this instance.
 /// </summary>
 public void Event(string group,string code){lock(this)File.AppendAllText(Path.Combine(Root,"Logs",group+".log"),DateTime.UtcNow.ToString("o")+" "+System.Text.RegularExpressions.Regex.Replace(code,"[^a-zA-Z0-9_.:-]","_")+Environment.NewLine,System.Text.Encoding.UTF8);}
 }
 public static class Files{
 /// <summary>
 /// Shares read access so the file can stay open elsewhere while it is hashed.
 /// </summary>
 public static string Hash(string p){using(var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read))return Hash(f,null,System.Threading.CancellationToken.None);}
 /// <summary>
 /// Rewinds to the start and hashes in 1 MiB blocks. Progress fires only when the whole percent
 /// changes: a 634030080-byte image takes about 605 reads and reports each of 0 to 100 at most
 /// once. Cancellation is checked after each read. An empty stream skips the loop, so no division
 /// by zero occurs.
 /// </summary>
 public static string Hash(Stream f,Action<int> progress,System.Threading.CancellationToken ct){f.Position=0;using(var h=System.Security.Cryptography.SHA256.Create()){var b=new byte[1<<20];long all=0;int n;int last=-1;while((n=f.Read(b,0,b.Length))>0){ct.ThrowIfCancellationRequested();h.TransformBlock(b,0,n,b,0);all+=n;int p=(int)(all*100/f.Length);if(p!=last&&progress!=null){progress(p);last=p;}}h.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(h.Hash).Replace("-","").ToLowerInvariant();}}
 /// <summary>
 /// Rejects rooted paths, colons and empty, "." or ".." segments before combining. The base gets
 /// exactly one trailing separator, so C:\Game does not prefix-match C:\Game2. For example,
 /// "Data/x.bin" under C:\Game gives C:\Game\Data\x.bin, while "a/../b" throws.
 /// </summary>
 public static string Child(string root,string relative){if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||relative.Contains(":")||System.Linq.Enumerable.Any(relative.Split('/','\\'),s=>s==".."||s=="."||s==""))throw new InvalidDataException("Ruta interna no válida.");var basePath=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;string full=Path.GetFullPath(Path.Combine(basePath,relative));if(!full.StartsWith(basePath,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ruta fuera del destino.");return full;}
 /// <summary>
 /// Walks from the path up through every ancestor and throws on the first existing directory that
 /// is a reparse point. Missing levels are skipped.
 /// </summary>
 public static void NoLinks(string p){for(var d=new DirectoryInfo(Path.GetFullPath(p));d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("No se admite un destino con enlaces de directorio.");}
 }
 /// <summary>
 /// Read refuses ranges beyond the file and loops until len bytes arrive, because one Stream.Read
 /// may return fewer. U reads a little-endian 32-bit field after a bounds check.
 /// </summary>
 public class Disc:IDisposable{public class Entry{public string Name;public uint Lba,Size;}public System.Collections.Generic.List<Entry> Entries=new System.Collections.Generic.List<Entry>();public Entry Get(string n){return global::System.Linq.Enumerable.FirstOrDefault(Entries,x=>string.Equals(x.Name,n,StringComparison.OrdinalIgnoreCase))??throw new InvalidDataException("Falta el archivo requerido en la ISO.");}public FileStream Stream;public string System,Boot,Version,Serial,Volume;private byte[] Read(long pos,int len){if(pos<0||len<0||pos+len>Stream.Length)throw new InvalidDataException("La imagen contiene un rango fuera de sus límites.");Stream.Position=pos;byte[] b=new byte[len];int done=0;int n;while(done<len&&(n=Stream.Read(b,done,len-done))>0)done+=n;return done==len?b:throw new EndOfStreamException();}private static uint U(byte[] b,int i){return i<0||i+4>b.Length?throw new InvalidDataException():BitConverter.ToUInt32(b,i);}
 /// <summary>
 /// The primary volume descriptor sits in sector 16 (byte 32768), so at least 34816 bytes are
 /// needed. Offsets 158 and 166 are the root record's extent and length. A zero length byte pads to
 /// the next 2048-byte sector. Names of length 0 or 1 (self and parent entries) and directories
 /// (flag bit 2) are skipped, and ";1" version suffixes are cut. Serial turns "SLUS_200.01" into
 /// "SLUS-20001". Any failure disposes the stream before rethrowing.
 /// </summary>
 public Disc(string path,bool inherit=false){try{Stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|(inherit?FileShare.Inheritable:FileShare.None));if(Stream.Length<34816)throw new InvalidDataException("Imagen demasiado corta; se requiere ISO9660 de sectores de 2048 bytes.");var pvd=Read(32768,2048);if(pvd[0]!=1||global::System.Text.Encoding.ASCII.GetString(pvd,1,5)!="CD001")throw new InvalidDataException("No es una ISO9660 compatible. BIN/CUE no se convierte automáticamente.");Volume=global::System.Text.Encoding.ASCII.GetString(pvd,40,32).Trim();uint root=U(pvd,158),size=U(pvd,166);if(size>8388608)throw new InvalidDataException("Directorio ISO excesivo.");var d=Read(root*2048L,(int)size);int off=0;while(off<d.Length){int len=d[off];if(len==0){off=(off/2048+1)*2048;continue;}if(len<34||off+len>d.Length||d[off+32]>len-33)throw new InvalidDataException("Directorio ISO dañado.");int n=d[off+32];if(n>0&&d[off+33]>1&&(d[off+25]&2)==0){var name=global::System.Text.Encoding.ASCII.GetString(d,off+33,n).Split(';')[0];if(name.Contains("/")||name.Contains("\\")||name.Contains(":")||name=="..")throw new InvalidDataException("Nombre ISO inseguro.");var e=new Entry{Name=name,Lba=U(d,off+2),Size=U(d,off+10)};if((long)e.Lba*2048+e.Size>Stream.Length)throw new InvalidDataException("Archivo ISO fuera de límites.");Entries.Add(e);}off+=len;}var cnf=Get("SYSTEM.CNF");if(cnf.Size>65536)throw new InvalidDataException("SYSTEM.CNF no válido.");System=global::System.Text.Encoding.ASCII.GetString(Read(cnf.Lba*2048L,(int)cnf.Size));var match=global::System.Text.RegularExpressions.Regex.Match(System,@"(?im)^\s*BOOT2\s*=\s*cdrom0:[\\/]([^;\r\n]+)");if(!match.Success)throw new InvalidDataException("No hay BOOT2 compatible.");Boot=match.Groups[1].Value.Trim();if(Boot.Contains("..")||Boot.Contains("/")||Boot.Contains("\\")||Boot.Contains(":"))throw new InvalidDataException("BOOT2 no válido.");Version=global::System.Text.RegularExpressions.Regex.Match(System,@"(?im)^\s*VER\s*=\s*([^\r\n]+)").Groups[1].Value.Trim();Serial=Boot.Replace("_","-").Replace(".","");Get(Boot);}catch{Dispose();throw;}}
 /// <summary>
 /// Hashes the whole image before any check, so progress runs to completion even for the wrong
 /// disc.
 /// </summary>
 public string Verify(Action<int> progress,System.Threading.CancellationToken ct){string h=Files.Hash(Stream,progress,ct);if(Stream.Length!=Catalog.IsoBytes||h!=Catalog.IsoHash||Serial!="SLUS-20001"||Version!="2.00")throw new InvalidDataException("ISO no compatible: se admite únicamente el volcado NTSC-U 2.00 verificado del manifiesto.");return h;}
 /// <summary>
 /// Checks the ELF magic, 32-bit class, little-endian order and machine type 8 (MIPS). CreateNew
 /// throws if dst already exists. If the final hash check fails, the written file is left at dst.
 /// </summary>
 public void ExtractElf(string dst){var e=Get(Boot);if(e.Size!=2873728)throw new InvalidDataException("ELF no compatible.");var b=Read(e.Lba*2048L,(int)e.Size);if(b[0]!=127||global::System.Text.Encoding.ASCII.GetString(b,1,3)!="ELF"||b[4]!=1||b[5]!=1||BitConverter.ToUInt16(b,18)!=8)throw new InvalidDataException("ELF MIPS no válido.");using(var x=new FileStream(dst,FileMode.CreateNew))x.Write(b,0,b.Length);if(Files.Hash(dst)!=Catalog.ElfHash)throw new InvalidDataException("El ELF no coincide con el manifiesto.");}
 /// <summary>
 /// Safe to call twice; the Disc constructor calls it on failure.
 /// </summary>
 public void Dispose(){if(Stream!=null){Stream.Dispose();Stream=null;}}}
 /// <summary>
 /// Serialised record of an installation: the expected disc identity as defaults, plus the source
 /// ISO's path, hashes, length and write time, and a free-form State.
 /// </summary>
 [System.Runtime.Serialization.DataContract]public class Installation{[System.Runtime.Serialization.DataMember]public int Schema=1;[System.Runtime.Serialization.DataMember]public string Serial="SLUS-20001";[System.Runtime.Serialization.DataMember]public string DiscVersion="2.00";[System.Runtime.Serialization.DataMember]public string ContentAbi="ttt-slus20001-v2-1";[System.Runtime.Serialization.DataMember]public string State;[System.Runtime.Serialization.DataMember]public string IsoPath,IsoHash,ElfHash;[System.Runtime.Serialization.DataMember]public long IsoLength;[System.Runtime.Serialization.DataMember]public long IsoWriteTicks;}}
