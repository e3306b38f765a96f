/*
 * Drives the game end to end through Game's scripted commands. xUnit builds a fresh instance for
 * each test, so every test starts from the constructor's path: serve, start, wait for Ready, press
 * Return, then keep the TouchInput component. Tests act through "call Touch ..." commands, clicks,
 * mouse moves and keys. They check two sides: the sprites in the touch component's lists, and the
 * titles of the figures under Stage. Shows polls, because a figure may appear some frames after a
 * drop, while the sprite checks read state right after the command.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using Xunit;

/// <summary>World4 with the "Digital" input: kits, drag and drop, closet, voice notes, manual insert.</summary>
public class TouchTests {
    /// <summary>
    /// Every test reads and commands this component; the constructor sets it once the chosen entry
    /// has been applied.
    /// </summary>
    TouchInput touch;

    /// <summary>World4 as a person reaches it: the loader fetches the sample content from the content
    /// server, "Digital" (the first entry) is chosen and Return pressed.</summary>
    public TouchTests() {
        Game.Serve();
        Game.Start("Setup");
        Game.Until(() => Game.Find("Ready").activeInHierarchy);
        Game.Do("key Return");
        Game.Run(0.2f);
        // Each test starts from the empty portName that the first entry leaves.
        Assert.Equal("", BelviRen.Settings.portName);
        touch = Game.Find("Touch").GetComponent<TouchInput>();
    }

    /// <summary>
    /// Titles are sorted and joined with single spaces, so expected strings are written
    /// alphabetically, e.g. "Butterflies GirlForest". An empty stage gives "".
    /// </summary>
    static string Figures() => string.Join(" ", Game.Find("Stage").GetComponentsInChildren<BelviRen.Bou>().Select(b => b.title).OrderBy(t => t));
    /// <summary>
    /// Polls with a limit of 5 and returns whether the match came, so callers wrap it in
    /// Assert.True.
    /// </summary>
    static bool Shows(string figures) => Game.Until(() => Figures() == figures, 5);
    static Sprite Sprite(int id) => Global.Catalog.getSprite(id);
    /// <summary>
    /// Board sprites in slot order; an empty slot shows touch.emptyBou.
    /// </summary>
    Sprite[] Board() => touch.board.Select(i => i.sprite).ToArray();
    /// <summary>
    /// StartDrag takes an item index, the mouse move places the pointer, Drop names the target
    /// slot, and StopDrag ends the drag. The default slot of -1 skips Drop, so the release lands
    /// wherever the pointer is.
    /// </summary>
    void Drag(int from, string to, int slot = -1) {
        Game.Do("call Touch StartDrag " + from);
        Game.Do("mouse " + to);
        if (slot >= 0) Game.Do("call Touch Drop " + slot);
        Game.Do("call Touch StopDrag");
    }
    /// <summary>
    /// The tests use "900 600" as a point on the storyboard.
    /// </summary>
    void OnStoryboard(int from) => Drag(from, "900 600");

    [Fact]
    public void KitsShowTheirItemsPageAndShuffle() {
        Assert.Equal(8, touch.kits.Count);
        Assert.Equal(Sprite(touch.kitBous[100][0].id), touch.bous[0].sprite);
        // With kit 2 the first six items show catalog sprites 10 to 15 and the seventh shows
        // emptyBou2. The button at index 1 is disabled and the one at index 0 is enabled.
        Game.Do("call Touch SetKit 2");
        Assert.Equal(new[] { 10, 11, 12, 13, 14, 15 }.Select(Sprite).Append(touch.emptyBou2).ToArray(), touch.bous.Take(7).Select(b => b.sprite));
        Assert.False(touch.kits[1].interactable);
        Assert.True(touch.kits[0].interactable);
        Game.Do("call Touch ShiftKit 1");
        // After ShiftKit 1 no kit button is interactable, and ShiftKit -1 enables button 0 again.
        Assert.All(touch.kits, k => Assert.False(k.interactable));
        Game.Do("call Touch ShiftKit -1");
        Assert.True(touch.kits[0].interactable);
        Game.Do("call Touch ShiftKit 1");
        Game.Do("click Shuffle");
        // The shuffled kit takes each position from a random kit, so its 4th and 5th are protagonists.
        var picks = touch.kitBous[100];
        Assert.Equal(5, picks.Count);
        Assert.All(picks.Skip(3), b => Assert.Equal("Protagonist", b.type));
        // The first five items show the sprites of the shuffled picks, in the same order.
        Assert.Equal(picks.Select(b => Sprite(b.id)), touch.bous.Take(5).Select(b => b.sprite));
    }

    [Fact]
    public void ADragFromAnEmptySlotChangesNothing() {
        Drag(13, "900 600");
        Game.Do("call Touch SetKit 1");
        Drag(3, "460 160", 1);
        Assert.True(Shows("GirlForest"));
        Game.Do("call Touch SetKit 2");
        Drag(13, "900 600"); // after a drop from the kit
        Game.Do("mouse 460 160");
        Drag(11, "460 160"); // a tap on slot 1
        Drag(13, "900 600"); // after a tap
        // Waits so that a late figure spawn would show before the exact checks below.
        Game.Run(0.5f);
        Assert.Equal("GirlForest", Figures());
        // Slot 0 is empty and slot 1 holds sprite 7, from the kit item dropped there.
        Assert.Equal(new[] { touch.emptyBou, Sprite(7) }, Board().Take(2));
        Assert.All(Board().Skip(2), s => Assert.Equal(touch.emptyBou, s));
        Assert.False(Game.Logged("Exception"));
    }

    [Fact]
    public void DraggedItemsGoOnTheBoardAndStageAndComeOffAgain() {
        Game.Do("call Touch SetKit 1");
        OnStoryboard(3);
        Assert.True(Shows("GirlForest"));
        Assert.Equal(Sprite(7), touch.board[0].sprite);
        // The item that went to the board is dimmed to half alpha.
        Assert.Equal(0.5f, touch.bous[3].color.a);
        Assert.True(Game.Find("EmptyAll").activeSelf);
        Drag(22, "460 160", 1); // a weather item dropped on slot 1
        Assert.True(Shows("Butterflies GirlForest"));
        Assert.Equal(Sprite(3), touch.board[1].sprite);
        Drag(20, "460 160", 1); // refused: slot 1 is taken
        Drag(0, "1660 160", 7); // the park on the last slot, and off again
        Assert.True(Shows("Butterflies GirlForest Park"));
        Game.Do("click Slot7/Remove");
        Assert.True(Shows("Butterflies GirlForest"));
        Drag(11, "860 160", 3); // dragged off the board, onto an empty slot
        Assert.True(Shows("GirlForest"));
        Assert.Equal(touch.emptyBou, touch.board[3].sprite);
        OnStoryboard(22);
        Assert.True(Shows("Butterflies GirlForest"));
        Game.Do("mouse 460 160");
        Drag(11, "900 600"); // and onto the storyboard
        Assert.True(Shows("GirlForest"));
        Game.Do("click Slot0/Remove");
        Assert.True(Shows(""));
        Assert.All(Board(), s => Assert.Equal(touch.emptyBou, s));
        Assert.False(Game.Find("EmptyAll").activeSelf);

        // Six items from kit 1 and three from kit 2 give eight titles on the stage, because the
        // beach is refused.
        foreach (int i in new[] { 0, 1, 2, 3, 4, 5 }) OnStoryboard(i);
        Game.Do("call Touch SetKit 2");
        foreach (int i in new[] { 0, 1, 2 }) OnStoryboard(i); // the beach is refused while the park is on
        Assert.True(Shows("Balloon BoyForest Dog Drum GirlForest Night Park Wolf"));
        Game.Do("click EmptyAll");
        Assert.True(Shows(""));
        Assert.All(Board(), s => Assert.Equal(touch.emptyBou, s));
        // EmptyAll clears the sprites and also sets every slot id to 0.
        Assert.All(touch.slots, id => Assert.Equal(0, id));
        Assert.False(Game.Logged("Exception"));
    }

    [Fact]
    public void TheClosetChangesTheSkinOfTheLiveFigure() {
        Game.Do("call Touch SetKit 1");
        OnStoryboard(3);
        Assert.True(Shows("GirlForest"));
        // The same SkeletonAnimation reference is kept, so the later checks show the skin changed
        // on this component and not on a replacement.
        var skan = Game.Find("GirlForest(Clone)").GetComponentInChildren<Spine.Unity.SkeletonAnimation>();
        Assert.Equal("Forest", skan.Skeleton.Skin.Name);
        Game.Do("click ClosetButton");
        Assert.True(Game.Find("Closet").activeSelf);
        // Selects character 0, drags closet item 1 and releases it over the centre picture.
        Game.Do("call Touch ClosetSetSelectedChar 0");
        Game.Do("call Touch ClosetStartDrag 1");
        Game.Do("mouse 960 580"); // over the centre picture
        Game.Do("call Touch ClosetStopDrag 1");
        Assert.Equal("Sea", skan.Skeleton.Skin.Name);
        // The catalog reports the new skin for protagonist 7 as well.
        Assert.Equal("Sea", Global.Catalog.GetProtagonistSkinName(7));
        // The reload made a new animation state: the figure's own handlers (the end of an action) are on it.
        var complete = typeof(Spine.AnimationState).GetField("Complete", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert.NotNull(complete.GetValue(skan.AnimationState));
    }

    [Fact]
    public void VoiceNotesAreSavedListedPlayedAndDeleted() {
        var recorder = Game.Find("Recorder").GetComponent<Recorder>();
        // The counter is read before recording, so the numbered name and the later decrement are
        // checked against it.
        int next = recorder.emptyAudio;
        string folder = Path.Combine(Application.persistentDataPath, "Recordings");
        Game.Do("click Mic");
        Game.Run(1);
        Game.Do("click Mic");
        Game.Do("type Name hello");
        Game.Do("click Save");
        Game.Do("click Mic");
        Game.Run(1);
        Game.Do("click Mic");
        Game.Do("click Save"); // no name: numbered
        Assert.Equal(next + 1, recorder.emptyAudio);
        string[] files = Directory.GetFiles(folder).Select(Path.GetFileNameWithoutExtension).ToArray();
        Assert.Equal(2, files.Length);
        // The named note keeps its typed name and the unnamed one uses "MBB" plus the counter,
        // each followed by an underscore suffix.
        string hello = files.Single(f => f.StartsWith("hello_")), numbered = files.Single(f => f.StartsWith("MBB" + next + "_"));
        byte[] wav = File.ReadAllBytes(Path.Combine(folder, hello + ".wav"));
        // In the standard WAV layout, bytes 0-3 read RIFF, bytes 8-11 read WAVE, and bytes 24-27
        // hold the sample rate, here 48000.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(wav, 8, 4));
        Assert.Equal(48000, BitConverter.ToInt32(wav, 24));

        Game.Do("click AudiosButton");
        // The list shows the named note as saved and the numbered one with "_1" appended.
        Assert.Equal(new[] { hello, numbered + "_1" }, Game.Find("List").GetComponentsInChildren<Text>().Select(t => t.text));
        Game.Do("click 0/PlayButton");
        Assert.True(Game.Until(() => touch.GetComponent<AudioSource>().isPlaying, 5));
        // Removing the second entry deletes its file and returns emptyAudio to next.
        Game.Do("click 1/RemoveButton");
        Assert.Equal(new[] { hello }, Directory.GetFiles(folder).Select(Path.GetFileNameWithoutExtension));
        Assert.Equal(next, recorder.emptyAudio);
        Assert.Single(Game.Find("List").GetComponentsInChildren<Text>());
    }

    [Fact]
    public void ManualPutMakesTheFigureAppearAndTabSwapsTheTouchUiAndTheStage() {
        var figures = Game.Find("Figures").GetComponent<Dropdown>();
        // The index is found from the option text, so the test does not depend on the dropdown's
        // order.
        Game.Do("select Figures " + figures.options.FindIndex(o => o.text == "Wolf"));
        Game.Do("click Put");
        Assert.True(Shows("Wolf"));
        // Each Tab swaps which of the touch UI and Screen is active.
        Game.Do("key Tab");
        Assert.False(touch.gameObject.activeSelf);
        Assert.True(Game.Find("Screen").activeSelf);
        Game.Do("key Tab");
        Assert.True(touch.gameObject.activeSelf);
        Assert.False(Game.Find("Screen").activeSelf);
    }
}
