// Content server stand-in, start: dotnet run --project stubs/content [-- --port 8642 --catalog DIR --date TEXT]
int port = 8642;
string folder = null, date = null;
for (int i = 0; i < args.Length; i += 2) {
    string value = i + 1 < args.Length ? args[i + 1] : null;
    if (args[i] == "--port" && int.TryParse(value, out int p)) port = p;
    else if (args[i] == "--catalog" && value != null) folder = value;
    else if (args[i] == "--date" && value != null) date = value;
    else { Console.Error.WriteLine("Options: --port N (default 8642), --catalog DIR, --date TEXT"); return 2; }
}
// Default: src/Resources/Catalog of the repository that holds this build.
for (var d = new DirectoryInfo(AppContext.BaseDirectory); folder == null && d != null; d = d.Parent)
    if (Directory.Exists(Path.Combine(d.FullName, "src", "Resources", "Catalog"))) folder = Path.Combine(d.FullName, "src", "Resources", "Catalog");
if (folder == null || !Directory.Exists(folder)) { Console.Error.WriteLine("Catalog folder not found: " + folder); return 1; }
var server = new ContentServer();
server.Start(port, folder, date);
Console.WriteLine($"Serving {Path.GetFullPath(folder)} at http://127.0.0.1:{port}/manipulativo/ (date {server.Date})");
await Task.Delay(Timeout.Infinite);
return 0;
