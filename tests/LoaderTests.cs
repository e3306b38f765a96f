using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using Xunit;

/// <summary>The loader scene (Setup): its screen controls, and fetching and loading the content.</summary>
public class LoaderTests {
    /// <summary>
    /// Passed as the condition to Game.Until, so the Ready object's state is read afresh on each
    /// poll.
    /// </summary>
    static bool Ready() => Game.Find("Ready").activeInHierarchy;
    static string Errors => Game.Find("ErrorPanel").GetComponent<Text>().text;

    [Fact]
    public void TabSettingsAndTheSecretMenuChangeTheScreen() {
        Game.Serve();
        Game.Start("Setup");
        Assert.True(Game.Until(Ready));
        // Tab swaps the Loader view for the Status view, and a second Tab swaps them back.
        Game.Do("key Tab");
        Assert.True(Game.Find("Status").activeSelf);
        Assert.False(Game.Find("Loader").activeSelf);
        Game.Do("key Tab");
        Assert.True(Game.Find("Loader").activeSelf);
        Game.Do("click SettingsButton");
        Assert.True(Game.Find("SettingsMenu").activeSelf);
        Assert.False(Game.Find("Slogan").activeSelf);
        // Return in the secret menu takes the loader off the stage; pressing Shift+T again must
        // then log no MissingReferenceException.
        Game.Do("key LeftShift+T");
        Assert.True(Game.Find("SecretMenu").activeSelf);
        Game.Do("key Return");
        Game.Do("key LeftShift+T"); // the loader is gone from the stage
        Assert.False(Game.Logged("MissingReferenceException"));
        Game.Do("key Escape");
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void EnglishRelabelsTheTouchEntryAndTheStatusLight() {
        Game.Serve();
        Game.Start("Setup");
        Assert.True(Game.Until(Ready));
        var light = Game.Find("StatusLight");
        // Mode 0 is checked as the not-connected state: a yellow light with its Portuguese label.
        Game.Do("call Setup ChangeMode 0");
        Assert.Equal(Color.yellow, light.GetComponent<Image>().color);
        Assert.Equal("Não conectado", light.GetComponentInChildren<Text>().text);
        Game.Do("click SettingsButton");
        // After EN the Ports dropdown's first option, its caption and the light's label are all in
        // English, with no mode change in between.
        Game.Do("click EN");
        Assert.Equal("Touch", Game.Find("Ports").GetComponent<Dropdown>().options[0].text);
        Assert.Equal("Touch", Game.Find("Ports/Label").GetComponent<Text>().text);
        Assert.Equal("Not connected", light.GetComponentInChildren<Text>().text);
    }

    [Fact]
    public void DownloadsOnceAndAgainWhenTheServerHasNewerContent() {
        // The server is dated 2000, and the first start has no local content, so it downloads; 37
        // assets are counted after loading.
        Game.Serve(null, "2000-01-01T00:00:00Z");
        string data = Game.Start("Setup");
        Assert.True(Game.Until(Ready));
        Assert.True(Game.Logged("File successfully downloaded"));
        Assert.Equal("", Errors);
        Assert.True(File.Exists(Path.Combine(data, "Belviren", "Resources", "catalog.xml")));
        Assert.Equal(37, CatalogLoader.assets.Count);

        // The same data folder and the same server date mean no download this time, and the asset
        // count stays at 37.
        Game.Start("Setup", data: data);
        Assert.True(Game.Until(Ready));
        Assert.False(Game.Logged("File successfully downloaded"));
        Assert.Equal(37, CatalogLoader.assets.Count);

        // Dating the server a day ahead of now makes its content newer than what was stored, so
        // the next start downloads again.
        Game.Serve(null, DateTime.UtcNow.AddDays(1).ToString("o"));
        Game.Start("Setup", data: data);
        Assert.True(Game.Until(Ready));
        Assert.True(Game.Logged("File successfully downloaded"));
    }

    [Fact]
    public void OfflineACorruptZipLeftFromBeforeShowsItsError() {
        // Only a Resources.zip that is not a zip exists, and the content host points at a port
        // where nothing answers. The error shown must therefore name Setup.DownloadFile.
        string data = Game.NewFolder("data");
        Directory.CreateDirectory(Path.Combine(data, "Belviren"));
        File.WriteAllText(Path.Combine(data, "Belviren", "Resources.zip"), "not a zip");
        Environment.SetEnvironmentVariable("UNITY_WEB_HOSTS", "content.example=http://127.0.0.1:9"); // nothing answers there
        Game.Start("Setup", data: data);
        Assert.True(Game.Until(() => Errors.Contains("@Setup.DownloadFile")));
    }

    [Fact]
    public void ABouWithoutIdShowsTheCatalogsError() {
        string broken = Game.NewFolder("broken");
        // The Bou has no id attribute, so the test expects Load to fail with a
        // NullReferenceException. The loader still reaches Ready and shows that error.
        File.WriteAllText(Path.Combine(broken, "catalog.xml"), "<Catalog><Bou kit=\"1\"><type>State</type><title>X</title><path>p</path><image>i.png</image></Bou></Catalog>");
        Game.Serve(broken);
        Game.Start("Setup");
        Assert.True(Game.Until(Ready));
        Assert.Contains("NullReferenceException@CatalogManager.Load", Errors);
    }

    [Fact]
    public void TheBuiltInCatalogLoadsWithoutThePortList() {
        string empty = Game.NewFolder("empty");
        File.WriteAllText(Path.Combine(empty, "catalog.xml"), "<Catalog/>");
        Game.Serve(empty);
        // The served catalog is empty, yet the built-in one gives 35 assets, and the Ports
        // dropdown stays hidden for this load type.
        Game.Start("Setup", Setup.LoadType.Internal);
        Assert.True(Game.Until(Ready));
        Assert.Equal(35, CatalogLoader.assets.Count); // bundles are read from the content folder only
        Assert.False(Game.Find("Ports").activeSelf);
    }

    [Fact]
    public void TheBuiltInCatalogLoadsWhenAKitsPictureIsMissing() {
        string builtIn = Engine.ResourcesPath, copy = Game.NewFolder("resources");
        foreach (string f in Directory.GetFiles(builtIn, "*", SearchOption.AllDirectories)) {
            string to = Path.Combine(copy, Path.GetRelativePath(builtIn, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        string xml = Path.Combine(copy, "Catalog", "catalog.xml");
        // The Sea kit's picture is pointed at bous/none.png, which does not exist in the copy.
        File.WriteAllText(xml, File.ReadAllText(xml).Replace("name=\"Sea\">bous/icon.png", "name=\"Sea\">bous/none.png"));
        Game.Serve();
        // The real resources path is restored in finally, so later tests see the real resources
        // even when an assert here fails.
        Engine.ResourcesPath = copy;
        try {
            Game.Start("Setup", Setup.LoadType.Internal);
            Assert.True(Game.Until(Ready));
            Assert.Equal(35, CatalogLoader.assets.Count);
        } finally { Engine.ResourcesPath = builtIn; }
    }

    [Fact]
    public void CopyBouGivesALiveFigure() {
        Game.Serve();
        Game.Start("Setup");
        Assert.True(Game.Until(Ready));
        // Id 7 is GirlForest, the figure the editor lists at index 6. The copy comes back
        // inactive, and running 0.5 after activating it lets its Spine skeleton be checked for a
        // walk animation.
        BelviRen.Bou copy = Global.Catalog.copyBou(7);
        Assert.False(copy.gameObject.activeSelf);
        copy.gameObject.SetActive(true);
        Game.Run(0.5f);
        Assert.Equal("GirlForest", copy.title);
        Assert.NotNull(copy.GetComponentInChildren<Spine.Unity.SkeletonAnimation>().Skeleton.Data.FindAnimation("walk"));
        // There is no figure with id 99, so copyBou gives null.
        Assert.Null(Global.Catalog.copyBou(99));
    }
}
