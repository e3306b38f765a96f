/*
 * Exercises CatalogManager on small catalogs written into fresh folders. Load returns how many Bou
 * entries it read, and figures can then be found by id and by title, kits are listed, and Save
 * writes the catalog held in memory back to disk. Each test starts with Game.Fresh and points the
 * static Global.resourcesRoot at its own folder or file.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CatalogTests {
    [Fact]
    public void ReadsTheCatalogAndFindsABouByIdAndByTitle() {
        Game.Fresh();
        string root = Game.NewFolder("catalog");
        Global.resourcesRoot = root;
        File.WriteAllText(Path.Combine(root, "catalog.xml"), @"<Catalog>
  <Kit id=""1"" name=""Forest"">kits/forest.png</Kit>
  <Bou id=""10"" kit=""1"" version=""1""><type>Protagonist</type><title>Boy</title><path>bous/boy</path><image>icon.png</image></Bou>
  <Bou id=""11"" kit=""1"" version=""1""><type>Animal</type><title>Dog</title><path>bous/dog</path><image>icon.png</image></Bou>
</Catalog>");
        Assert.Equal(2, CatalogManager.Load("catalog.xml"));
        Assert.Equal(11, CatalogManager.getID("Dog"));
        // Dog is the second Bou read, so its order is 1; Boy, read first, would be 0.
        Assert.Equal(1, CatalogManager.getOrder("Dog"));
        Assert.Equal("Boy", CatalogManager.get(10, "title").Single().Value);
        Assert.Equal("Forest", CatalogManager.kitList.Single().name);
    }

    [Fact]
    public void SavesTheCatalogWhenTheRootNamesTheCatalogFile() {
        Game.Fresh();
        string xml = Path.Combine(Game.NewFolder("catalog"), "catalog.xml");
        // Here the root names the catalog file itself rather than its folder, so both Load() with
        // no name and Save must resolve to that file.
        Global.resourcesRoot = xml;
        File.WriteAllText(xml, "<Catalog><Bou id=\"1\"><type>State</type><title>Sun</title><path>sun</path><image>icon.png</image></Bou></Catalog>");
        Assert.Equal(1, CatalogManager.Load());
        // The file is emptied before saving, so the Sun title read back afterwards can only come
        // from the catalog held in memory.
        File.WriteAllText(xml, "<Catalog/>");
        Assert.True(CatalogManager.Save());
        Assert.Equal("Sun", XElement.Load(xml).Element("Bou").Element("title").Value);
    }
}
