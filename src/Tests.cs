/*
 * Runs the launcher's self checks and engine runs without a UI, writing a JSON result file into
 * the data root. Check throws on the first false condition, so each catch block records the names
 * passed so far and returns 1. Reject passes only when its action throws. Run works in a fresh
 * folder with a unicode name, and its disc-based checks run only when TTNR_TEST_ISO is set.
 * EngineRuns installs from that image and launches the engine once per display profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Text;

namespace TekkenTagNativeRecomp.Launcher
{
public static class Tests {
  public class Result{public string[] Passed; public bool Success; public string Error;}
  /// <summary>
  /// This list is static and filled by Check and by direct Add calls; each result file copies it as
  /// it stands when written.
  /// </summary>
  static List<string> passed=new List<string>();
  static void Check(bool b,string n){ if(!b) throw new Exception("TEST FAIL: "+n); passed.Add(n); }
  /// <summary>
  /// Any exception counts as the expected rejection, whatever its type.
  /// </summary>
  static void Reject(Action a,string n){ bool failed=false; try{a();}catch{failed=true;} Check(failed,n); }
  public static int Run(string root,string workspace){
    Directory.CreateDirectory(root);
    try{
        // The Guid suffix gives each run its own folder, and the ñ and CJK characters exercise
        // unicode path handling.
        string testRoot=Path.Combine(root,"Pruebas ñ 漢字 "+Guid.NewGuid().ToString("N"));
        var store=new Store(testRoot);
        store.Config.Scale=3; store.Config.Aspect="4:3"; store.Save();
        Check(new Store(testRoot).Config.Scale==3,"config_unicode_roundtrip");
        // Validate must pull out-of-range values back: scale 99 becomes 1 and an unknown engine
        // becomes f61e.
        store.Config.Scale=99; store.Config.Engine="unknown"; store.Config.Validate();
        Check(store.Config.Scale==1 && store.Config.Engine=="f61e","config_safe_fallback");
        store.Save();
        Reject(()=>Files.Child(testRoot,"../escape"),"reject_traversal");
        Reject(()=>Files.Child(testRoot,@"C:\outside"),"reject_absolute");
        Check(Files.Child(testRoot,"recursos con ñ/game.elf").StartsWith(testRoot),"safe_unicode_child");
        // A 4096-byte file ends before offset 32768, where an ISO 9660 volume descriptor would
        // begin at sector 16.
        string bad=Path.Combine(testRoot,"bad.iso"); File.WriteAllBytes(bad,new byte[4096]);
        Reject(()=>{using(new Disc(bad,false)){}},"reject_short_iso");
        // Builds a primary volume descriptor: type 1 at 32768, followed by the CD001 signature.
        // The root directory record starts 156 bytes in, so its extent location sits at 32926 and
        // its data length at 32934. An extent at sector 99999999 lies far past the 40960-byte file
        // and must be refused.
        byte[] fake=new byte[40960]; fake[32768]=1; Encoding.ASCII.GetBytes("CD001").CopyTo(fake,32769);
        BitConverter.GetBytes(99999999u).CopyTo(fake,32926); BitConverter.GetBytes((uint)2048).CopyTo(fake,32934);
        File.WriteAllBytes(bad,fake);
        Reject(()=>{using(new Disc(bad,false)){}},"reject_iso_extent_outside_image");
        var svc=new Service(store); string card=svc.NewCard();
        Check(new FileInfo(card).Length==Catalog.CardBytes,"new_card_exact_size");
        Check(File.ReadAllBytes(card).All(b=>b==255),"new_card_blank_ff");
        // Fills the card with a non-blank pattern (byte x*7) so that any rewrite by EnsureCard
        // would change its hash or write time.
        File.WriteAllBytes(card,Enumerable.Range(0,8650752).Select(x=>(byte)(x*7)).ToArray());
        string old=Files.Hash(card); DateTime oldTime=File.GetLastWriteTimeUtc(card);
        Service.EnsureCard(card);
        Check(Files.Hash(card)==old && File.GetLastWriteTimeUtc(card)==oldTime,"existing_card_never_rewritten");
        string missing=Service.EnsureCard(Path.Combine(testRoot,"Saves2","Card1.ps2"));
        Check(new FileInfo(missing).Length==Catalog.CardBytes && File.ReadAllBytes(missing).All(b=>b==255),"missing_card_created_blank");
        Check(!Directory.Exists(Path.Combine(testRoot,"Backups")),"no_backup_folder");
        // The stream with FileShare.None holds the card exclusively until after Reject returns, so
        // CheckCard must fail while it is open.
        using(new FileStream(card,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) Reject(()=>Service.CheckCard(card),"reject_card_in_use");
        store.Save(); store.Save(); store.Save();
        // Three saves in a row must leave no more than two matching settings files.
        Check(Directory.GetFiles(testRoot,"settings-v1.json*").Length<=2,"settings_backup_bounded");
        string future=Path.Combine(testRoot,"future-settings"); Directory.CreateDirectory(future);
        string cfg=Path.Combine(future,"settings-v1.json");
        // A schema of 999 must put the store in a blocked state, make Save throw and leave the
        // file's bytes unchanged.
        Json.Write(cfg,new Settings{ Schema=999 });
        string preserved=Files.Hash(cfg);
        var blocked=new Store(future);
        Check(blocked.ConfigBlocked,"future_config_blocks_writes");
        Reject(()=>blocked.Save(),"future_config_save_rejected");
        Check(Files.Hash(cfg)==preserved,"future_config_preserved");
        // The token is canceled before the call, so hashing must throw rather than return a value.
        var cts=new CancellationTokenSource(); cts.Cancel();
        Reject(()=>{using(var ms=new MemoryStream(new byte[4096])) Files.Hash(ms,null,cts.Token);},"canceled_hash_aborts");
        var engine=Catalog.Get("f61e");
        // Reaching the Add means FindEngine and CheckEngine threw nothing. The test folder holds
        // no engine, so CheckEngine must throw there.
        if(!String.IsNullOrEmpty(workspace)){
          string engineDirectory=svc.FindEngine(engine,workspace); svc.CheckEngine(engine,engineDirectory);
          passed.Add("real_engine_and_DLL_hashes");
          Reject(()=>svc.CheckEngine(engine,testRoot),"reject_missing_engine");
        }
        string iso=Environment.GetEnvironmentVariable("TTNR_TEST_ISO");
        if(!String.IsNullOrEmpty(iso)){
          using(var d=new Disc(iso,false)){ Check(d.Serial=="SLUS-20001" && d.Version=="2.00","real_SYSTEM_CNF_identity"); Check(d.Verify(null,CancellationToken.None)=="b6b7286de3f23f67659f25c42a681a0681ee988b35bbd139356f8ac0d9398956","real_ISO_sha256"); }
          string dest=Path.Combine(testRoot,"Instalación ñ 漢字");
          Directory.CreateDirectory(dest);
          // Seeds a half-finished install: a Preparing state file plus a staging folder holding a
          // file. Prepare must then finish at ResourcesReady and leave that file in place.
          Json.Write(Path.Combine(dest,"installation-v1.json"), new Installation{State="Preparing"});
          Directory.CreateDirectory(Path.Combine(dest,"staging-interrupted")); File.WriteAllText(Path.Combine(dest,"staging-interrupted/partial.txt"),"retain");
          svc.Prepare(iso,dest,null,CancellationToken.None);
          Check(svc.ReadInstall().State=="ResourcesReady","resume_interrupted_install");
          Check(File.Exists(Path.Combine(dest,"staging-interrupted/partial.txt")),"interrupted_artifact_retained");
          Check(Files.Hash(Path.Combine(dest,"resources/game.elf"))=="8057ac6ffcdbe86f1956804797be85fca808811bf9ceb5e9e8dac1e4b05f889a","real_extracted_ELF_hash");
          var plan=svc.Plan(workspace,svc.ReadInstall(),0,null);
          Check(plan.EnvironmentVariables["PS2_SCALE"]=="1" && !plan.Arguments.Contains("--horplus"),"launch_4_3_safe_arguments");
          // An engine id not in the catalog must drop the widescreen arguments and reset the
          // aspect to 4:3. With f61e and 16:9, both horplus flags must appear.
          store.Config.Engine="h63g"; store.Config.Aspect="16:9"; var unknown=svc.Plan(workspace,svc.ReadInstall(),0,null);
          Check(!unknown.Arguments.Contains("--horplus") && store.Config.Aspect=="4:3","unknown_engine_safe_fallback");
          store.Config.Engine="f61e"; store.Config.Aspect="16:9"; var wide=svc.Plan(workspace,svc.ReadInstall(),0,null);
          Check(wide.Arguments.Contains("--horplus") && wide.Arguments.Contains("--horplus-fsfix"),"real_Horplus_arguments");
          store.Config.Engine="f61e"; store.Config.Aspect="4:3"; store.Save();
          string personal=Path.Combine(testRoot,"personal"); Directory.CreateDirectory(personal); File.WriteAllText(Path.Combine(personal,"keep.txt"),"keep");
          // Prepare must refuse a destination that already holds user files and leave keep.txt as
          // written.
          Reject(()=>svc.Prepare(iso,personal,null,CancellationToken.None),"reject_nonempty_user_destination");
          Check(File.ReadAllText(Path.Combine(personal,"keep.txt"))=="keep","personal_file_unchanged");
        } else {
          // Records the skip so the result file shows that the disc checks did not run.
          passed.Add("SKIPPED_real_ISO_not_provided");
        }
        Json.Write(Path.Combine(root,"selftest-results.json"),new Result{Passed=passed.ToArray(),Success=true});
        return 0;
    }catch(Exception ex){Json.Write(Path.Combine(root,"selftest-results.json"),new Result{Passed=passed.ToArray(),Success=false,Error=ex.ToString()});return 1;}
  }
  public static int EngineRuns(string root,string workspace){
    // The image path comes from TTNR_TEST_ISO, and installation into a unicode-named folder
    // happens before any launch.
    Directory.CreateDirectory(root); var store=new Store(root); var svc=new Service(store); var ran=new List<string>();
    try{
        svc.Prepare(Environment.GetEnvironmentVariable("TTNR_TEST_ISO"),Path.Combine(root,"Instalación ñ 漢字"),null,CancellationToken.None);
        store.Config.Engine="f61e"; store.Config.Scale=1;
        string saves=Path.Combine(root,"Saves"); Directory.CreateDirectory(saves);
        store.Config.Card=svc.NewCard(); store.Save();
        foreach(var profile in new[]{"window","borderless","x2","x3","d3d12"}){
          // Every display option is set for each profile, so nothing carries over from the
          // previous one. Only d3d12 changes the backend, x2 and x3 change the scale, and
          // borderless changes the mode.
          store.Config.Engine="f61e"; store.Config.Aspect="4:3"; store.Config.Backend=profile=="d3d12"?"d3d12":"vulkan"; store.Config.Scale=profile=="x2"?2:profile=="x3"?3:1; store.Config.Mode=profile=="borderless"?"borderless":"window"; store.Save();
          var child=svc.Launch(workspace,120,null).GetAwaiter().GetResult();
          // 45 seconds per profile; a hung engine is killed and fails the whole run instead of
          // blocking it.
          if(!child.WaitForExit(45000)){ child.Kill(); throw new Exception("Timeout del motor; requiere revisión."); }
          // Each entry records the profile, exit code, the first 12 characters of the card hash
          // and whether a Backups folder appeared, for example "window:0:card=…:backups=False".
          ran.Add(profile+":"+child.ExitCode+":card="+Files.Hash(store.Config.Card).Substring(0,12)+":backups="+Directory.Exists(Path.Combine(root,"Backups")));
          // The file is rewritten after each profile, so a later failure still leaves the earlier
          // entries. The first nonzero exit code stops the run.
          Json.Write(Path.Combine(root,"engine-tests.json"),new Result{Passed=ran.ToArray(),Success=child.ExitCode==0});
          if(child.ExitCode!=0) return 1;
        }
        return 0;
    }catch(Exception ex){Json.Write(Path.Combine(root,"engine-tests.json"),new Result{Passed=ran.ToArray(),Success=false,Error=ex.ToString()});return 1;}
  }
}
}
