/*
 * Builds and drives a WPF launcher window whose content is rebuilt from scratch by ShowMenu or
 * ShowOptions each time state changes. A GameStatus value picks which menu buttons are enabled and
 * highlighted. The busy flag, set during ISO preparation and game launch, blocks closing, resizing
 * rebuilds, language changes and controller navigation. ISO preparation, status inspection and
 * waiting for the game run on the thread pool, and their results are applied back on the UI
 * thread. Settings are edited in a draft copy and reach Store.Config only through Save. A 100 ms
 * timer polls the first XInput controller to move keyboard focus and activate controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
namespace TekkenTagNativeRecomp.Launcher {
 public class Shell {
  public const string VisibleName="Tekken Tag Native Recomp";
  public const string VisibleVersion="v0.1.0";
  /// <summary>
  /// T is reloaded in place when the language changes, so every later T[key] lookup returns text in
  /// the new language.
  /// </summary>
  public readonly Window Window;public readonly Store Store;public readonly Service Service;public readonly string Workspace;public Localizer T;
  /// <summary>
  /// root, content, stateText and bar are replaced on each Frame/ShowMenu call; SelectIso's
  /// progress callback writes to whichever bar and stateText are current. cancel is non-null only
  /// while SelectIso is running.
  /// </summary>
  Grid root;ContentControl content;TextBlock stateText;ProgressBar bar;bool busy;CancellationTokenSource cancel;
  /// <summary>
  /// oldButtons holds the last polled button mask for edge detection in PadTick. draft is non-null
  /// only while the options screen is open, and the language and resize handlers check it to tell
  /// that screen from the menu.
  /// </summary>
  DispatcherTimer padTimer;ushort oldButtons;Settings draft;
  /// <summary>
  /// Parses a color string such as "#101014" into a new brush on every call.
  /// </summary>
  static Brush B(string color){return (Brush)new BrushConverter().ConvertFromString(color);}
  public GameStatus State=GameStatus.Checking;
  public List<string> MainActions=new List<string>();
  public Dictionary<string,Button> ActionButtons=new Dictionary<string,Button>();
  public string OptionsSection="display";
  public Shell(Store store,string workspace,bool tests=false){
   Store=store;Service=new Service(store);Workspace=workspace;
   string requested=store.Config.Language;
   // Falls back from the saved language to the full UI culture name, then to its two-letter code,
   // then to "en". For example, with "fr-CA" unavailable but "fr" available, "fr" is chosen.
   if(!Localizer.Available(requested))requested=Localizer.Available(System.Globalization.CultureInfo.CurrentUICulture.Name)?System.Globalization.CultureInfo.CurrentUICulture.Name:Localizer.Available(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)?System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName:"en";
   Store.Config.Language=requested;
   T=new Localizer(requested);
   Window=new Window{Title=VisibleName+" — "+VisibleVersion,Width=1040,Height=700,MinWidth=600,MinHeight=420,WindowStartupLocation=WindowStartupLocation.CenterScreen,Background=B("#101014"),Foreground=B("#F5F5F5"),FontFamily=new FontFamily("Segoe UI"),FontSize=15,UseLayoutRounding=true};
   // Keeps the window inside the work area with a 24 px margin, so on a 1000 px wide work area the
   // width becomes 976 instead of 1040.
   Window.Width=Math.Min(Window.Width,SystemParameters.WorkArea.Width-24);Window.Height=Math.Min(Window.Height,SystemParameters.WorkArea.Height-24);
   // Loads the window icon from the embedded manifest resource named "TT.ico".
   using(var i=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TT.ico"))Window.Icon=BitmapFrame.Create(i,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
   var resources=new ResourceDictionary();
   var buttonStyle=new Style(typeof(Button));
   buttonStyle.Setters.Add(new Setter(Control.BackgroundProperty,B("#242428")));
   buttonStyle.Setters.Add(new Setter(Control.ForegroundProperty,Brushes.White));
   buttonStyle.Setters.Add(new Setter(Control.BorderBrushProperty,B("#C42535")));
   buttonStyle.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(1)));
   buttonStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(18,10,18,10)));
   buttonStyle.Setters.Add(new Setter(Control.FontSizeProperty,17.0));
   buttonStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty,46.0));
   buttonStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(0,4,8,4)));
   // Registering the style under typeof(Button) makes it the implicit style for every Button in
   // the window, including those created later.
   resources.Add(typeof(Button),buttonStyle);Window.Resources=resources;
   // Blocks closing while work is in progress. Play clears busy before it closes the window, so
   // this check does not cancel that close.
   Window.Closing+=(s,e)=>{if(busy){e.Cancel=true;MessageBox.Show(Window,T["busyClose"],T["errorTitle"]);}};
   Window.Closed+=(s,e)=>{if(padTimer!=null)padTimer.Stop();};
   // Rebuilds the menu only when the width changes by more than 40 px, so the Compact layout is
   // applied. It does nothing on the options screen or while busy.
   Window.SizeChanged+=(s,e)=>{if(draft==null&&!busy&&Math.Abs(e.PreviousSize.Width-e.NewSize.Width)>40)ShowMenu();};
   padTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};padTimer.Tick+=(s,e)=>PadTick();padTimer.Start();
   // In test mode the status is fixed to Uncompiled and no Refresh is attached to Loaded.
   if(tests){State=GameStatus.Uncompiled;ShowMenu();return;}
   ShowMenu();
   Window.Loaded+=async(s,e)=>await Refresh();
  }
  /// <summary>
  /// Maps a status to its localizer key. Compiling uses "verifying", and any status not listed
  /// here, such as Uncompiled, uses "noIso".
  /// </summary>
  public static string StateKey(GameStatus s){switch(s){
   case GameStatus.Ready:return "ready";
   case GameStatus.Compiling:return "verifying";
   case GameStatus.Incomplete:return "incomplete";
   case GameStatus.Incompatible:return "incompatible";
   case GameStatus.Recoverable:return "recoverable";
   case GameStatus.Checking:return "checking";
   default:return "noIso";
  }}
  TextBlock Text(string s,int size=15,string color="#D0D0D5"){return new TextBlock{Text=s,FontSize=size,Foreground=B(color),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,10)};}
  /// <summary>
  /// Wraps the handler so that an exception thrown synchronously from it is logged and shown with
  /// the "errorGeneric" message.
  /// </summary>
  Button Button(string key,Action a){var b=new Button{Content=T[key]};AutomationProperties.SetName(b,T[key]);b.Click+=(s,e)=>{try{a();}catch(Exception ex){Error(ex,"errorGeneric");}};return b;}
  /// <summary>
  /// Replaces the whole visual tree: a header with the language picker and title, a content slot in
  /// the middle row, and a footer.
  /// </summary>
  void Frame(){
   root=new Grid();root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   var header=new DockPanel{LastChildFill=true};
   var lang=new ComboBox{ItemsSource=Localizer.Languages.Select(x=>x.Name).ToArray(),SelectedIndex=Array.FindIndex(Localizer.Languages,x=>x.Code==T.Language),MinWidth=116,Height=34,Foreground=Brushes.Black,VerticalAlignment=VerticalAlignment.Top};
   AutomationProperties.SetName(lang,T["language"]);DockPanel.SetDock(lang,Dock.Right);header.Children.Add(lang);
   // On the options screen a language pick changes only the draft and the live localizer. On the
   // menu it is written to the config and saved unless the config is blocked.
   lang.SelectionChanged+=(s,e)=>{ if(busy||lang.SelectedIndex<0)return; string code=Localizer.Languages[lang.SelectedIndex].Code;
    if(draft!=null){ draft.Language=code; T.Load(code); ShowOptions(OptionsSection,false); return; }
    Store.Config.Language=code;T.Load(code);if(!Store.ConfigBlocked)Store.Save();ShowMenu();};
   var title=new StackPanel();title.Children.Add(Text(VisibleName.ToUpperInvariant(),23,"#FFFFFF"));title.Children.Add(Text(VisibleName+" — "+VisibleVersion,12,"#E0404F"));header.Children.Add(title);root.Children.Add(header);
   content=new ContentControl{Margin=new Thickness(0,8,0,6)};Grid.SetRow(content,1);root.Children.Add(content);
   var footer=Text(T["footer"],11,"#99999F");footer.Margin=new Thickness(0,2,0,0);Grid.SetRow(footer,2);root.Children.Add(footer);
   Window.Content=new Border{Padding=new Thickness(24,16,24,12),Background=B("#101014"),Child=root};
  }
  /// <summary>
  /// Compact when the window is narrower than 820 or shorter than 560. Compact mode uses a single
  /// column with smaller buttons and leaves out the art panel.
  /// </summary>
  bool Compact{get{return Window.Width<820||Window.Height<560;}}
  /// <summary>
  /// Clears draft, so calling this also leaves the options screen without saving.
  /// </summary>
  public void ShowMenu(){
   draft=null;Frame();
   MainActions=new List<string>{"play","selectIso","settings","exit"};
   ActionButtons.Clear();
   var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(Compact?1:1.25,GridUnitType.Star)});
   if(!Compact)grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
   var left=new StackPanel{MaxWidth=480,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left};
   stateText=Text(T[StateKey(State)],14,State==GameStatus.Ready?"#B8D5BC":"#C8C8CF");left.Children.Add(stateText);
   // The highlighted action is "play" when the game is Ready and "selectIso" otherwise, and it is
   // styled only if it is enabled.
   string defaultKey=State==GameStatus.Ready?"play":"selectIso";
   foreach(var action in MainActions){
    string local=action; var b=Button(local,()=>{ if(local=="play"){Play();return;} if(local=="selectIso"){SelectIso();return;} if(local=="settings"){ShowOptions("display");return;} Window.Close();});
    b.Content=T[local].ToUpperInvariant();b.Height=Compact?46:54;b.FontSize=Compact?17:19;b.HorizontalContentAlignment=HorizontalAlignment.Left;
    // Everything is disabled while busy or Checking, and "play" also requires Ready. "exit" is
    // then re-enabled whenever not busy.
    b.IsEnabled=!busy&&State!=GameStatus.Checking&&(local!="play"||State==GameStatus.Ready);
    if(local=="exit")b.IsEnabled=!busy;
    if(local==defaultKey&&b.IsEnabled){b.Background=B("#BF2033");b.FontWeight=FontWeights.SemiBold;}
    ActionButtons[local]=b;left.Children.Add(b);
    if(local=="selectIso"){
     // The progress bar sits under "selectIso". It is visible and indeterminate while busy until
     // the first progress report gives it a value.
     bar=new ProgressBar{Height=5,Margin=new Thickness(0,6,8,4),Minimum=0,Maximum=100,IsIndeterminate=busy,Visibility=busy?Visibility.Visible:Visibility.Collapsed,Foreground=B("#D52B3D")};left.Children.Add(bar);
     if(busy)left.Children.Add(Button("cancel",()=>{if(cancel!=null)cancel.Cancel();}));
     if(State==GameStatus.Incompatible||State==GameStatus.Incomplete||State==GameStatus.Recoverable)left.Children.Add(Text(T["installationHelp"],12,"#F3B0B5"));
     var legal=new StackPanel();legal.Children.Add(Text(T["legalTitle"],14,"#FFFFFF"));legal.Children.Add(Text(T["legalText"],12,"#D0D0D5"));
     var edition=Text(T["edition"],12,"#B9B9C0");edition.Margin=new Thickness(0,0,0,4);legal.Children.Add(edition);
     left.Children.Add(new Border{BorderBrush=B("#3A3A42"),BorderThickness=new Thickness(1),Background=B("#16161B"),Padding=new Thickness(12,6,12,4),Margin=new Thickness(0,4,8,8),Child=legal});
    }
   }
   grid.Children.Add(left);
   if(!Compact){
    var art=new StackPanel{MaxWidth=300,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center};
    art.Children.Add(Text("TT",120,"#D22639"));art.Children.Add(Text(T["playHelp"],13,"#D0D0D5"));Grid.SetColumn(art,1);grid.Children.Add(art);
   }
   content.Content=new ScrollViewer{Content=grid,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  }
  /// <summary>
  /// Shows "checking" first, runs Inspect off the UI thread, records the result as a session event,
  /// then rebuilds the menu with the new status.
  /// </summary>
  public async Task Refresh(){State=GameStatus.Checking;ShowMenu();var s=await Task.Run(new Func<GameStatus>(Inspect));State=s;Store.Event("session",State.ToString());ShowMenu();}
  /// <summary>
  /// Records the exception type as an event and appends a UTC ISO 8601 line to Logs/details.log. If
  /// either step throws, the message box adds the "logUnavailable" text.
  /// </summary>
  void Error(Exception ex,string key){
   bool logged=true;
   try{Store.Event("errors",ex.GetType().Name);File.AppendAllText(Path.Combine(Store.Root,"Logs","details.log"),DateTime.UtcNow.ToString("o")+" "+ex+Environment.NewLine);}catch{logged=false;}
   MessageBox.Show(Window,T[key]+(logged?"":Environment.NewLine+T["logUnavailable"]),T["errorTitle"],MessageBoxButton.OK,MessageBoxImage.Exclamation);
  }
  /// <summary>
  /// Matches engine processes by name and then by full path under Workspace/bin. A process whose
  /// module path cannot be read, or any failure of the lookup itself, counts as running.
  /// </summary>
  bool Running(){try{string exe=Path.Combine(Workspace,"bin",Catalog.EngineExe);return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Catalog.EngineExe)).Any(p=>{try{return string.Equals(p.MainModule.FileName,exe,StringComparison.OrdinalIgnoreCase);}catch{return true;}});}catch{return true;}}
  async void SelectIso(){
   if(busy)return;if(Running()){MessageBox.Show(Window,T["gameRunning"]);return;}
   var dlg=new OpenFileDialog{Title=T["selectIsoTitle"],Filter=T["isoFilter"]};
   if(dlg.ShowDialog(Window)!=true)return;
   // The status is set to Compiling before ShowMenu, so the menu shows the progress bar and cancel
   // button.
   busy=true;cancel=new CancellationTokenSource();State=GameStatus.Compiling;ShowMenu();
   try{
    string installation=Store.Config.InstallName,target=Files.Child(Store.Root,installation);
    // A non-empty target folder is reused only when the hash of its resources/game.elf equals the
    // fixed value. Otherwise, including when hashing throws, a new "Installation-" folder named
    // with eight hex characters is used.
    if(Directory.Exists(target)&&Directory.EnumerateFileSystemEntries(target).Any()){bool same=false;try{same=Files.Hash(Path.Combine(target,"resources","game.elf"))=="8057ac6ffcdbe86f1956804797be85fca808811bf9ceb5e9e8dac1e4b05f889a";}catch{}if(!same){installation="Installation-"+Guid.NewGuid().ToString("N").Substring(0,8);target=Files.Child(Store.Root,installation);}}
    // Prepare runs on the thread pool. Its progress callback posts to the dispatcher to update the
    // current bar and status text, for example "… · 42 %".
    var token=cancel.Token;await Task.Run(()=>Service.Prepare(dlg.FileName,target,v=>Window.Dispatcher.BeginInvoke(new Action(()=>{bar.IsIndeterminate=false;bar.Value=v;stateText.Text=T["verifying"]+" · "+v+" %";})),token));
    // The installation name is saved only after Prepare completes, so a cancelled or failed run
    // leaves the configured folder unchanged.
    Store.Config.InstallName=installation;Store.Save();State=await Task.Run(()=>Inspect());
   }catch(OperationCanceledException){MessageBox.Show(Window,T["canceled"]);State=GameStatus.Incomplete;}
   catch(InvalidDataException ex){Error(ex,"errorIso");State=GameStatus.Incompatible;}
   catch(Exception ex){Error(ex,"errorPrepare");State=GameStatus.Recoverable;}
   finally{busy=false;cancel.Dispose();cancel=null;ShowMenu();}
  }
  /// <summary>
  /// Launches the engine and, unless CloseOnPlay is set, minimizes the launcher until the child
  /// process exits, then inspects the status again.
  /// </summary>
  async void Play(){
   if(busy||State!=GameStatus.Ready)return;if(Running()){MessageBox.Show(Window,T["gameRunning"]);return;}
   busy=true;ShowMenu();
   try{
    // busy is cleared before the CloseOnPlay check, because the Closing handler cancels any close
    // while busy.
    var child=await Service.Launch(Workspace);Store.Event("session","started");busy=false;
    if(Store.Config.CloseOnPlay){Window.Close();return;}
    // The pad timer is stopped while the game runs so controller input does not also move focus in
    // the launcher.
    Window.WindowState=WindowState.Minimized;padTimer.Stop();
    await Task.Run(()=>child.WaitForExit(-1));
    Window.WindowState=WindowState.Normal;padTimer.Start();
    await Refresh();
   }catch(Exception ex){busy=false;State=GameStatus.Recoverable;Error(ex,"errorLaunch");ShowMenu();}
  }
  /// <summary>
  /// Adds a labelled combo box. Selection events with index -1 are ignored.
  /// </summary>
  void Combo(StackPanel p,string key,string[] labels,int index,Action<int> changed){
   p.Children.Add(Text(T[key],13,"#D0D0D5"));
   var c=new ComboBox{ItemsSource=labels,SelectedIndex=index,Foreground=Brushes.Black,Height=38,MinWidth=260,MaxWidth=560,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,8)};
   AutomationProperties.SetName(c,T[key]);
   c.SelectionChanged+=(s,e)=>{if(c.SelectedIndex>=0)changed(c.SelectedIndex);};p.Children.Add(c);
  }
  void Check(StackPanel p,string key,bool value,Action<bool> changed){var cb=new CheckBox{Content=T[key],IsChecked=value,Foreground=Brushes.White,MinHeight=36,Margin=new Thickness(0,5,0,5)};cb.Click+=(s,e)=>changed(cb.IsChecked==true);p.Children.Add(cb);}    
  void Row(StackPanel p,params Button[] b){var w=new WrapPanel{Margin=new Thickness(0,10,0,6)};foreach(var x in b)w.Children.Add(x);p.Children.Add(w);}
  TextBlock Warning(string key){return Text("⚠ "+T[key],12,"#F3B0B5");}
  /// <summary>
  /// With clone true, draft starts as a copy of Store.Config. With false, the current draft is kept
  /// and only the screen is rebuilt, as on tab switches and choices that show or hide a warning.
  /// </summary>
  public void ShowOptions(string section,bool clone=true){
   if(clone)draft=Readiness.Clone(Store.Config);OptionsSection=section;Frame();
   var p=new StackPanel{Margin=new Thickness(4),MaxWidth=760,HorizontalAlignment=HorizontalAlignment.Left};
   p.Children.Add(Text(T["settings"].ToUpperInvariant(),24,"#FFFFFF"));
   var tabs=new WrapPanel{Margin=new Thickness(0,0,0,8)};
   foreach(string sec in new[]{"display","controls"}){string local=sec;var b=Button(local,()=>ShowOptions(local,false));b.Content=T[local].ToUpperInvariant();if(local==section){b.Background=B("#BF2033");b.FontWeight=FontWeights.SemiBold;}tabs.Children.Add(b);}
   p.Children.Add(tabs);
   if(section=="display"){
    Combo(p,"backend",new[]{T["vulkan"],T["d3d"]},draft.Backend=="d3d12"?1:0,i=>{draft.Backend=i==1?"d3d12":"vulkan";ShowOptions("display",false);});
    if(draft.Backend=="d3d12")p.Children.Add(Warning("d3dWarning"));
    string[] outputs={"auto","960x720","1280x720","1920x1080","2560x1440"};
    // An Output value not in the list shows as "automatic" (index 0), but draft.Output stays
    // unchanged until the user picks an entry.
    Combo(p,"output",new[]{T["automatic"],"960×720","1280×720","1920×1080","2560×1440"},Math.Max(0,Array.IndexOf(outputs,draft.Output)),i=>draft.Output=outputs[i]);
    // The index is Scale minus one, so Scale 2 selects "x2 · 1280×896".
    Combo(p,"internal",new[]{"x1 · 640×448","x2 · 1280×896","x3 · 1920×1344"},draft.Scale-1,i=>{draft.Scale=i+1;ShowOptions("display",false);});
    if(draft.Scale>1)p.Children.Add(Warning("scaleWarning"));
    Combo(p,"aspect",new[]{"4:3",T["wide"]},draft.Aspect=="16:9"?1:0,i=>{draft.Aspect=i==0?"4:3":"16:9";ShowOptions("display",false);});
    if(draft.Aspect=="16:9")p.Children.Add(Warning("wideWarning"));
    Combo(p,"mode",new[]{T["window"],T["fullscreen"]},draft.Mode=="borderless"?1:0,i=>draft.Mode=i==1?"borderless":"window");
    p.Children.Add(Text(T["displayHelp"],12,"#D0D0D5"));
   }else{
    p.Children.Add(Text(T["player1"],18,"#EF5363"));p.Children.Add(Text(T["player1Text"],13,"#D0D0D5"));
    p.Children.Add(Text(T["player2"],18,"#EF5363"));p.Children.Add(Text(T["player2Text"],13,"#D0D0D5"));
    p.Children.Add(Text(T["detected"],18,"#EF5363"));p.Children.Add(Text(DetectedControllers(),13,"#FFFFFF"));p.Children.Add(Text(T["detectedHelp"],12,"#D0D0D5"));
    p.Children.Add(Text(T["layout"],18,"#EF5363"));p.Children.Add(Text(T["layoutText"],13,"#D0D0D5"));
    p.Children.Add(Text(T["inGame"],18,"#EF5363"));p.Children.Add(Text(T["inGameText"],13,"#D0D0D5"));
    Check(p,"padNav",draft.PadNavigation,x=>draft.PadNavigation=x);
    Row(p,Button("refresh",()=>ShowOptions("controls",false)));
   }
   Row(p,Button("save",()=>{
    if(Running()){MessageBox.Show(Window,T["gameRunning"]);return;}
    // A blocked config asks for confirmation before it is overwritten. Saving clears the block.
    if(Store.ConfigBlocked&&MessageBox.Show(Window,T["defaultsConfirm"],T["settings"],MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
    Store.Config=draft;Store.ConfigBlocked=false;Store.Save();T.Load(Store.Config.Language);draft=null;ShowMenu();
   }),Button("cancel",()=>{draft=null;T.Load(Store.Config.Language);ShowMenu();}),
      Button("defaults",()=>{if(MessageBox.Show(Window,T["defaultsConfirm"],T["settings"],MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;draft=new Settings{Card=Store.Config.Card,Install=Store.Config.Install,InstallName=Store.Config.InstallName,EngineDirectory=Store.Config.EngineDirectory,Language=T.Language};ShowOptions(OptionsSection,false);}));
   content.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  }
  public string DetectedControllers(){
   var lines=new List<string>();
   // Polls XInput slots 0–3, where a return value of 0 means connected, and labels them 1–4. A
   // failed call, for example when the DLL cannot load, is reported as not connected.
   for(uint i=0;i<4;i++){PadState s;bool ok=false;try{ok=XInputGetState(i,out s)==0;}catch{}lines.Add(string.Format(T["xinputSlot"],i+1)+": "+(ok?T["connected"]:T["notConnected"]));}
   return string.Join(Environment.NewLine,lines);
  }
  /// <summary>
  /// Sequential layout that follows the XInput state structure: a packet number, then the button
  /// mask, triggers and thumbstick axes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct PadState{public uint packet;public ushort buttons;public byte lt,rt;public short lx,ly,rx,ry;}
  [DllImport("xinput1_4.dll")] static extern uint XInputGetState(uint n,out PadState s);
  void PadTick(){
   // Runs only when the window is active, not busy and pad navigation is enabled, and it reads
   // controller slot 0 only.
   if(!Window.IsActive||busy||!Store.Config.PadNavigation)return;PadState s;try{if(XInputGetState(0,out s)!=0)return;}catch{return;}
   // Keeps only the buttons newly pressed since the last poll. For example, old 0x0001 and now
   // 0x1001 give 0x1000, so a held button fires once.
   ushort b=(ushort)(s.buttons&~oldButtons);oldButtons=s.buttons;var focus=Keyboard.FocusedElement as UIElement;if(focus==null)return;var cb=focus as ComboBox;
   // With a drop-down open, XInput D-pad up and down (0x01, 0x02) move the selection within
   // bounds, and A (0x1000) closes the list.
   if(cb!=null&&cb.IsDropDownOpen){if((b&0x01)!=0)cb.SelectedIndex=Math.Max(0,cb.SelectedIndex-1);if((b&0x02)!=0)cb.SelectedIndex=Math.Min(cb.Items.Count-1,cb.SelectedIndex+1);if((b&0x1000)!=0)cb.IsDropDownOpen=false;return;}
   // D-pad up or left (0x05) moves focus back, and down or right (0x0A) moves it forward.
   if((b&0x05)!=0)focus.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
   if((b&0x0A)!=0)focus.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
   // A clicks a focused button, opens a focused combo box, or toggles a check box and raises its
   // Click event so the handler added in Check updates the draft.
   if((b&0x1000)!=0){var button=focus as Button;if(button!=null)button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));if(cb!=null)cb.IsDropDownOpen=true;var check=focus as CheckBox;if(check!=null){check.IsChecked=!(check.IsChecked==true);check.RaiseEvent(new RoutedEventArgs(CheckBox.ClickEvent));}}
  }
  /// <summary>
  /// Delegates to Readiness.Inspect. Callers run it through Task.Run so the check stays off the UI
  /// thread.
  /// </summary>
  GameStatus Inspect(){return Readiness.Inspect(Store,Workspace);}
 }
}
