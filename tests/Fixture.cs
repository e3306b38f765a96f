using System.IO;

/// <summary>Shared test state: the catalog's root is resolved once per process by the game, so
/// every test that loads a catalog writes it into the same folder.</summary>
static class Fixture {
    static string root;
    public static string CatalogRoot() {
        if (root == null) {
            root = Path.Combine(Path.GetTempPath(), "belviren-tests-" + System.Environment.ProcessId);
            Directory.CreateDirectory(root);
            Global.resourcesRoot = root;
        }
        return root;
    }
}
