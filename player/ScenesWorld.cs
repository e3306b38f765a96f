// The start program's board scenes: the board-test screen (Probe2) and the stage that reads the
// board (World4, World2: Bouppeteer3 with its Stage3, slot grid, touch UI and camera).
using System.Collections.Generic;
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
            var seli = Add<SerialListener2>("Serial");
            var grid = World4Grid(canvas);
            var touch = World4Touch(canvas);
            var screen = Picture("Screen", canvas, 960, 540, 1920, 1080, false, "screen").gameObject;
            // Made last, so that it wakes after the parts its Awake reads.
            var b = Add<Bouppeteer3>("Bouppeteer");
            b.mainCamera = cam;
            b.stage = stage;
            stage.bouppeteer = b;
            b.seli = seli;
            b.slotGrid = grid;
            b.TouchUI = touch;
            b.Screen = screen;
        }

        /// <summary>The stage: its six layers (children 0-5, tagged "Layer"), its area and the walls around it.</summary>
        static Stage3 World4Stage() {
            var stage = Add<Stage3>("Stage");
            stage.area = new UnityEngine.Rect(-8, -5, 16, 10);
            foreach (string layer in new[] { "Scenario", "Entity", "Item", "SceneryFront", "Weather", "State" })
                Go(layer, stage.transform).tag = "Layer";
            stage.wall = Go("Wall", null);
            stage.wall.transform.position = new Vector3(0, 4, 0);
            for (int i = 0; i < 4; i++) stage.wall.AddComponent<BoxCollider2D>();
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

        /// <summary>The touch UI, with the children Bouppeteer3 hides when the board is read.</summary>
        static GameObject World4Touch(Transform canvas) {
            var touch = Rect("Touch", canvas, 960, 540, 1920, 1080, false);
            foreach (string part in new[] { "Bous", "Kit", "Kits", "WeatherKits" }) Rect(part, touch, 960, 540);
            return touch.gameObject;
        }
    }
}
