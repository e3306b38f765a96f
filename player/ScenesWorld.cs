// The start program's board scenes: the board-test screen (Probe2) and the stage that reads the
// board (World4, World2: Bouppeteer3 with its Stage3, slot grid, touch UI and camera).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using static Player.Build;

namespace Player {
    public static partial class Scenes {
        static void RegisterBoard() {
            Engine.SceneBuilders["Probe2"] = Probe2Scene;
            Engine.SceneBuilders["World4"] = World4Scene;
            Engine.SceneBuilders["World2"] = World4Scene;
        }

        /// <summary>Global kept from the loader, or made (with the object its catalog loader looks up) when this scene comes first.</summary>
        static void KeptGlobal(Transform canvas) {
            if (Global._Global == null) LoadingRect(canvas);
            GlobalObject();
        }

        static void Probe2Scene() {
            MainCamera(Color.black);
            var canvas = Canvas();
            KeptGlobal(canvas);
            var p = Add<DeviceProbe2>("DeviceProbe");
            p.outputPort = Drop("Port", canvas, 960, 960, null);
            p.outputPort.gameObject.AddComponent<PortList2>();
            p.outputSize = Label("Size", canvas, 960, 880, "???");
            p.outputError = Label("Error", canvas, 960, 820, "");
            p.outputGrid = Rect("Grid", canvas, 960, 540, 1600, 400).gameObject.AddComponent<GridLayoutGroup>();
            p.itemFont = new Font("Arial");
            p.buttonRefresh = Btn("Refresh", canvas, 560, 160, "Refresh", p.UpdateList);
            p.buttonOpen = Btn("Open", canvas, 760, 160, "Open", p.ActionConnect);
            p.buttonClose = Btn("Close", canvas, 760, 160, "Close", p.ActionClose, false);
            p.buttonUpdate = Btn("Update", canvas, 960, 160, "Update", p.ActionUpdate);
            p.buttonPlay = Btn("Play", canvas, 1160, 160, "Play", () => p.ActionPlay("World2"));
            p.buttonUpdate.interactable = p.buttonPlay.interactable = false;
            p.scaler = Add<Scaler>("Scaler");
            p.scaler.component = new List<Scaler.Scalable> {
                new Scaler.Scalable { component = p.outputGrid.gameObject, size = new Vector2(160, 160) },
                new Scaler.Scalable { component = p.outputSize.gameObject, size = new Vector2(48, 0) },
            };
        }

        static void World4Scene() {
            var cam = MainCamera(BelviRen.Colors.main);
            cam.gameObject.AddComponent<CameraAspectHandler>();
            var canvas = Canvas();
            KeptGlobal(canvas);
            var stage = World4Stage();
            var seli = Listener("Serial");
            var grid = World4Grid(canvas);
            var touch = World4Touch(canvas, cam, stage);
            var screen = Picture("Screen", canvas, 960, 540, 1920, 1080, false, "screen").gameObject;
            // Made last, so that it wakes after the parts its Awake reads.
            var b = Add<Bouppeteer3>("Bouppeteer");
            b.mainCamera = cam;
            b.stage = stage;
            stage.bouppeteer = b;
            b.seli = seli;
            b.slotGrid = grid;
            b.TouchUI = touch.gameObject;
            touch.bpt = touch.GetComponentInChildren<ManualInserter2>(true).bpt = b;
            b.Screen = screen;
        }

        /// <summary>The stage: its six layers (children 0-5, tagged "Layer"), its area and the walls around it.</summary>
        static Stage3 World4Stage() {
            var stage = Add<Stage3>("Stage");
            stage.area = new UnityEngine.Rect(-8, -5, 16, 10);
            stage.wall = LayersAndWall(stage.transform);
            stage.wall.transform.position = new Vector3(0, 4, 0);
            stage.DebugLineMaterial = new Material(Shader.Find("Sprites/Default"));
            return stage;
        }

        /// <summary>The slot grid (hidden until Tab) with its port label; each slot is a picture with its id.</summary>
        static GridManager2 World4Grid(Transform canvas) {
            var rt = Rect("SlotGrid", canvas, 960, 540, 1600, 200, false);
            var g = rt.gameObject.AddComponent<GridManager2>();
            g.grid = rt.gameObject.AddComponent<GridLayoutGroup>();
            g.label = Label("PortLabel", canvas, 960, 700, "...", false);
            var template = Picture("Slot", Go("Templates", canvas, false).transform, 0, 0, 160, 160);
            Label("Text", template.transform, 0, -100, "");
            g.slotTemplate = template.gameObject;
            return g;
        }

        /// <summary>The touch UI ("Digital" input): kit buttons, the kit's items and the weather kit
        /// (the children Bouppeteer3 hides when the board is read), the storyboard and the board's slots,
        /// the closet, the voice notes and the manual inserter.</summary>
        static TouchInput World4Touch(Transform canvas, Camera cam, Stage3 stage) {
            var rt = Rect("Touch", canvas, 960, 540, 1920, 1080, false);
            rt.gameObject.AddComponent<AudioSource>();
            var t = rt.gameObject.AddComponent<TouchInput>();
            t.viewport = cam;
            t.cameraScenario = stage.transform.GetChild(0).gameObject;
            t.entities = stage.transform.GetChild(1).gameObject;
            t.black = Picture("Black", rt, 960, 540, 1920, 1080, false);
            t.black.color = Color.black;
            t.black.raycastTarget = false;
            t.emptyBou = Blank("EmptySlotSingle");
            t.emptyBou2 = Blank("EmptyBou");
            var kit = Rect("Kit", rt, 960, 1000, 1920, 120);
            Btn("Previous", kit, 80, 1000, "<", () => t.ShiftKit(-1));
            Btn("Next", kit, 1840, 1000, ">", () => t.ShiftKit(1));
            t.kitGroup = Rect("Kits", rt, 960, 1000, 1440, 120).gameObject.AddComponent<GridLayoutGroup>();
            Picture("Frame", t.kitGroup.transform, 960, 1000, 1440, 120).raycastTarget = false;
            t.kitPrefab = Btn("KitButton", Go("TouchTemplates", rt, false).transform, 960, 540, null, null).gameObject;
            t.kits = new List<Button>();
            var bous = Rect("Bous", rt, 120, 560, 120, 760);
            t.bous = new List<Image>();
            for (int i = 0; i < 8; i++) t.bous.Add(Picture("Bou" + i, bous, 120, 880 - 90 * i, 80, 80));
            t.weatherKitGroup = Rect("WeatherKits", rt, 1680, 560, 120, 400).gameObject.AddComponent<GridLayoutGroup>();
            int weather = CatalogManager.list.Count(b => b.kit == 0 && b.version == 1);
            for (int i = 0; i < weather; i++) Picture("Weather" + i, t.weatherKitGroup.transform, 1680, 760 - 100 * i, 80, 80);
            t.screenArea = Rect("StoryBoard", rt, 960, 580, 1300, 600).gameObject.AddComponent<StoryBoard>();
            var board = Rect("Board", rt, 960, 160, 1600, 120);
            t.board = new List<Image>();
            for (int i = 0; i < 8; i++) {
                int slot = i;
                var s = Picture("Slot" + i, board, 260 + 200 * i, 160, 160, 100);
                s.sprite = t.emptyBou;
                Btn("Remove", s.transform, 320 + 200 * i, 200, "x", () => t.EmptySlot(slot), false);
                t.board.Add(s);
            }
            t.closeButton = Btn("EmptyAll", rt, 1840, 160, "Empty", t.EmptyAllSlots).gameObject;
            Btn("Shuffle", rt, 1840, 280, "Shuffle", t.Shuffle);
            Btn("ClosetButton", rt, 1840, 400, "Closet", t.ClosetBtt);
            t.dragMe = Picture("DragMe", rt, 960, 540, 100, 100, false);
            t.dragMe.raycastTarget = false;
            World4Closet(t, rt);
            World4Voice(t, rt);
            var manual = Rect("Manual", rt, 1500, 60, 500, 60).gameObject.AddComponent<ManualInserter2>();
            Drop("Figures", manual.transform, 1400, 60, _ => manual.Select());
            Btn("Put", manual.transform, 1620, 60, "Put", manual.Put);
            return t;
        }

        /// <summary>The closet: the kit's two protagonists, the centre picture (on the layer the drop
        /// looks for) and one clothes option per country (kit).</summary>
        static void World4Closet(TouchInput t, Transform touch) {
            var closet = Rect("Closet", touch, 960, 580, 1300, 600, false);
            t.closetPanel = closet.gameObject;
            t.closetChars = Rect("Characters", closet, 560, 580, 200, 500).gameObject;
            for (int i = 0; i < 2; i++) {
                int who = i;
                Picture("Picture", Btn(i == 0 ? "Girl" : "Boy", t.closetChars.transform, 560, 700 - 240 * i, null, () => t.ClosetSetSelectedChar(who)).transform, 560, 700 - 240 * i, 160, 160);
            }
            Engine.DefineLayer("ClosetCenterImage", 8);
            t.closetChar = Picture("CenterImage", closet, 960, 580, 300, 400);
            t.closetChar.gameObject.layer = 8;
            t.centerImages = Enumerable.Range(0, 8 * 16).Select(i => Blank("Center" + i)).ToList();
            int countries = CatalogManager.kitList.Count(k => k.name != "Weather");
            t.closetOptions = Enumerable.Range(0, countries).Select(i => Picture("Option" + i, closet, 1360, 760 - 120 * i, 100, 100, false)).ToList();
            t.boysClothIcons = Enumerable.Range(0, countries).Select(i => Blank("BoyClothes" + i)).ToList();
            t.girlsClothIcons = Enumerable.Range(0, countries).Select(i => Blank("GirlClothes" + i)).ToList();
        }

        /// <summary>Voice notes: the microphone button with its Recorder, the naming panel, the play
        /// button and the recordings panel (a template row with its play and remove buttons).</summary>
        static void World4Voice(TouchInput t, Transform touch) {
            var r = Add<Recorder>("Recorder", touch);
            t.recorderGO = r.gameObject;
            r.touchInputScript = t;
            r.micEmpty = Blank("MicEmpty");
            r.micRec = Blank("MicRec");
            r.micGO = Btn("Mic", touch, 1840, 640, null, r.Teste).gameObject;
            r.micGO.GetComponent<Image>().sprite = r.micEmpty;
            t.RecorderRecImage = Picture("RecImage", touch, 1840, 740, 48, 48, false, "rec");
            var play = Btn("PlayVoice", touch, 1840, 520, "Play", t.PlayAudios);
            t.playVoiceBtt = play.gameObject;
            t.playBttn = play;
            Btn("AudiosButton", touch, 1840, 880, "Audios", t.ShowAudios);
            var audios = Rect("Audios", touch, 1400, 580, 500, 600);
            t.audioContainer = t.curAudioPanel = r.audioPanel = audios.gameObject;
            t.panel = Rect("List", audios, 1400, 620, 500, 500).gameObject;
            var row = Rect("Row", t.panel.transform, 1400, 820, 500, 60);
            Btn("PlayButton", row, 1200, 820, null, null);
            Btn("RemoveButton", row, 1600, 820, null, null);
            Label("Text", row, 1400, 820, "");
            Btn("Folder", audios, 1300, 320, "Folder", t.OpenRecFolder);
            Btn("Close", audios, 1500, 320, "Close", t.ClosePanel);
            var rec = Rect("RecPanel", touch, 960, 580, 600, 300, false);
            r.recPanel = rec.gameObject;
            r.curInputField = Rect("Name", rec, 960, 620, 400, 40).gameObject.AddComponent<InputField>();
            r.curInputField.onEndEdit.AddListener(r.InputText);
            r.savedText = Label("SavedText", rec, 960, 560, "").gameObject;
            Btn("Save", rec, 960, 480, "Save", r.Save);
        }
    }
}
