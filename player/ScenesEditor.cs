// The editor scene: EditorManager's panel to try the catalog's figures by hand on Stage2, with
// Bouppeteer2 making them appear and react.
using System.IO;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using static Player.Build;

namespace Player {
    public static partial class Scenes {
        static void RegisterEditor() {
            Engine.SceneBuilders["Editor"] = Editor;
        }

        static void Editor() {
            // The catalog as the loader leaves it in persistentDataPath, else the built-in one.
            string content = Path.Combine(Application.persistentDataPath, "Belviren", "Resources");
            Global.resourcesRoot = File.Exists(Path.Combine(content, "catalog.xml")) ? content : Path.Combine(Engine.ResourcesPath, "Catalog");
            var cam = MainCamera(Color.black);
            var canvas = Canvas();
            LoadingRect(canvas);

            var stage = Add<Stage2>("Stage");
            stage.wall = LayersAndWall(stage.transform);
            stage.area = new UnityEngine.Rect(-8, -4.1f, 16, 1);
            stage.DebugLineMaterial = new Material(Shader.Find("Sprites/Default"));
            var bpt = Add<Bouppeteer2>("Bouppeteer");
            bpt.stage = stage;
            bpt.mainCamera = cam;
            bpt.wait = 0; // EditorManager reports once per key, so a figure taken off leaves at the next report
            stage.bouppeteer = bpt;

            var em = Rect("Editor", canvas, 960, 540, 1920, 1080).gameObject.AddComponent<EditorManager>();
            em.bpt = bpt;
            em.stage = stage;
            var panel = Rect("Panel", em.transform, 300, 700, 500, 600);
            em.dropdown = Drop("Figures", panel, 300, 950, _ => em.Select());
            em.dropdown.captionImage = Picture("Icon", em.dropdown.transform, 160, 950, 32, 32);
            em.identifier = Rect("Id", panel, 300, 890, 240, 40).gameObject.AddComponent<InputField>();
            em.folder = Rect("Title", panel, 300, 840, 240, 40).gameObject.AddComponent<InputField>();
            em.image = Btn("Put", panel, 300, 720, "Put", em.Put);
            Btn("Clear", panel, 300, 600, "Clear", em.Clear);
            em.reload = Btn("Reload", panel, 300, 540, "Reload", em.Reload);
            Btn("Save", panel, 300, 480, "Save", () => em.Save());
            em.errorPanel = Label("ErrorPanel", canvas, 960, 200, "", false);
            var bar = Picture("Progress", canvas, 960, 100, 600, 24);
            em.progressRect = Rect("ProgressFill", bar.transform, 960, 100, 600, 24);
            em.progressFrontBar = em.progressRect.gameObject.AddComponent<Image>();
        }
    }
}
