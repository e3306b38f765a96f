// The first program's scenes: Title (SetupGame), World (Bouppeteer with Stage, GridManager,
// BouConverter, ManualInserter, SerialListener, InputHandler, Recorder) and Probe (DeviceProbe).
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelviRen;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Player.Build;

namespace Player {
    public static partial class Scenes {
        static void RegisterFirst() {
            Engine.SceneBuilders["Title"] = TitleScene;
            Engine.SceneBuilders["World"] = WorldScene;
            Engine.SceneBuilders["Probe"] = ProbeScene;
        }

        static void TitleScene() {
            MainCamera(Color.black);
            var canvas = Canvas();
            var s = Add<SetupGame>("Title");
            s.scenes = new[] { "World", "Probe", "Editor" };
            s.colors = Themes();
            // A silent intro of a few seconds stands for the intro sound.
            Add<AudioSource>("Intro", s.transform).clip = AudioClip.Create("intro", 3 * 8000, 1, 8000, false);
            var anim = Add<SkeletonAnimation>("Anim", s.transform);
            anim.skeletonDataAsset = Resources.Load<SkeletonDataAsset>("Catalog/bous/spine/SkeletonData");
            anim.loop = true;
            anim.AnimationName = "idle";
            s.sceneLabel = Label("Scene", canvas, 960, 300, "", false);
            s.versionLabel = Label("Version", canvas, 1800, 40, "");
            s.instructionLabel = Label("Instructions", canvas, 960, 700, "0 : Board\n1 : Manual\n2 : Board test\n3 : Editor\n"
                + "Space : Start now\nF1 : Instructions\nEscape : Exit", false);
            s.progress = Picture("Progress", Picture("ProgressBar", canvas, 960, 200, 600, 24).transform, 960, 200, 600, 24);
        }

        /// <summary>The stage of the first program. Its figures come from the catalog as the game has
        /// it: the content the loader left in &lt;data&gt;/Belviren/Resources, else the built-in catalog;
        /// it is loaded once (Global keeps it across loads), then the scene loads again.</summary>
        static void WorldScene() {
            var cam = MainCamera(Color.black);
            var canvas = Canvas();
            if (CatalogLoader.assets == null || CatalogLoader.assets.Count == 0) {
                LoadingRect(canvas);
                if (Global._Global == null) Add<Global>("Global");
                LoadCatalog();
                return;
            }

            var b = Rect("Bouppeteer", canvas, 960, 540, 1920, 1080).gameObject.AddComponent<Bouppeteer>();
            var conv = b.gameObject.AddComponent<BouConverter>();
            foreach (BouDetails d in CatalogManager.list)
                if (CatalogLoader.assets.TryGetValue(d.id, out GameObject t))
                    conv.pairs.Add(new BouConverter.BouToBeyBou { id = d.id, bou = t.GetComponent<Bou>() });

            var grid = Rect("Details", b.transform, 960, 1000, 1920, 80, false).gameObject.AddComponent<GridManager>();
            var recording = Picture("Recording", b.transform, 1860, 1020, 48, 48, false, "rec");
            grid.grid = Rect("Slots", b.transform, 960, 940, 1600, 100, false).gameObject.AddComponent<GridLayoutGroup>();
            grid.label = Label("Port", grid.transform, 160, 1040, "");
            grid.bouConverter = conv;
            grid.slotTemplate = Picture("Slot", Go("Templates", null, false).transform, 0, 0, 96, 96).gameObject;
            Label("Id", grid.slotTemplate.transform, 0, 0, "");

            var help = Rect("Help", canvas, 300, 700, 500, 300);
            Label("Main", help, 300, 700, "");
            Label("Manual", help, 300, 700, "Choose a figure and press Put", false);
            var mi = Rect("ManualInserter", canvas, 960, 860, 600, 60, false).gameObject.AddComponent<ManualInserter>();
            mi.bouConverter = conv;
            Drop("Figures", mi.transform, 860, 860, _ => mi.Select());
            Btn("Put", mi.transform, 1100, 860, "Put", mi.Put);

            var stage = Add<Stage>("Stage");
            stage.wall = LayersAndWall(stage.transform);
            // Rows as in the later stage: protagonists at -4.1, antagonists -3.6, animals -3.1.
            stage.area = new UnityEngine.Rect(-8, -4.1f, 16, 1);
            stage.bouppeteer = b;
            stage.DebugLineMaterial = Resources.Load<Material>("Material/Unlit_Transparent");

            var rec = Add<Recorder>("Recorder");
            rec.micGO = recording.gameObject;
            recording.gameObject.AddComponent<Button>();
            Add<InputHandler>("InputHandler").bouppeteer = b;
            b.mainCamera = cam;
            b.gridManager = grid;
            b.serialListener = Add<SerialListener>("SerialListener");
            b.manualInserter = mi;
            b.stage = stage;
            b.help = help.gameObject;
            b.recorder = rec;
        }

        static async void LoadCatalog() {
            await Task.Yield(); // Global and its CatalogLoader wake when the scene is built
            string content = Application.persistentDataPath + "/Belviren/Resources/";
            if (File.Exists(content + "catalog.xml")) {
                Global.resourcesRoot = content;
                await Global.Catalog.LoadAll();
            } else {
                CatalogManager.internalCatalog = "Catalog";
                if (CatalogManager.Load("Catalog/catalog") > 0) await Global.Catalog.BuildAllCatalog();
            }
            if (CatalogLoader.assets.Count > 0) SceneManager.LoadScene(SceneManager.GetActiveScene().name);
            else foreach (string e in CatalogLoader.errors.Union(CatalogManager.errors)) Debug.LogError(e);
        }

        static void ProbeScene() {
            MainCamera(Color.black);
            var canvas = Canvas();
            var p = Add<DeviceProbe>("DeviceProbe");
            p.outputPort = Drop("Port", canvas, 960, 900, null);
            p.outputPort.gameObject.AddComponent<PortList>();
            Label("RateTitle", canvas, 760, 820, "Rate");
            p.outputRate = Label("Rate", canvas, 1060, 820, "???");
            Label("SizeTitle", canvas, 760, 760, "Size");
            p.outputSize = Label("Size", canvas, 1060, 760, "???");
            p.outputError = Label("Error", canvas, 960, 100, "");
            p.outputGrid = Rect("Grid", canvas, 960, 450, 1600, 400).gameObject.AddComponent<GridLayoutGroup>();
            p.itemFont = new Font("Arial");
            p.buttonOpen = Btn("Connect", canvas, 660, 200, "Open", p.ActionConnect);
            p.buttonUpdate = Btn("Update", canvas, 860, 200, "Update", p.ActionUpdate);
            p.buttonClose = Btn("Close", canvas, 1060, 200, "Close", p.ActionClose);
            p.buttonPlay = Btn("Play", canvas, 1260, 200, "Play", () => p.ActionPlay("World"));
            p.buttonUpdate.interactable = p.buttonClose.interactable = p.buttonPlay.interactable = false;
            Add<SwitchScene>("SwitchScene");
        }
    }
}
