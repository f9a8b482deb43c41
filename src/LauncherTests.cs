/*
 * Self-tests for the launcher, run in place of its normal flow. Run checks the locale files, the
 * package layout, settings persistence and every readiness state a prepared installation can
 * reach, and writes a JSON result whether it passes or fails. PlayAndClose prepares a real
 * installation if needed and presses PLAY once the window has loaded. Render walks the menu and
 * options screens in both languages at several window sizes, checks their actions and visible
 * text, and saves a PNG of each screen. All three share the Forbidden list, and Run and Check
 * share the static pass list.
 */
namespace TekkenTagNativeRecomp.Launcher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

public static class LauncherTests {
    /// <summary>
    /// Holds the names of passed checks, which go into the result file on success and failure
    /// alike; it is static and never cleared, so a second Run call adds to the first.
    /// </summary>
    static List<string> pass=new List<string>();
   /// <summary>
   /// Substrings matched case-insensitively against every locale value in Run and every collected
   /// visible text in Render; a single hit fails.
   /// </summary>
   public static readonly string[] Forbidden=new []{"RC1","RC2","PRIVATE","PRIVAD","Technical Preview","TP2","diagnóstic","diagnostic","backup","copia de seguridad","copias de seguridad","update","actualiz","GRAN TURISMO","ACABADO","candidat"};
    /// <summary>
    /// Throws on the first false check, so later checks never run; a name is recorded only when it
    /// passes.
    /// </summary>
    static void Check(bool b,string n){ if(!b) throw new Exception("LAUNCHER TEST FAIL: "+n); pass.Add(n); }
    /// <summary>
    /// Passes only if the action throws, whatever the exception type; returning normally counts as
    /// a failure.
    /// </summary>
    static void Reject(Action a,string n){ bool failed=false; try{ a(); }catch{ failed=true; } Check(failed,n); }
    /// <summary>
    /// Returns 0 and writes Success=true when every check passes; otherwise returns 1 with the
    /// exception text and the checks passed so far. root receives the scratch settings and
    /// installs, while workspace must hold locales and bin.
    /// </summary>
    public static int Run(string root,string workspace){
        Directory.CreateDirectory(root);
        try{
            var en=Json.Read<Dictionary<string,string>>(Path.Combine(workspace,"locales/en.json"));
            var es=Json.Read<Dictionary<string,string>>(Path.Combine(workspace,"locales/es.json"));
            Check(en.Keys.OrderBy(x=>x).SequenceEqual(es.Keys.OrderBy(x=>x)),"locale_key_parity");
            Check(en.All(x=>!string.IsNullOrWhiteSpace(x.Value))&&es.All(x=>!string.IsNullOrWhiteSpace(x.Value)),"no_empty_translations");
            // Each word gets its own check name with spaces turned into underscores, so "copia de
            // seguridad" is reported as no_locale_text_copia_de_seguridad.
            foreach(var word in Forbidden) Check(!en.Values.Concat(es.Values).Any(v=>v.IndexOf(word,StringComparison.OrdinalIgnoreCase)>=0),"no_locale_text_"+word.Replace(' ','_'));
            Check(!File.Exists(Path.Combine(workspace,"update-config.json")),"no_updater_config_in_package");
            Check(File.Exists(Path.Combine(workspace,"bin",Catalog.EngineExe))&&!File.Exists(Path.Combine(workspace,"bin","TekkenTag.exe")),"renamed_engine_present_old_name_absent");
            var store=new Store(Path.Combine(root,"settings"));
            // Snapshot of the defaults, taken before any change, which is compared against the
            // live settings after the draft is edited.
            var def=Readiness.Clone(store.Config);
            Check(def.Backend=="vulkan"&&def.Scale==1&&def.Aspect=="4:3"&&def.Mode=="borderless"&&def.Output=="auto"&&def.PadNavigation,"defaults_vulkan_x1_4x3");
            var draft=Readiness.Clone(store.Config); draft.Backend="d3d12"; draft.Output="1280x720"; draft.Scale=3; draft.Aspect="16:9"; draft.Mode="window"; draft.Language="es"; draft.PadNavigation=false;
            Check(store.Config.Scale==def.Scale&&store.Config.Backend==def.Backend,"options_draft_does_not_mutate_live_settings");
            store.Config=draft; store.Save();
            // A fresh Store over the same folder rereads the file, so this checks what was written
            // to disk, not what is held in memory.
            var loaded=new Store(store.Root).Config;
            Check(loaded.Backend=="d3d12"&&loaded.Output=="1280x720"&&loaded.Scale==3&&loaded.Aspect=="16:9"&&loaded.Mode=="window"&&loaded.Language=="es"&&!loaded.PadNavigation,"all_options_persist");
            // After five more saves, at most two files may match settings-v1.json*.
            for(int i=0;i<5;i++) store.Save();
            Check(Directory.GetFiles(store.Root,"settings-v1.json*").Length<=2,"settings_backup_bounded");
            store.Config.Install=Path.Combine(store.Root,"Installation");
            store.Config.EngineDirectory=Path.Combine(workspace,"bin");
            // The install folder does not exist yet, so the state must be Uncompiled; a folder
            // holding only a stray file must give Incomplete.
            Check(Readiness.Inspect(store,workspace)==GameStatus.Uncompiled,"state_no_iso");
            Directory.CreateDirectory(store.Config.Install); File.WriteAllText(Path.Combine(store.Config.Install,"partial.txt"),"retain");
            Check(Readiness.Inspect(store,workspace)==GameStatus.Incomplete,"state_incomplete");
            // The real-image checks run only when TTNR_TEST_ISO is set; otherwise a SKIPPED entry
            // is recorded and Run still reports success.
            string iso=Environment.GetEnvironmentVariable("TTNR_TEST_ISO");
            if(!string.IsNullOrEmpty(iso)){
                string fake=Path.Combine(root,"truncated-copy.iso");
                // A single Read copies at most the first 4 MiB, which is enough to make a
                // truncated image.
                using(var src=File.OpenRead(iso)) using(var dst=File.Create(fake)){ var buf=new byte[4*1024*1024]; int c=src.Read(buf,0,buf.Length); dst.Write(buf,0,c); }
                string rejected=Path.Combine(root,"reject-target");
                // Prepare must throw on the truncated copy and must leave no game.elf under the
                // target folder.
                Reject(()=>new Service(store).Prepare(fake,rejected,null,System.Threading.CancellationToken.None),"reject_incompatible_truncated_iso");
                Check(!File.Exists(Path.Combine(rejected,"resources","game.elf")),"rejected_iso_leaves_no_resources");
                File.Delete(fake);
                store.Config.InstallName="Installation-1234abcd";
                string install=Path.Combine(store.Root,store.Config.InstallName);
                new Service(store).Prepare(iso,install,null,System.Threading.CancellationToken.None);
                Check(Readiness.Inspect(store,workspace)==GameStatus.Ready,"state_ready_requires_real_ISO_ELF_and_engine");
                // Each edit to the marker introduces one fault and undoes the previous one:
                // Preparing gives Incomplete, a wrong ContentAbi gives Incompatible, and an absent
                // IsoPath gives Recoverable.
                var markerPath=Path.Combine(install,"installation-v1.json");
                var marker=Json.Read<Installation>(markerPath);
                marker.State="Preparing"; Json.Write(markerPath,marker);
                Check(Readiness.Inspect(store,workspace)==GameStatus.Incomplete,"preparing_marker_is_not_ready");
                marker.State="ResourcesReady"; marker.ContentAbi="wrong"; Json.Write(markerPath,marker);
                Check(Readiness.Inspect(store,workspace)==GameStatus.Incompatible,"state_incompatible_abi");
                // The restored ContentAbi reaches disk only with the IsoPath write that follows.
                marker.ContentAbi="ttt-slus20001-v2-1";
                string savedIsoPath=marker.IsoPath;
                marker.IsoPath=Path.Combine(root,"does-not-exist.iso"); Json.Write(markerPath,marker);
                Check(Readiness.Inspect(store,workspace)==GameStatus.Recoverable,"missing_ISO_recoverable");
                marker.IsoPath=savedIsoPath; Json.Write(markerPath,marker);
                string elf=Path.Combine(install,"resources/game.elf"); var elfOriginal=File.ReadAllBytes(elf);
                // Overwrites the first byte of game.elf in place without truncating it; Inspect
                // must then report Incomplete, and a second Prepare into the same folder must
                // throw.
                using(var writer=new FileStream(elf,FileMode.Open,FileAccess.Write)) writer.WriteByte(0);
                Check(Readiness.Inspect(store,workspace)==GameStatus.Incomplete,"corrupt_ELF_not_ready");
                Reject(()=>new Service(store).Prepare(iso,install,null,System.Threading.CancellationToken.None),"corrupt_resources_not_overwritten");
                File.WriteAllBytes(elf,elfOriginal);
                // State is rewritten to ResourcesReady after the bytes are restored, before Ready
                // is expected.
                marker.State="ResourcesReady"; Json.Write(markerPath,marker);
                Check(Readiness.Inspect(store,workspace)==GameStatus.Ready,"restored_ready");
                string invalid=Path.Combine(root,"invalid-engine"); Directory.CreateDirectory(invalid);
                // A text file carrying the engine's name must give Incompatible, so the file's
                // presence alone is not enough.
                File.WriteAllText(Path.Combine(invalid,Catalog.EngineExe),"not an executable; integrity negative fixture only");
                store.Config.EngineDirectory=invalid;
                Check(Readiness.Inspect(store,workspace)==GameStatus.Incompatible,"existence_of_engine_file_is_insufficient");
                store.Config.EngineDirectory=Path.Combine(workspace,"bin");
            }else{ pass.Add("SKIPPED_real_ISO_not_provided"); }
            Json.Write(Path.Combine(root,"launcher-tests.json"),new Tests.Result{Passed=pass.ToArray(),Success=true});
            return 0;
        }catch(Exception ex){ Json.Write(Path.Combine(root,"launcher-tests.json"),new Tests.Result{Passed=pass.ToArray(),Success=false,Error=ex.ToString()}); return 1; }
    }
    /// <summary>
    /// Fixes the settings to a 960x720 4:3 window at scale 1 with CloseOnPlay set. It prepares from
    /// TTNR_TEST_ISO only when installation-v1.json is absent, throws unless the state is Ready,
    /// and returns app.Run's exit code.
    /// </summary>
    public static int PlayAndClose(string root,string workspace){
        Directory.CreateDirectory(root);
        var store=new Store(root);
        store.Config.EngineDirectory=Path.Combine(workspace,"bin"); store.Config.InstallName="Installation"; store.Config.Install=Path.Combine(root,"Installation");
        store.Config.Scale=1; store.Config.Aspect="4:3"; store.Config.Mode="window"; store.Config.Output="960x720"; store.Config.CloseOnPlay=true; store.Config.Language="en"; store.Config.Card=Service.EnsureCard(Path.Combine(root,"Saves","Card1.ps2"));
        if(!File.Exists(Path.Combine(store.Config.Install,"installation-v1.json"))) new Service(store).Prepare(Environment.GetEnvironmentVariable("TTNR_TEST_ISO"),store.Config.Install,null,System.Threading.CancellationToken.None);
        store.Save();
        if(Readiness.Inspect(store,workspace)!=GameStatus.Ready)throw new Exception("Real preparation is not ready");
        var app=new Application(); var shell=new Shell(store,workspace,true); shell.State=GameStatus.Ready; shell.ShowMenu();
        // Play is a private instance method reached by reflection. BeginInvoke queues it, so it
        // runs after the Loaded handlers return.
        shell.Window.Loaded+=(s,e)=>shell.Window.Dispatcher.BeginInvoke((Action)(()=> typeof(Shell).GetMethod("Play",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(shell,null)));
        return app.Run(shell.Window);
    }
    /// <summary>
    /// Per language it saves six menu shots (three sizes, two states), four options shots and one
    /// warning shot, giving 22 PNGs for en and es together. The first failed check throws, and then
    /// no result file is written.
    /// </summary>
    public static int Render(Shell shell,string root){
        Directory.CreateDirectory(root); var results=new List<string>();
        var seen=new List<string>();
        foreach(var lang in new[]{"en","es"}) {
            shell.T.Load(lang); shell.Store.Config.Language=lang;
            foreach(var size in new[]{new Size(1040,700),new Size(853,533),new Size(640,440)}){ double w=size.Width,h=size.Height;
                foreach(GameStatus state in new[]{GameStatus.Uncompiled,GameStatus.Ready}){
                    shell.Window.Width=w; shell.Window.Height=h; shell.State=state; shell.ShowMenu();
                    // The order must be exactly play, selectIso, settings, exit, and PLAY must be
                    // enabled only in Ready.
                    if(!shell.MainActions.SequenceEqual(new[]{"play","selectIso","settings","exit"}))throw new Exception("Invalid main actions");
        if(shell.ActionButtons["play"].IsEnabled!=(state==GameStatus.Ready)) throw new Exception("PLAY enabled state is wrong");
                    if(!shell.ActionButtons["selectIso"].IsEnabled||!shell.ActionButtons["settings"].IsEnabled||!shell.ActionButtons["exit"].IsEnabled)throw new Exception("Action disabled");
                            var texts=Texts(shell.Window.Content as DependencyObject).ToList(); seen.AddRange(texts);
                    if(!texts.Any(t=>t=="Tekken Tag Native Recomp — v0.1.0"))throw new Exception("Visible name/version missing");
                    if(!texts.Any(t=>t==shell.T["legalTitle"]))throw new Exception("Legal copy panel missing");
                    // The file name combines language, state and size, for example
                    // menu-en-Ready-1040x700.png.
                    Save(shell,Path.Combine(root,"menu-"+lang+"-"+state+"-"+w+"x"+h+".png"),(int)w,(int)h);
                    results.Add(lang+"-"+state+"-"+w+"x"+h+": 4 actions, play="+(state==GameStatus.Ready));
                }
            }
            foreach(var tab in new[]{"display","controls"})foreach(var size in new[]{new Size(1040,700),new Size(853,533)}){ double w=size.Width,h=size.Height;
                shell.Window.Width=w; shell.Window.Height=h; shell.ShowOptions(tab,true);
                var texts=Texts(shell.Window.Content as DependencyObject).ToList(); seen.AddRange(texts);
                // The image height is fixed at 1100, not the window height.
                Save(shell,Path.Combine(root,"options-"+tab+"-"+lang+"-"+w+"x"+h+".png"),(int)w,1100);
                results.Add(lang+"-options-"+tab+"-"+w);
            }
            // With d3d12 and 16:9 together, both warning texts must appear, matched as substrings.
            var d3=Readiness.Clone(shell.Store.Config); d3.Backend="d3d12"; d3.Aspect="16:9"; d3.Scale=2;
            shell.Store.Config=d3; shell.ShowOptions("display",true);
            var warningTexts=Texts(shell.Window.Content as DependencyObject).ToList(); seen.AddRange(warningTexts);
            if(!warningTexts.Any(t=>t.Contains(shell.T["d3dWarning"]))||!warningTexts.Any(t=>t.Contains(shell.T["wideWarning"]))) throw new Exception("D3D12/16:9 warnings missing");
            Save(shell,Path.Combine(root,"options-display-warnings-"+lang+".png"),1040,1100); results.Add(lang+"-warnings-d3d12-16:9 shown");
            // Resets to a new Settings that keeps only the language, card, install and engine
            // fields; every other field takes the Settings defaults.
            shell.Store.Config=new Settings{Language=lang,Card=d3.Card,Install=d3.Install,InstallName=d3.InstallName,EngineDirectory=d3.EngineDirectory};
        }
        // Scans the texts from both languages in a single pass after all screens are shown.
        var found=Forbidden.Where(w=>seen.Any(t=>t.IndexOf(w,StringComparison.OrdinalIgnoreCase)>=0)).ToArray();
        if(found.Length>0) throw new Exception("Forbidden visible text: "+string.Join(",",found));
        // The count includes duplicates, but the file keeps only distinct strings.
        results.Add("visible_text_scanned:"+seen.Count+" strings, forbidden=0");
        File.WriteAllLines(Path.Combine(root,"visible-texts.txt"),seen.Distinct());
        Json.Write(Path.Combine(root,"render-results.json"),new Tests.Result{Passed=results.ToArray(),Success=true});
        return 0;
    }
    /// <summary>
    /// Detaches the content so it can be laid out at the requested size regardless of the window,
    /// and copies the window's resources so styles still resolve. The ApplicationIdle invoke
    /// flushes pending dispatcher work. It then draws a dark background and the content, through a
    /// VisualBrush, into a 96 DPI bitmap and reattaches the content after saving; if the save
    /// throws, the content stays detached.
    /// </summary>
    static void Save(Shell shell,string path,int width,int height){
        var el=(FrameworkElement)shell.Window.Content; shell.Window.Content=null; el.Resources=shell.Window.Resources; el.Width=width; el.Height=height;
        el.Measure(new Size(width,height)); el.Arrange(new Rect(0,0,width,height)); el.UpdateLayout();
        shell.Window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new Action(()=>{}));
        var visual=new System.Windows.Media.DrawingVisual();
        using(var context=visual.RenderOpen())
        {
            context.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16,16,20)),null,new Rect(0,0,width,height));
            context.DrawRectangle(new System.Windows.Media.VisualBrush(el),null,new Rect(0,0,width,height));
        }
        var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var file=File.Create(path); encoder.Save(file); shell.Window.Content=el;
    }
    /// <summary>
    /// Walks the logical tree depth first, yielding TextBlock text, string Content of content
    /// controls and string items of items controls; non-string content and visual-only children are
    /// skipped.
    /// </summary>
    static IEnumerable<string> Texts(DependencyObject o){if(o==null)yield break;if(o is System.Windows.Controls.TextBlock t)yield return t.Text;if(o is System.Windows.Controls.ContentControl c&&c.Content is string s)yield return s;if(o is System.Windows.Controls.ItemsControl ic)foreach(object it in ic.Items) if(it is string txt)yield return txt;foreach(var ch in LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>()) foreach(var str in Texts(ch))yield return str;}
}
