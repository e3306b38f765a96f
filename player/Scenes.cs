// The start program's scenes: for each scene name that the game loads, a builder that creates its
// objects with the project's own components and sets their fields as the scene did.
using System.Collections.Generic;
using BelviRen;
using UnityEngine;
using UnityEngine.Host;
using static Player.Build;

namespace Player {
    public static partial class Scenes {
        /// <summary>Each part of this class registers its scenes in a static method named Register...</summary>
        public static void Register() {
            foreach (var m in typeof(Scenes).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
                if (m.Name.StartsWith("Register")) m.Invoke(null, null);
        }

        static void RegisterLoader() {
            Engine.SceneBuilders["Setup"] = SetupScene;
        }

        /// <summary>Global, kept across loads, with the serial listener as its child; made when a scene
        /// that needs it is the first one.</summary>
        static SerialListener2 GlobalObject() {
            if (Global._Global != null) return Global._Global.GetComponentInChildren<SerialListener2>(true);
            var g = Add<Global>("Global");
            return Listener("SerialListener", g.transform);
        }

        /// <summary>A serial listener as the scenes set it: a read waits 100 ms, so a port that never
        /// answers does not hold the frame.</summary>
        static SerialListener2 Listener(string name, Transform parent = null) {
            var seli = Add<SerialListener2>(name, parent);
            seli.timeout = 100;
            return seli;
        }

        /// <summary>The object every CatalogLoader looks up when it wakes: child 0 holds a Slider.</summary>
        static void LoadingRect(Transform canvas) {
            var r = Rect("FindLoadingRect", canvas, 960, 60, 400, 20);
            Bar("LoadingSlider", r, 960, 60);
        }

        static void SetupScene() {
            MainCamera(Color.black);
            var canvas = Canvas();
            var seli = GlobalObject();
            LoadingRect(canvas);
            var s = Add<Setup>("Setup");
            s.inputType = Program.InputType;
            s.seli = seli;
            s.colors = Themes();
            s.black = Picture("Black", canvas, 960, 540, 1920, 1080);
            s.black.color = Color.black;

            var loader = Rect("Loader", canvas, 960, 540, 1920, 1080);
            s.loaderFrame = loader.gameObject;
            s.wheel = Picture("Wheel", loader, 960, 600, 128, 128, sprite: "wheel");
            s.progressBackBar = Picture("ProgressBar", loader, 960, 420, 600, 24);
            s.progressRect = Rect("ProgressFill", s.progressBackBar.transform, 960, 420, 600, 24);
            s.progressFrontBar = s.progressRect.gameObject.AddComponent<UnityEngine.UI.Image>();
            s.checkProgress = Label("CheckProgress", loader, 960, 380, "");
            s.downloadSlider = Bar("DownloadSlider", loader, 960, 460, false);
            s.decompressImage = Picture("Decompress", loader, 960, 500, active: false, sprite: "unzip");

            var status = Rect("Status", canvas, 960, 540, 1920, 1080, false);
            s.statusFrame = status.gameObject;
            s.errorPanel = Label("ErrorPanel", status, 960, 540, "");

            var ready = Rect("Ready", canvas, 960, 300, 1920, 400, false);
            s.readyFrame = ready.gameObject;
            s.ports = Drop("Ports", ready, 960, 320, s.ChangeMode);
            s.play = Btn("Play", ready, 860, 240, "Play", () => s.SwitchScene("World4"));
            s.playBlocks = Btn("PlayBlocks", ready, 960, 180, "Blocks", () => s.SwitchScene("World4"));
            s.test = Btn("Test", ready, 1060, 240, "Test", () => s.SwitchScene("Probe2"));
            var light = Picture("StatusLight", ready, 1240, 320, 32, 32);
            Label("Text", light.transform, 1380, 320, "");
            Set(s, "statusLight", light.gameObject);
            Set(s, "readyArea", Label("ReadyArea", canvas, 960, 140, "Choose the input and press Play").gameObject);
            s.anim = Picture("Anim", canvas, 960, 760, 256, 256, false, "intro").gameObject;

            s.status = Btn("StatusButton", canvas, 1800, 1040, "Status", () => s.ShowStatus(true));
            Set(s, "settingsBtn", Btn("SettingsButton", canvas, 1800, 980, "Settings", s.OpenSettings).gameObject);
            var settings = Rect("SettingsMenu", canvas, 1700, 860, 400, 200);
            Set(s, "settingsMenu", settings.gameObject);
            var pt = Btn("PT", settings, 1640, 900, "PT", () => s.ChangeLanguage(true));
            var en = Btn("EN", settings, 1760, 900, "EN", () => s.ChangeLanguage(false));
            Set(s, "buttons", new[] { pt.gameObject, en.gameObject });
            Set(s, "buttonBorder", Picture("ButtonBorder", settings, 1640, 900, 170, 50).gameObject);
            Set(s, "slogan", Label("Slogan", canvas, 960, 980, "Play with your figures!").gameObject);
            Set(s, "secretMenu", Label("SecretMenu", canvas, 960, 860, "Secret menu", false).gameObject);
            Set(s, "interfaceTexts", new List<Setup.LanguageText> {
                new Setup.LanguageText { textName = "connected", ptText = "Conectado", ukText = "Connected" },
                new Setup.LanguageText { textName = "not connected", ptText = "Não conectado", ukText = "Not connected" },
                new Setup.LanguageText { textName = "touch", ptText = "Digital", ukText = "Touch" },
            });
        }
    }
}
