// Content server stand-in: answers the game's two content requests (the catalog date and
// Resources.zip) over HTTP on 127.0.0.1; everything else is 404.
using System.IO.Compression;
using System.Net;
using System.Text;

public class ContentServer {
    HttpListener listener;
    byte[] zip, date;

    /// <summary>The date text served (by default the newest write time among the folder's files, in UTC).</summary>
    public string Date { get; private set; }

    /// <summary>Zips folder in memory under a top-level "Resources/" and starts listening on 127.0.0.1:port.</summary>
    public void Start(int port, string folder, string date = null) {
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        DateTime newest = files.Max(File.GetLastWriteTimeUtc);
        // Whole even seconds (what a zip entry holds); the entries carry this time, so an unpacked
        // catalog.xml is never older than the date served and is not downloaded again.
        newest = new DateTime(newest.Ticks - newest.Ticks % (2 * TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        Date = date ?? newest.ToString("yyyy-MM-ddTHH:mm:ssZ");
        this.date = Encoding.UTF8.GetBytes(Date);
        using (var ms = new MemoryStream()) {
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create)) {
                foreach (string file in files) {
                    var entry = archive.CreateEntry("Resources/" + Path.GetRelativePath(folder, file).Replace('\\', '/'));
                    entry.LastWriteTime = newest.ToLocalTime();
                    using var s = entry.Open();
                    s.Write(File.ReadAllBytes(file));
                }
            }
            zip = ms.ToArray();
        }
        listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Served on the thread pool, whatever context or scheduler the caller runs in.
        _ = Task.Run(() => Serve(listener));
    }

    public void Stop() {
        listener?.Close();
        listener = null;
    }

    async Task Serve(HttpListener l) {
        while (l.IsListening) {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync(); } catch { return; }
            string path = ctx.Request.Url.AbsolutePath;
            byte[] body = path == "/manipulativo/Adm/catalogName.txt" ? date : path == "/manipulativo/Resources/Resources.zip" ? zip : null;
            var res = ctx.Response;
            Console.WriteLine($"{ctx.Request.HttpMethod} {path} {(body == null ? 404 : 200)}");
            try {
                if (body == null) res.StatusCode = 404;
                else {
                    res.ContentType = body == zip ? "application/zip" : "text/plain";
                    res.ContentLength64 = body.Length;
                    await res.OutputStream.WriteAsync(body);
                }
                res.Close();
            } catch (Exception) { res.Abort(); }
        }
    }
}
