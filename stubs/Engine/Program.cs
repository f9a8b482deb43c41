// Stand-in for the engine, not the engine: it emulates, draws and plays nothing. It checks the
// files the launcher hands it, prints what it was given and counts frames at 60 a second, so
// that the launcher's PLAY path can be followed end to end.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

static class Engine
{
    static int Main(string[] args)
    {
        string elf = null, disc = null, card = null, state = null, display = "window";
        bool horplus = false, fsfix = false;
        int frames = 0;
        for (int i = 0; i < args.Length; i++)
        {
            Func<string> value = () => ++i < args.Length ? args[i] : "";
            switch (args[i])
            {
                case "--disc": disc = value(); break;
                case "--memcard": card = value(); break;
                case "--load-state": state = value(); break;
                case "--run": frames = int.Parse(value()); break;
                case "--window": display = "window"; break;
                case "--fullscreen": display = "fullscreen"; break;
                case "--horplus": horplus = true; break;
                case "--horplus-fsfix": fsfix = true; break;
                default: elf = args[i]; break;
            }
        }
        foreach (var file in new[] { Tuple.Create("ELF", elf, true), Tuple.Create("disc", disc, true), Tuple.Create("memory card", card, false), Tuple.Create("state", state, false) })
        {
            if ((file.Item3 || file.Item2 != null) && !File.Exists(file.Item2 ?? ""))
            {
                Console.Error.WriteLine("Missing " + file.Item1 + ": " + file.Item2);
                return 1;
            }
        }
        Console.WriteLine("elf " + elf);
        Console.WriteLine("disc " + disc);
        Console.WriteLine("display " + display + (horplus ? " horplus" : "") + (fsfix ? " horplus-fsfix" : ""));
        Console.WriteLine("memcard " + (card ?? "none"));
        Console.WriteLine("load-state " + (state ?? "none"));
        var variables = Environment.GetEnvironmentVariables();
        foreach (var name in variables.Keys.Cast<string>().Where(k => k.StartsWith("PS2_")).OrderBy(k => k, StringComparer.Ordinal))
            Console.WriteLine(name + "=" + variables[name]);
        // Without --run it goes on until it is ended from outside, as the engine does.
        var clock = Stopwatch.StartNew();
        for (long frame = 1; frames == 0 || frame <= frames; frame++)
        {
            long wait = frame * 1000 / 60 - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
        }
        Console.WriteLine("ran " + frames + " frames");
        return 0;
    }
}
