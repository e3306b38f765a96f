using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelviRen;
using BelviRen.Device;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// <summary>The stage at play (World4 reading the board stand-in on /dev/ttyUSB13, after the loader
/// in Select mode): reactions, fights, items and music, moods and weather, backdrops, skins and the
/// hover, seen in the figures' animations (as `show` prints them), the sounds and the stage's log.</summary>
public class StageTests : IDisposable {
    readonly Board board = new Board(1, 13);
    readonly string log = Path.Combine(Game.NewFolder("stage"), "log.txt");
    readonly Dictionary<string, HashSet<string>> shown = new Dictionary<string, HashSet<string>>();
    int[] ids = new int[0];

    public void Dispose() {
        Global._Global?.GetComponentInChildren<SerialListener2>(true)?.Close();
        board.Stop();
    }

    /// <summary>World4 on the board's port, once these ids are on the stage.</summary>
    void Play(params int[] ids) {
        BoardTests.Loader(Setup.LoadType.Select);
        Logger.target(log);
        Settings.portName = board.Links[0];
        Engine.LoadSceneNow("World4");
        Board(ids);
    }

    /// <summary>Puts these ids on the board and waits until the stage logs each arrival and departure.</summary>
    void Board(params int[] now) {
        int from = Log.Length;
        var lines = now.Except(ids).Select(i => Title(i) + " added.").Concat(ids.Except(now).Select(i => Title(i) + " removed.")).ToArray();
        board.SetIds(ids = now);
        Assert.True(Until(() => lines.All(l => Logged(l, from)), 10), string.Join(", ", lines));
    }

    /// <summary>Steps the loop for at most that much game time until the condition holds, noting the
    /// animations each figure shows.</summary>
    bool Until(Func<bool> condition, float seconds) {
        float end = Time.time + seconds;
        while (!condition()) {
            if (Time.time > end) return false;
            Engine.Step(Game.Frame);
            foreach (Entity e in UnityEngine.Object.FindObjectsOfType<Entity>()) {
                if (!shown.ContainsKey(e.title)) shown[e.title] = new HashSet<string>();
                shown[e.title].Add(Anim(e.title));
            }
            System.Threading.Thread.Sleep(1);
        }
        return true;
    }

    bool Seen(string title, string anim) => shown.TryGetValue(title, out var s) && s.Contains(anim);
    string[] Log => File.Exists(log) ? File.ReadAllLines(log) : new string[0];
    bool Logged(string line, int from = 0) => Log.Skip(from).Any(l => l.EndsWith(" : " + line));
    static string Title(int id) => CatalogManager.list.First(b => b.id == id).title;
    static T Figure<T>(string title) where T : Bou => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(b => b.title == title);
    static Spine.Unity.SkeletonAnimation Mesh(string title) => Figure<Entity>(title).GetComponentInChildren<Spine.Unity.SkeletonAnimation>();
    /// <summary>The animation `show` prints for the figure (anim=...).</summary>
    static string Anim(string title) => Mesh(title).AnimationState.GetCurrent(0)?.Animation.Name;

    [Fact]
    public void ArrivalsMakeTheOthersLaughOrSpookAndEachFigureIdlesOrWalks() {
        Play(9, 7);
        var girl = Figure<Entity>("GirlForest");
        Game.Run(1);
        shown.Clear();
        // (a wall met on turning halts a walk, and the next reaction sets off again)
        Assert.True(Until(() => Seen("GirlForest", "idle") && Seen("GirlForest", "walk") && !girl.isWalking && (girl.x <= -3.5f || girl.x >= 4), 30));
        Assert.True(!shown["GirlForest"].Contains(null) && !shown["Dog"].Contains(null), "a figure without animation");

        Board(9, 7, 8);
        Assert.Equal("laugh", Anim("GirlForest"));
        Board(9, 7, 8, 11);
        Assert.Equal(new[] { "spook", "spook" }, new[] { Anim("GirlForest"), Anim("BoyForest") });
        // three good figures against one: the antagonist is afraid and starts no fight
        Assert.True(Until(() => Anim("Wolf") == "afraid", 5));
        Assert.False(Until(() => Log.Any(l => l.Contains("begun a Conflict")), 5));
    }

    [Fact]
    public void AnAntagonistWalksUpAttacksTheOtherFlinchesAndOneFaints() {
        Play(7, 11);
        // stopped on its way from afar, the wolf does not attack from there
        Entity girl = Figure<Entity>("GirlForest"), wolf = Figure<Entity>("Wolf");
        girl.transform.position = new Vector3(4, girl.y);
        wolf.transform.position = new Vector3(-4, wolf.y);
        Assert.False(Until(() => { if (wolf.isWalking) wolf.halt(); return Logged("Wolf attacked GirlForest"); }, 5));
        Assert.True(Until(() => Logged("Wolf won the Conflict."), 60));
        Assert.True(Logged("Wolf begun a Conflict with GirlForest") && Logged("Wolf attacked GirlForest"));
        Assert.Superset(new HashSet<string> { "walk", "attack" }, shown["Wolf"]);
        Assert.Superset(new HashSet<string> { "afraid", "flinch", "faint" }, shown["GirlForest"]);
        Assert.Equal(0, Figure<Entity>("GirlForest").health);
        Assert.True(Until(() => Anim("GirlForest") == "ko", 3));
    }

    [Fact]
    public void AnArrivingAnimalBreaksUpAFightAndAntagonistsFightEachOther() {
        Play(8, 11);
        Assert.True(Until(() => Logged("Wolf begun a Conflict with BoyForest"), 10));
        Board(8, 11, 9);
        Assert.True(Until(() => Logged("Wolf begun a Conflict with Dog"), 3));

        int from = Log.Length;
        Board(11, 15);
        Assert.True(Until(() => Logged("Wolf begun a Conflict with Spider", from) || Logged("Spider begun a Conflict with Wolf", from), 10));
        from = Log.Length;
        Assert.True(Until(() => Logged("Wolf won the Conflict.", from) || Logged("Spider won the Conflict.", from), 60));
        Assert.False(Logged("Wolf begun a Conflict with Wolf") || Logged("Spider begun a Conflict with Spider"));
    }

    [Fact]
    public void AProtagonistPlaysAnInstrumentTheOthersFaceThePlayerAndDanceAndFightsPause() {
        Play(7, 8);
        Board(7, 8, 6);
        var drum = Figure<Instrument>("Drum");
        Assert.True(Until(() => drum.isPlaying && drum.Holder != null, 5));
        var player = drum.Holder;
        var other = Figure<Entity>(player.title == "GirlForest" ? "BoyForest" : "GirlForest");
        Assert.True(Until(() => Anim(player.title) == "play" && Anim(other.title) == "dance" && other.facing == player.x < other.x, 5));

        int from = Log.Length;
        Board(7, 8, 6, 11);
        Assert.False(Until(() => !drum.isPlaying || Log.Skip(from).Any(l => l.Contains("Wolf begun a Conflict")), 8));
        Assert.True(Until(() => Anim(player.title) == "play" && Anim("Wolf") == "dance", 3));

        Board(7, 8, 11);
        Assert.False(drum.isPlaying);
        Assert.True(Until(() => Anim(other.title) != "dance" && Anim("Wolf") != "dance", 3));
        Assert.True(Until(() => Log.Skip(from).Any(l => l.Contains("Wolf begun a Conflict")), 10));
    }

    [Fact]
    public void WhenThePlayerLeavesTheNextFreeProtagonistPlaysTheInstrument() {
        Play(7, 8, 6);
        var drum = Figure<Instrument>("Drum");
        Assert.True(Until(() => drum.isPlaying && drum.Holder != null, 5));
        int next = drum.Holder.title == "GirlForest" ? 8 : 7;
        Board(next, 6);
        Assert.True(Until(() => drum.isPlaying && drum.Holder != null && drum.Holder.title == Title(next) && Anim(Title(next)) == "play", 10));

        // emptied while the drum plays, the board leaves no player behind to halt a figure at each
        // reaction: the next one walks from one side to the other
        board.SetIds(ids = new int[0]);
        Assert.True(Until(() => Figure<Bou>(Title(next)) == null && Figure<Bou>("Drum") == null, 5));
        Board(7);
        var girl = Figure<Entity>("GirlForest");
        float min = girl.x, max = girl.x;
        Assert.True(Until(() => (min = Math.Min(min, girl.x)) <= -3.5f & (max = Math.Max(max, girl.x)) >= 3.5f, 40));
    }

    [Fact]
    public void AFreeProtagonistUsesAnObjectWithItsPower() {
        Play(7);
        Board(7, 12);
        var girl = Figure<Protagonist>("GirlForest");
        Assert.Equal(Figure<BelviRen.Object>("Balloon"), girl.holding);
        Assert.True(Until(() => Anim("GirlForest") == "float" && girl.y >= 0.99f, 5));
        Board(7);
        Assert.True(Until(() => girl.inGround && girl.y < -4.5f, 10));
    }

    [Fact]
    public void AMoodChangesEveryoneAfterItsDelayAndItsRemovalRestoresTheNeutralMood() {
        Play(7, 9);
        // (an animal's laugh gives way to its own reaction in the same reaction pass)
        bool All(string mood) => Anim("GirlForest") == mood && (mood == "laugh" || Anim("Dog") == mood);
        foreach (var (id, mood) in new[] { (5, "sleep"), (2, "cold"), (1, "float"), (3, "laugh"), (16, "hide"), (17, "float") }) {
            Board(7, 9, id);
            float placed = Time.time;
            Assert.True(Until(() => All(mood), 10), Title(id));
            Assert.True(Time.time - placed >= 1, Title(id));
            Board(7, 9);
            Assert.True(Until(() => Anim("GirlForest") != mood && Anim("Dog") != mood, 5), Title(id));
        }
        int from = Log.Length;
        Board(7, 9, 11, 2);
        Assert.True(Until(() => Anim("Wolf") == "cold", 10));
        // the mood ends the wolf's fight without beginning another
        Assert.True(Log.Skip(from).Count(l => l.Contains("begun a Conflict")) <= 1);
        Board(7, 9, 11);
        Assert.True(Until(() => Anim("Wolf") != "cold", 5));
    }

    [Fact]
    public void AScenarioSwapsTheBackdropAStateSwitchesItsGroupAndTheNewestWeatherShows() {
        static float Alpha(Bou b, string group) => b.transform.Find(group).GetComponentInChildren<SpriteRenderer>().color.a;
        Play(4);
        var park = Figure<Scenario>("Park");
        Assert.Equal((1f, 0f), (Alpha(park, "0"), Alpha(park, "1")));
        Assert.True(park.GetComponent<AudioSource>().isPlaying);
        Board(4, 10);
        Assert.Equal((0f, 0f), (Alpha(park, "0"), Alpha(park, "1")));
        Assert.Equal(1f, Figure<Scenario>("Beach").GetComponentInChildren<SpriteRenderer>().color.a);
        Board(4);
        Board(4, 5);
        Assert.True(Until(() => Alpha(park, "1") > 0.95f && Alpha(park, "0") < 0.05f, 10));
        Assert.True(Until(() => Figure<BelviRen.State>("Night").GetComponent<AudioSource>().isPlaying && !park.GetComponent<AudioSource>().isPlaying, 3));

        Board(4, 5, 1);
        var rain = Figure<Weather>("Rain");
        Board(4, 5, 1, 2);
        Assert.True(Figure<Weather>("Snow").gameObject.activeSelf && !rain.gameObject.activeSelf);
        Board(4, 5, 1);
        Assert.True(rain.gameObject.activeSelf);
    }

    [Fact]
    public void EachKitsProtagonistsWearTheKitsSkin() {
        Play(7, 13);
        Assert.Equal(("Forest", "Sea"), (Mesh("GirlForest").Skeleton.Skin.Name, Mesh("GirlSea").Skeleton.Skin.Name));
    }

    [Fact]
    public void ThePointerOverASpriteFigureFadesItToHalfAndBack() {
        Play(6);
        var sprite = Figure<Instrument>("Drum").transform.Find("Sprite");
        var cam = Camera.main;
        Vector3 c = sprite.GetComponent<CircleCollider2D>().bounds.center - cam.transform.position;
        float unit = cam.orthographicSize / (Screen.height / 2f);
        Game.Do($"mouse {(int)(Screen.width / 2f + c.x / unit)} {(int)(Screen.height / 2f + c.y / unit)}");
        Assert.Equal(0.5f, sprite.GetComponent<SpriteRenderer>().color.a);
        Game.Do("mouse 0 0");
        Assert.Equal(1f, sprite.GetComponent<SpriteRenderer>().color.a);
    }

    [Fact]
    public void AHeldItemMirrorsOnlyTheXOfItsHeldOffsetWhenItsHolderFacesLeft() {
        Play(7, 6);
        var drum = Figure<Instrument>("Drum");
        Assert.True(Until(() => drum.Holder != null, 5));
        var girl = drum.Holder;
        girl.Turn(true);
        drum.FollowHolder();
        // held offset (0.3, 0.5) and the girl's offset for the drum (0.2, 0.4)
        Assert.Equal(girl.x - 0.5f, drum.x, 3);
        Assert.Equal(girl.y + 0.9f, drum.y, 3);
    }

    [Fact]
    public void AWalkEndsInTheActionSetToFollowIt() {
        Play(7);
        var girl = Figure<Entity>("GirlForest");
        // Once she has walked on her own (the stage's reactions have begun) and faces the centre,
        // nothing turns or halts her on this short walk; "angry" does not occupy her, so an idle
        // after it would replace it.
        Assert.True(Until(() => Seen("GirlForest", "walk") && !girl.occupied && !girl.isWalking && girl.facing == girl.x > 0, 20));
        girl.nextAction = "angry";
        girl.walkX(girl.x < 0 ? girl.x + 1 : girl.x - 1);
        Assert.True(girl.isWalking && Until(() => !girl.isWalking, 5));
        Assert.Equal("angry", Anim("GirlForest"));
    }
}
