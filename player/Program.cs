// The start program: opens a scene as the engine did (the builders in Scenes*.cs create its
// objects), runs the frame loop on the real clock, and takes one command a line from standard
// input: key, click, select, type, call, mouse, wait, show, quit.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Host;

namespace Player {
    public static class Program {
        /// <summary>Options the scene builders read (the engine's inspector set these).</summary>
        public static Setup.LoadType InputType = Setup.LoadType.SelectWithTouch;

        public static int Main(string[] args) {
            string scene = "Setup";
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--data" && i + 1 < args.Length) Engine.PersistentDataPath = System.IO.Path.GetFullPath(args[++i]);
                else if (args[i] == "--input" && i + 1 < args.Length) InputType = Enum.Parse<Setup.LoadType>(args[++i], true);
                else if (args[i].StartsWith("-")) { Console.Error.WriteLine("usage: player [Scene] [--data DIR] [--input LoadType]"); return 2; }
                else scene = args[i];
            }
            string data = Environment.GetEnvironmentVariable("BELVIREN_DATA");
            if (!string.IsNullOrEmpty(data) && !args.Contains("--data")) Engine.PersistentDataPath = System.IO.Path.GetFullPath(data);

            Engine.Reset();
            Scenes.Register();
            if ((scene == "World4" || scene == "World2") && CatalogManager.count < 1) {
                Console.Error.WriteLine(scene + " needs the catalog the loader loads: start Setup and press Return (World4), or F1 and then Return (World2)");
                return 1;
            }
            Engine.LoadSceneNow(scene);
            Run(new Commands());
            return 0;
        }

        /// <summary>Steps frames on the real clock, about 60 a second, until quit or the end of input.</summary>
        static void Run(Commands commands) {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() => {
                string l;
                while ((l = Console.In.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            while (!Engine.QuitRequested) {
                commands.Feed(lines);
                if (commands.Finished(lines)) break;
                double now = clock.Elapsed.TotalSeconds;
                Engine.Step((float)(now - last));
                last = now;
                double spare = 1.0 / 60 - (clock.Elapsed.TotalSeconds - now);
                if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
            }
        }
    }

    /// <summary>One command a line; a key is pressed for one frame and released on the next, and
    /// `wait` holds the following commands for that many seconds of game time.</summary>
    public sealed class Commands {
        KeyCode[] held;
        float resumeAt;

        public bool Finished(BlockingCollection<string> lines) => lines.IsCompleted && held == null && Time.time >= resumeAt;

        public void Feed(BlockingCollection<string> lines) {
            if (held != null) { foreach (KeyCode k in held) Input.Release(k); held = null; return; }
            while (Time.time >= resumeAt && held == null && lines.TryTake(out string line)) Do(line);
        }

        /// <summary>Runs one command; false if it was not understood.</summary>
        public bool Do(string line) {
            string[] w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return true;
            try {
                switch (w[0]) {
                    case "key":
                        held = w[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                        foreach (KeyCode k in held) Input.Press(k);
                        return true;
                    case "mouse":
                        Input.SetMousePosition(new Vector3(Num(w[1]), Num(w[2].Split(' ')[0]), 0));
                        return true;
                    case "wait":
                        resumeAt = Time.time + Num(w[1]);
                        return true;
                    case "show":
                        Show.Scene(Console.Out);
                        return true;
                    case "quit":
                        Application.Quit();
                        return true;
                    case "click": return Ui.Click(Ui.Find(w[1]));
                    case "select": return Ui.Select(Ui.Find(w[1]), (int)Num(w[2]));
                    case "type": return Ui.Type(Ui.Find(w[1]), w.Length > 2 ? w[2] : "");
                    case "call": return Ui.Call(Ui.Find(w[1]), w[2].Split(' ', 2)[0], w[2].Contains(' ') ? w[2].Split(' ', 2)[1] : null);
                }
            } catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException || ex is FormatException) {
                Console.WriteLine("? " + line + " (" + ex.Message + ")");
                return false;
            }
            Console.WriteLine("? unknown command: " + line + " (key, click, select, type, call, mouse, wait, show, quit)");
            return false;
        }

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
