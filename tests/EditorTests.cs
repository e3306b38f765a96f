/*
 * Drives the Editor scene through Game.Do commands (select, click, key) and waits on conditions
 * with Game.Until. The checks cover four things: the figure list mirrors CatalogManager.list, and
 * Put, Backspace, Return and Clear take figures on and off the Entity object. Reload and Save keep
 * the catalog intact, and two figures fight until one wins. Tests that read the log first redirect
 * Logger to a file under Application.persistentDataPath, and only lines written after that are
 * searched.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using Xunit;

public class EditorTests {
    /// <summary>
    /// The dropdown is looked up on every read, so after a reload it follows whatever object the
    /// scene holds then.
    /// </summary>
    static Dropdown Figures => Game.Find("Figures").GetComponent<Dropdown>();
    /// <summary>
    /// Titles come back in child order under Entity, which the assertions compare with the order
    /// the figures were put.
    /// </summary>
    static string[] OnStage => Game.Find("Entity").GetComponentsInChildren<BelviRen.Bou>().Select(b => b.title).ToArray();

    static void Started(string data = null) {
        Game.Start("Editor", data: data);
        // The scene counts as ready once the figure list has options; if it is still empty when
        // Game.Until gives up at 120, the assert fails.
        Assert.True(Game.Until(() => Figures.options.Count > 0, 120));
    }

    /// <summary>The catalog as the loader leaves it: the built-in one under data/Belviren/Resources.</summary>
    static string Content() {
        // Copies the built-in catalog so that its relative paths land under
        // data/Belviren/Resources; for example Catalog/catalog.xml becomes
        // data/Belviren/Resources/catalog.xml.
        string data = Game.NewFolder("data"), src = Path.Combine(Engine.ResourcesPath, "Catalog");
        foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) {
            string to = Path.Combine(data, "Belviren", "Resources", Path.GetRelativePath(src, f));
            // File.Copy does not create folders, so each target folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        return data;
    }

    [Fact]
    public void ListsEveryFigureWithIdTitleAndPictureAndTabTogglesThePanel() {
        Started();
        Assert.Equal(CatalogManager.list.Select(b => b.title), Figures.options.Select(o => o.text));
        Assert.All(Figures.options, o => Assert.NotNull(o.image));
        // Index 8 is the ninth entry of the built-in catalog; its id field shows 9 and its title
        // Dog, and the Put image shows the same sprite as the option.
        Game.Do("select Figures 8");
        Assert.Equal("9", Game.Find("Id").GetComponent<InputField>().text);
        Assert.Equal("Dog", Game.Find("Title").GetComponent<InputField>().text);
        Assert.Equal(Figures.options[8].image, Game.Find("Put").GetComponent<Image>().sprite);
        Assert.Equal("", Game.Find("ErrorPanel").GetComponent<Text>().text);
        // The first Tab hides both the panel and the scenario area, and the second Tab brings both
        // back.
        Game.Do("key Tab");
        Assert.False(Game.Find("Panel").activeInHierarchy);
        Assert.False(Game.Find("ScenarioArea").activeInHierarchy);
        Game.Do("key Tab");
        Assert.True(Game.Find("Panel").activeInHierarchy && Game.Find("ScenarioArea").activeInHierarchy);
    }

    [Fact]
    public void PutBackspaceReturnAndClearTakeFiguresOnAndOff() {
        Started();
        string log = Path.Combine(Application.persistentDataPath, "log.txt");
        Logger.target(log);
        // Options 6, 8 and 10 are GirlForest, Dog and Wolf, each put in turn, so the stage and the
        // log list them in that order.
        foreach (int i in new[] { 6, 8, 10 }) { Game.Do("select Figures " + i); Game.Do("click Put"); }
        Game.Run(1);
        Assert.Equal(new[] { "GirlForest", "Dog", "Wolf" }, OnStage);
        // Log lines have a prefix before " : ", so only the part after it is compared.
        Assert.Equal(new[] { "GirlForest added.", "Dog added.", "Wolf added." }, File.ReadLines(log).Where(l => l.EndsWith(" added.")).Select(l => l.Split(" : ")[1]));
        // After two Backspaces only GirlForest remains, which shows that each press removes the
        // figure put most recently: first Wolf, then Dog.
        Game.Do("key Backspace");
        Game.Run(0.3f);
        Game.Do("key Backspace");
        Assert.True(Game.Until(() => OnStage.Length == 1, 3));
        Assert.Equal(new[] { "GirlForest" }, OnStage);
        Game.Do("key Return");
        Assert.True(Game.Until(() => OnStage.Length == 0, 3));
        // The dropdown still holds option 10 from before, so Put brings Wolf back after Return has
        // emptied the stage.
        Game.Do("click Put");
        Assert.Equal(new[] { "Wolf" }, OnStage);
        Game.Do("click Clear");
        Assert.True(Game.Until(() => OnStage.Length == 0, 3));

        // Return while a drum plays leaves no player behind to halt the next figure at each
        // reaction: it walks from one side to the other.
        foreach (int i in new[] { 6, 5 }) { Game.Do("select Figures " + i); Game.Do("click Put"); }
        Assert.True(Game.Until(() => UnityEngine.Object.FindObjectOfType<BelviRen.Instrument>().isPlaying, 5));
        Game.Do("key Return");
        Assert.True(Game.Until(() => UnityEngine.Object.FindObjectOfType<BelviRen.Bou>() == null, 3));
        Game.Do("select Figures 6");
        Game.Do("click Put");
        var girl = UnityEngine.Object.FindObjectOfType<BelviRen.Entity>();
        float min = girl.x, max = girl.x;
        // The single & makes both min and max update on every poll. With && the max would stop
        // being tracked while the girl had not yet reached -3.5.
        Assert.True(Game.Until(() => (min = System.Math.Min(min, girl.x)) <= -3.5f & (max = System.Math.Max(max, girl.x)) >= 3.5f, 30));
    }

    [Fact]
    public void ReloadsTwiceWithoutErrorsAndSaveRewritesTheCatalog() {
        // The scene loads from a copied data folder, so Save has a catalog.xml of its own to
        // overwrite.
        string data = Content(), xml = Path.Combine(data, "Belviren", "Resources", "catalog.xml");
        Started(data);
        string[] titles = Figures.options.Select(o => o.text).ToArray();
        for (int i = 0; i < 2; i++) {
            Game.Do("click Reload");
            Assert.True(Game.Until(() => Figures.options.Count > 0, 120));
            Assert.Equal(titles, Figures.options.Select(o => o.text));
            Assert.Equal("", Game.Find("ErrorPanel").GetComponent<Text>().text);
        }
        // The catalog file is emptied before Save, so the titles read back, in dropdown order,
        // must come from the loaded catalog.
        File.WriteAllText(xml, "<Catalog/>");
        Game.Do("click Save");
        Assert.Equal(titles, XElement.Load(xml).Elements("Bou").Select(b => b.Element("title").Value));
    }

    [Fact]
    public void AFightEndsWithItsWinner() {
        Started();
        string log = Path.Combine(Application.persistentDataPath, "log.txt");
        Logger.target(log);
        // Begun returns 0 until the log file exists and then counts every line announcing the
        // Wolf–GirlForest conflict.
        int Begun() => File.Exists(log) ? File.ReadLines(log).Count(l => l.EndsWith("Wolf begun a Conflict with GirlForest")) : 0;
        foreach (int i in new[] { 6, 10 }) { Game.Do("select Figures " + i); Game.Do("click Put"); }
        Assert.True(Game.Until(() => Begun() == 1, 10));
        // Clear ends the fight: the next two begin their own.
        Game.Do("click Clear");
        foreach (int i in new[] { 6, 10 }) { Game.Do("select Figures " + i); Game.Do("click Put"); }
        // A count of 2 means a new conflict started after Clear rather than the old one carrying
        // on; the last check allows up to 40 for a winner.
        Assert.True(Game.Until(() => Begun() == 2, 10));
        Assert.True(Game.Until(() => File.ReadAllText(log).Contains("won the Conflict."), 40));
    }
}
