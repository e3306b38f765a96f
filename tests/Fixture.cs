using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Host;

/// <summary>Runs the game as the player does: a fresh engine and game state, a scene built by the
/// player's builders, commands typed as a person would, the loop stepped with a set frame time.</summary>
static class Game {
    public const float Frame = 1f / 30f;
    public static readonly List<string> Log = new List<string>();
    static Player.Commands commands;

    static Game() {
        Debug.echo = false;
        Application.logMessageReceived += (m, t, type) => { lock (Log) Log.Add(m); };
    }

    /// <summary>A new data folder, the game's static state as at its start, and the scene loaded.</summary>
    public static string Start(string scene, Setup.LoadType input = Setup.LoadType.SelectWithTouch, string data = null) {
        data = Fresh(data);
        Player.Program.InputType = input;
        Player.Scenes.Register();
        Engine.LoadSceneNow(scene);
        return data;
    }

    /// <summary>No objects, the game's static state as at its start, and a new data folder.</summary>
    public static string Fresh(string data = null) {
        ResetStatics();
        Engine.Reset();
        Engine.PersistentDataPath = data ??= NewFolder("data");
        lock (Log) Log.Clear();
        commands = new Player.Commands();
        return data;
    }

    /// <summary>Runs one player command and lets two frames pass (a key is released in the second).</summary>
    public static void Do(string command) {
        Assert(commands.Do(command), "command not taken: " + command);
        Engine.Step(Frame);
        commands.Feed(new System.Collections.Concurrent.BlockingCollection<string>());
        Engine.Step(Frame);
    }
    public static void Run(float seconds) => Engine.Run(seconds, Frame);
    /// <summary>Steps frames until the condition holds, for at most that many real seconds (files,
    /// network and the loader's own delays run on the real clock); then fails with the log's end.</summary>
    public static bool Until(Func<bool> condition, float seconds = 20) {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition()) {
            if (clock.Elapsed.TotalSeconds > seconds)
                lock (Log) throw new TimeoutException("still waiting; the last log lines:\n" + string.Join("\n", Log.Skip(Math.Max(0, Log.Count - 15))));
            Engine.Step(Frame);
            System.Threading.Thread.Sleep(1);
        }
        return true;
    }
    public static bool Logged(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }
    public static GameObject Find(string name) => Player.Ui.Find(name);
    public static string Shown() { var w = new StringWriter(); Player.Show.Scene(w); return w.ToString(); }

    static ContentServer server;
    /// <summary>The content server stand-in (the sample catalog unless a folder is given) on a free
    /// local port, where the game's web requests go.</summary>
    public static void Serve(string folder = null, string date = null) {
        server?.Stop();
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new ContentServer();
        server.Start(port, folder ?? Path.Combine(Engine.ResourcesPath, "Catalog"), date);
        Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", "content.example=http://127.0.0.1:" + port);
    }

    public static string NewFolder(string name) {
        string dir = Path.Combine(Path.GetTempPath(), "belviren-tests-" + Environment.ProcessId, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static void Assert(bool ok, string message) { if (!ok) throw new Exception(message); }

    /// <summary>Every static field of the game's types back to its value at start (read once, before
    /// any test ran); collections get a fresh copy of their starting contents.</summary>
    static readonly List<(FieldInfo field, object value)> initial = typeof(Global).Assembly.GetTypes()
        .Where(t => !t.IsGenericTypeDefinition)
        .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        .Where(f => !f.IsLiteral && !f.IsInitOnly).Select(f => (f, Copy(f.GetValue(null)))).ToList();
    static object Copy(object v) {
        switch (v) {
            case Array a: return a.Clone();
            case System.Collections.IDictionary d:
                var nd = (System.Collections.IDictionary)Activator.CreateInstance(v.GetType());
                foreach (System.Collections.DictionaryEntry e in d) nd[e.Key] = e.Value;
                return nd;
            case System.Collections.IList l:
                var nl = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l) nl.Add(e);
                return nl;
            default: return v;
        }
    }
    static void ResetStatics() {
        foreach (var (field, value) in initial) field.SetValue(null, Copy(value));
    }
}
