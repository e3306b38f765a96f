using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelviRen;
using BelviRen.Device;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// <summary>The first program: Title, World (Bouppeteer v1) and Probe.</summary>
public class FirstTests {
    static bool WorldBuilt() => UnityEngine.Object.FindObjectOfType<Bouppeteer>() != null;
    static bool Active(string name) => Game.Find(name).activeInHierarchy;

    [Fact]
    public void TitleFillsTheBarWithTheIntroThenOpensWorldAndLogsToTheDaysFile() {
        string data = Game.Start("Title");
        var bar = (RectTransform)Game.Find("Progress").transform;
        Game.Run(1.5f);
        Assert.InRange(bar.rect.width, 200, 400); // half of 600 after half of the 3 s intro
        Assert.True(Game.Until(() => Engine.ActiveScene == "World", 3));
        DateTime d = DateTime.Now;
        Assert.Contains("Log started.", File.ReadAllText(Path.Combine(data, $"BelviRen_{d.Year}-{d.Month}-{d.Day}.txt")));
    }

    [Fact]
    public void TitleKeysPickManualShowTheInstructionsStartAtOnceOrOpenProbeWhoseEscapeQuits() {
        Game.Start("Title");
        Game.Do("key Alpha1");
        Assert.Equal("", Settings.portName);
        Assert.Contains("\"Manual\"", Game.Shown());
        Game.Do("key F1");
        Assert.True(Active("Instructions"));
        Game.Do("key Space");
        Assert.Equal("World", Engine.ActiveScene);

        Game.Start("Title");
        Game.Do("key Alpha2");
        Assert.Equal("Probe", Engine.ActiveScene);
        Assert.Null(Settings.portName);
        Game.Do("key Escape");
        Assert.True(Engine.QuitRequested);
    }

    /// <summary>Board frames reach the stage through SerialListener and GridManager: figures come,
    /// a mood piece puts everyone to sleep, a missing id leaves, an empty board clears all; Pause
    /// switches to manual input.</summary>
    [Fact]
    public void BoardIdsMakeFiguresComeChangeMoodAndLeave() {
        using var board = new Board(1, 11);
        board.SetIds(7, 9);
        Game.Fresh();
        Settings.portName = board.Links[0]; // as Probe's Play leaves it
        Player.Scenes.Register();
        Engine.LoadSceneNow("World");
        Assert.True(Game.Until(() => Game.Shown().Contains("Dog(Clone)"), 120));
        Assert.Contains("GirlForest(Clone)", Game.Shown());
        Game.Do("key Tab");
        Assert.Contains("\"9\"", Game.Shown()); // the slot grid
        board.SetIds(7, 9, 5);
        Assert.True(Game.Until(() => Game.Shown().Contains("anim=sleep"), 60));
        board.SetIds(7);
        Assert.True(Game.Until(() => !Game.Shown().Contains("Dog(Clone)") && !Game.Shown().Contains("Night(Clone)"), 10));
        // the rain's float mood holds at each reaction
        board.SetIds(7, 1);
        Assert.True(Game.Until(() => Game.Shown().Contains("anim=float"), 60));
        Game.Run(3);
        Assert.Contains("anim=float", Game.Shown());
        board.SetIds(7);
        Assert.True(Game.Until(() => !Game.Shown().Contains("Rain(Clone)"), 10));
        // an empty board ends the fights: the next two figures begin their own
        string log = Path.Combine(Game.NewFolder("first"), "log.txt");
        Logger.target(log);
        int Begun() => File.Exists(log) ? File.ReadLines(log).Count(l => l.Contains("Wolf begun a Conflict")) : 0;
        board.SetIds(7, 11);
        Assert.True(Game.Until(() => Begun() == 1, 10));
        board.SetIds();
        Assert.True(Game.Until(() => !Game.Shown().Contains("GirlForest(Clone)"), 10));
        board.SetIds(7, 11);
        Assert.True(Game.Until(() => Begun() == 2, 10));
        board.SetIds();
        Assert.True(Game.Until(() => !Game.Shown().Contains("GirlForest(Clone)"), 10));
        Assert.False(Game.Logged("@GridManager.UpdateGrid"));

        Game.Do("key Pause");
        Assert.False(Active("SerialListener"));
        Assert.Contains("\"Manual\"", Game.Shown());
    }

    /// <summary>A chosen port that will not open (unplugged) is tried again each second while the
    /// stage goes on, and read once the board is there.</summary>
    [Fact]
    public void AnUnpluggedPortIsTriedAgainWhileTheStageGoesOn() {
        Game.Fresh();
        Settings.portName = "/dev/ttyUSB11"; // as Probe's Play leaves it
        Player.Scenes.Register();
        Engine.LoadSceneNow("World");
        // On another thread, so that a loop that never yields fails the test instead of hanging it.
        Assert.True(Task.Run(() => Game.Until(() => WorldBuilt() && Game.Logged("@SerialListener"), 60)).Wait(90000), "the frame loop froze");
        using var board = new Board(1, 11);
        board.SetIds(7);
        Assert.True(Game.Until(() => Game.Shown().Contains("GirlForest(Clone)"), 30));
    }

    /// <summary>With no port chosen the stage tries the ports in turn, and leaves one that opens
    /// but never answers after its timeouts.</summary>
    [Fact]
    public void ASilentPortIsLeftForTheNextOne() {
        using var board = new Board(1, 10);
        board.SetIds(7);
        const string silent = "/dev/ttyUSB11"; // tried first; a new pseudo-terminal's master side, as in BoardTests
        File.CreateSymbolicLink(silent, "/dev/ptmx");
        try {
            Game.Start("World");
            Assert.True(Game.Until(() => Game.Shown().Contains("GirlForest(Clone)"), 120));
        } finally {
            File.Delete(silent);
        }
    }

    [Fact]
    public void ManualPutAndTheKeysOfTheStage() {
        string data = Game.Start("Title");
        Game.Do("key Alpha1");
        Game.Do("key Space");
        Assert.True(Game.Until(WorldBuilt, 120));
        UnityEngine.Object.FindObjectOfType<BouConverter>().pairs.Insert(0, new BouConverter.BouToBeyBou()); // a pair without a figure
        Game.Do("key Tab");
        Game.Run(0.1f);
        Assert.True(Active("Details") && Active("ScenarioArea") && Active("ManualInserter"));
        Game.Do("select Figures 6");
        Game.Do("click Put");
        Game.Do("select Figures 10");
        Game.Do("click Put");
        string log = Directory.GetFiles(data, "BelviRen_*.txt")[0];
        Assert.True(Game.Until(() => File.ReadAllText(log).Contains("Wolf won the Conflict."), 30));
        Game.Do("key Backspace");
        Game.Run(1);
        Assert.DoesNotContain("Wolf(Clone)", Game.Shown());
        Game.Do("key Return");
        Game.Run(1);
        Assert.DoesNotContain("GirlForest(Clone)", Game.Shown());
        Game.Do("key F1");
        Assert.False(Active("Help"));
        Game.Do("key Space");
        Assert.True(Active("Recording"));
        Game.Do("key Space");
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "Recordings"), "MBB*.wav"));
        Game.Do("key Escape");
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void ProbeConnectsShowsTheBoardsIdsClosesAndPlaysWorldOnThatPort() {
        using var board = new Board(1, 12);
        board.SetIds(3, 7);
        Game.Start("Probe");
        var listed = Game.Find("Port").GetComponent<UnityEngine.UI.Dropdown>().options.Select(o => o.text).ToList();
        Assert.Contains(board.Links[0], listed); // listed only under stubs/device/with-ports.sh
        Game.Do("select Port " + listed.IndexOf(board.Links[0]));
        Game.Do("click Connect");
        Assert.True(Game.Until(() => { Game.Do("click Update"); return Game.Shown().Contains("\"7\""); }, 5));
        Game.Do("click Close");
        Assert.Equal(0, Game.Find("Grid").transform.childCount);
        Game.Do("click Connect");
        Game.Do("click Play");
        Assert.Equal("World", Engine.ActiveScene);
        Assert.Equal(board.Links[0], Settings.portName);
    }
}
