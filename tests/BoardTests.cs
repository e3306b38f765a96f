using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelviRen.Device;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using Xunit;

/// <summary>The board (the device stand-in on /dev/ttyUSB14 and 15, and a silent port on 10) read by the loader, the
/// board-test screen and the stage. The loader lists ports through .NET's GetPortNames, so the tests
/// that list them need the links listed: run under stubs/device/with-ports.sh.</summary>
public class BoardTests : IDisposable {
    readonly Board board = new Board(2, 14);
    static string content;

    public void Dispose() {
        Global._Global?.GetComponentInChildren<SerialListener2>(true)?.Close();
        board.Stop();
    }

    /// <summary>The loader ready to play, with the sample content (downloaded from the content
    /// stand-in by the first test, kept for the others).</summary>
    internal static void Loader(Setup.LoadType input) {
        if (content == null) {
            Game.Serve();
            content = Game.NewFolder("content");
        }
        Game.Start("Setup", input, content);
        Assert.True(Game.Until(() => Game.Find("Ready").activeSelf, 600), "not ready: " + string.Join("\n", Game.Log.TakeLast(5)));
    }

    static string[] Texts(string parent) => Game.Find(parent).GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
    static string Figures() => string.Join(" ", Game.Find("Stage/Entity").GetComponentsInChildren<BelviRen.Bou>().Select(b => b.title));
    static string[] Listed() => Game.Find("Ports").GetComponent<Dropdown>().options.Select(o => o.text).ToArray();
    void AreListed() => Assert.True(board.Links.All(Listed().Contains), "not listed: run the tests under stubs/device/with-ports.sh");

    [Fact]
    public void SelectListsThePortsAndPlayOpensTheStageOnTheChosenOne() {
        Loader(Setup.LoadType.Select);
        Game.Do("click SettingsButton");
        Game.Do("click EN"); // renames the touch entry only, and this list has none
        AreListed();
        Game.Do("select Ports " + Array.IndexOf(Listed(), board.Links[1]));
        Game.Do("key Return");
        Assert.Equal("World4", Engine.ActiveScene);
        Assert.Equal(board.Links[1], BelviRen.Settings.portName);
        Assert.Equal(board.Links[1], Global.serialListener.port);
    }

    [Fact]
    public void DetectListsThePortsThatAnswerTheProbeAndPassesOverASilentOne() {
        const string silent = "/dev/ttyUSB10"; // a new pseudo-terminal's master side: it opens, and nobody answers on it
        File.Delete(silent);
        File.CreateSymbolicLink(silent, "/dev/ptmx");
        try {
            Loader(Setup.LoadType.Detect);
        } finally {
            File.Delete(silent);
        }
        AreListed();
        Assert.DoesNotContain(silent, Listed());
    }

    [Fact]
    public void FiguresComeAndGoWithTheBoard() {
        Loader(Setup.LoadType.Select);
        string log = Path.Combine(content, "log-" + Guid.NewGuid().ToString("N") + ".txt");
        Logger.target(log);
        board.SetIds(7, 11);
        BelviRen.Settings.portName = board.Links[0];
        Engine.LoadSceneNow("World4");
        Assert.True(Game.Until(() => Figures() == "GirlForest Wolf", 5), Figures());
        Assert.Contains("GirlForest added.", File.ReadAllText(log));
        Assert.Contains("Wolf added.", File.ReadAllText(log));

        board.SetIds(7);
        float changed = Time.time;
        Assert.True(Game.Until(() => File.ReadAllText(log).Contains("Wolf removed."), 5));
        Assert.InRange(Time.time - changed, 1f, 3.5f);
        board.SetIds();
        Assert.True(Game.Until(() => Figures() == "", 5), Figures());

        board.SetIds(7, 11);
        Assert.True(Game.Until(() => Figures() == "GirlForest Wolf", 5), Figures());
        Game.Do("key Tab");
        Assert.Equal(new[] { "7", "11" }, Texts("SlotGrid"));
        Assert.Equal(board.Links[0], Game.Find("PortLabel").GetComponent<Text>().text);
        var placed = Game.Find("Stage/Entity").GetComponentsInChildren<BelviRen.Bou>();
        Game.Do("key Return");
        Assert.All(placed, b => Assert.True(b == null));
        Game.Do("key Escape");
        Assert.True(Engine.QuitRequested);
        Assert.False(Game.Logged("MissingReferenceException") || Game.Logged("@GridManager"));
    }

    static int Tries() { lock (Game.Log) return Game.Log.Count(l => l.Contains("Trying opening again")); }
    /// <summary>Plugs a board with these ids in as /dev/ttyUSB10 once the stage has tried to open it
    /// that many times; from another thread, as a person does, so that it also ends tries that
    /// never let a frame pass.</summary>
    static Task<Board> PlugAfter(int tries, params int[] ids) => Task.Run(() => {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); Tries() < tries && clock.Elapsed.TotalSeconds < 40;) Thread.Sleep(10);
        var b = new Board(1, 10);
        b.SetIds(ids);
        return b;
    });

    /// <summary>The stage's port is not there yet; then the board is unplugged and the port opens
    /// but never answers, until it is gone too: each failed open is tried again a second later, and
    /// the board is read each time it is plugged in.</summary>
    [Fact]
    public void TheStageTriesItsPortAgainEachSecondUntilABoardIsPluggedIn() {
        const string port = "/dev/ttyUSB10";
        File.Delete(port);
        Loader(Setup.LoadType.Select);
        BelviRen.Settings.portName = port;
        float start = Time.time;
        Task<Board> first = PlugAfter(3, 7), second = null;
        try {
            Engine.LoadSceneNow("World4");
            Assert.True(Game.Until(() => Figures() == "GirlForest", 40), Figures());
            File.Delete(port);
            File.CreateSymbolicLink(port, "/dev/ptmx");
            first.Result.Stop();
            int tries = Tries();
            Game.Until(() => Tries() > tries);
            File.Delete(port);
            second = PlugAfter(tries + 2, 11);
            Assert.True(Game.Until(() => Figures() == "Wolf", 40), Figures());
            Assert.True(Tries() <= Time.time - start + 2, Tries() + " tries in " + (Time.time - start) + " s");
        } finally {
            first.Result.Stop();
            second?.Result.Stop();
            File.Delete(port);
        }
    }

    [Fact]
    public void TheBoardTestScreenReadsTheLastPortAndPlaysOnIt() {
        Loader(Setup.LoadType.Select);
        AreListed();
        board.SetIds(8, 9);
        Game.Do("key F1");
        Assert.Equal("Probe2", Engine.ActiveScene);
        Assert.True(Game.Until(() => Game.Find("Update").GetComponent<Button>().interactable, 5));
        Assert.Equal(board.Links[1], BelviRen.Settings.portName);
        Game.Do("click Update");
        Assert.Equal(new[] { "8", "9" }, Texts("Grid"));
        Game.Run(3); // the search for a connection leaves the open port alone
        Assert.Equal("Open", Game.Find("Error").GetComponent<Text>().text);
        Game.Do("click Close");
        Game.Run(3); // and does not open it again
        Assert.False(Game.Find("Update").GetComponent<Button>().interactable);
        Game.Do("key Return");
        Assert.Equal("World2", Engine.ActiveScene);
        Assert.True(Game.Until(() => Figures() == "BoyForest Dog", 5), Figures());
    }
}
