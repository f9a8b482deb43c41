/*
 * Starts the launcher. It resolves the workspace and data folders, then hands off to a test mode
 * if a test flag is present. Otherwise it builds the settings store, points it at the engine
 * folder, the install folder and a memory card, and runs the shell window. Any startup exception
 * is appended to a log in the data folder. Test runs then just return 1, while interactive runs
 * first show a message in Spanish or English depending on the UI language.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.IO.Path;
using System.Windows.Threading;

namespace TekkenTagNativeRecomp.Launcher
{
public static class Program{
    /// <summary>
    /// Any argument containing "tests", plus --self-test and --ui-play-smoke, marks an unattended
    /// run that must exit with a code instead of showing a dialog.
    /// </summary>
    static Func<string,bool> isTestArgument=n=>n.Contains("tests")||n=="--self-test"||n=="--ui-play-smoke";
    /// <summary>
    /// The workspace is the folder holding the executable unless --workspace overrides it in Main.
    /// </summary>
    public static string FindWorkspace(){
        return AppDomain.CurrentDomain.BaseDirectory;
    }
    [STAThread] public static int Main(string[] args){
        string workspace=FindWorkspace();
        string dataRoot=Path.Combine(workspace,"datos");
        // The loop stops one short of the end so each flag has a value after it, which means a
        // trailing flag with no path is ignored. If a flag is repeated, its last value wins, and
        // paths are made absolute against the current directory.
        for(int i=0;i+1<args.Length;i++){
            if(args[i]=="--data-root") dataRoot=Path.GetFullPath(args[i+1]);
            if(args[i]=="--workspace") workspace=Path.GetFullPath(args[i+1]);
        }
        try{
            // Test modes are checked in this order, so --ui-play-smoke wins over --self-test.
            // These modes return before any store or window is created.
            if(args.Contains("--ui-play-smoke")) return LauncherTests.PlayAndClose(dataRoot,workspace);
            if(args.Contains("--self-test")) return Tests.Run(dataRoot,workspace);
            if(args.Contains("--engine-tests")) return Tests.EngineRuns(dataRoot,workspace);
            if(args.Contains("--launcher-tests")) return LauncherTests.Run(dataRoot,workspace);
            var store=new Store(dataRoot);
            store.Config.EngineDirectory=Path.Combine(workspace,"bin");
            store.Config.Install=Files.Child(dataRoot,store.Config.InstallName);
            // If the card path is empty or points at a deleted file, the default card under Saves
            // is used instead.
            if(String.IsNullOrEmpty(store.Config.Card)||!File.Exists(store.Config.Card))
                store.Config.Card=Service.EnsureCard(Path.Combine(dataRoot,"Saves","Card1.ps2"));
            var app=new Application();
            // The render flag is also passed to the shell, which is then handed to the render
            // check instead of being run.
            var shell=new Shell(store,workspace,args.Contains("--render-tests"));
            if(args.Contains("--render-tests")) return LauncherTests.Render(shell,dataRoot);
            return app.Run(shell.Window);
        }catch(Exception ex){
            // Failures while writing the log are swallowed so they cannot replace the original
            // error's exit path.
            try{
                Directory.CreateDirectory(dataRoot);
                File.AppendAllText(Path.Combine(dataRoot,"startup-error.log"),ex+Environment.NewLine);
            }catch{}
            if(args.Any(isTestArgument)){return 1;}
            MessageBox.Show(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="es"
              ? "No se puede abrir Tekken Tag Native Recomp. Comprueba los archivos del paquete y el registro local."
              : "Cannot open Tekken Tag Native Recomp. Check the package files and the local log.",
              "Tekken Tag Native Recomp");
            return 1;
        }
    }
}
}
