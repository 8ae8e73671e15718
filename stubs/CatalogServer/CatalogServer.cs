// Stand-in for Stencil's catalog server (which can't be had here): a small working replacement that
// serves one catalog folder on 127.0.0.1. It holds no access key of its own: it accepts only the codes
// that its starter passes to it, each bound to the first device that uses it.
//   mono CatalogServer.exe <folder> <port> <code> [<code> …]
// The folder holds catalog.json (the shape of Stencil's Catalog) and the files it names; the server fills
// in their size and sha256. Problem reports (/api/diag) are appended to diag.log in the folder.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stencil.Stubs;

public sealed class CatalogServer : IDisposable
{
    readonly string _folder;
    readonly HashSet<string> _codes;
    readonly Dictionary<string, string> _devices = new();   // код → устройство
    readonly HttpListener _listener = new();
    public string Url { get; }

    public CatalogServer(string folder, int port, IEnumerable<string> codes)
    {
        _folder = Path.GetFullPath(folder);
        _codes = new HashSet<string>(codes.Select(c => c.Trim().ToUpperInvariant()));
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public static void Main(string[] args)
    {
        using var server = new CatalogServer(args[0], int.Parse(args[1]), args.Skip(2));
        Console.WriteLine("catalog server on " + server.Url);
        Thread.Sleep(Timeout.Infinite);
    }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var (req, resp) = (ctx.Request, ctx.Response);
        try
        {
            var path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
            var error = Check(req, path == "/api/device/move");
            if (error != null) Json(resp, error == "device_required" ? 400 : 403, new JsonObject { ["error"] = error });
            else if (path == "/api/catalog" && req.HttpMethod == "GET") Json(resp, 200, Catalog());
            else if (path == "/api/device/move" && req.HttpMethod == "POST") Json(resp, 200, new JsonObject { ["ok"] = true });
            else if (path == "/api/diag" && req.HttpMethod == "POST")
            {
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                lock (_devices) File.AppendAllText(Path.Combine(_folder, "diag.log"), reader.ReadToEnd() + "\n");
                Json(resp, 200, new JsonObject { ["ok"] = true });
            }
            else if (path.StartsWith("/files/") && req.HttpMethod == "GET") SendFile(req, resp, path.Substring("/files/".Length));
            else Json(resp, 404, new JsonObject());
        }
        catch (Exception e) when (e is IOException or HttpListenerException) { }
        finally { try { resp.Close(); } catch (Exception) { } }
    }

    /// <summary>Ключ и устройство: null — пускаем. Перенос привязывает ключ к тому, кто просит.</summary>
    string? Check(HttpListenerRequest req, bool move)
    {
        var device = req.Headers["X-Stencil-Device"];
        if (string.IsNullOrEmpty(device)) return "device_required";
        var code = (req.Headers["X-Lab-Code"] ?? "").Trim().ToUpperInvariant();
        if (!_codes.Contains(code)) return "code_invalid";
        lock (_devices)
        {
            if (move || !_devices.ContainsKey(code)) _devices[code] = device!;
            return _devices[code] == device ? null : "device_limit";
        }
    }

    /// <summary>catalog.json с размером и sha256 каждого названного в нём файла.</summary>
    JsonObject Catalog()
    {
        var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(_folder, "catalog.json")))!.AsObject();
        void Fill(JsonObject? o, string file, string size, string sha)
        {
            if (o?[file]?.GetValue<string>() is not { } rel || Local(rel) is not { } local || !File.Exists(local)) return;
            o[size] = new FileInfo(local).Length;
            using var f = File.OpenRead(local);
            using var hash = SHA256.Create();
            o[sha] = string.Concat(hash.ComputeHash(f).Select(b => b.ToString("x2")));
        }
        foreach (var item in catalog["items"]?.AsArray() ?? [])
        {
            Fill(item?.AsObject(), "file", "size", "sha256");
            Fill(item?.AsObject(), "fileEn", "sizeEn", "sha256En");
        }
        Fill(catalog["launcher"] as JsonObject, "file", "size", "sha256");
        Fill(catalog["pult"] as JsonObject, "file", "size", "sha256");
        return catalog;
    }

    string? Local(string rel)
    {
        var full = Path.GetFullPath(Path.Combine(_folder, rel));
        return full.StartsWith(_folder + Path.DirectorySeparatorChar) ? full : null;
    }

    void SendFile(HttpListenerRequest req, HttpListenerResponse resp, string rel)
    {
        if (Local(rel) is not { } local || !File.Exists(local)) { Json(resp, 404, new JsonObject()); return; }
        using var f = File.OpenRead(local);
        long from = 0;
        var range = req.Headers["Range"];
        if (range != null && range.StartsWith("bytes=") && long.TryParse(range.Substring("bytes=".Length).TrimEnd('-'), out from))
        {
            // A range that starts at or past the end cannot be served, as in HTTP.
            if (from >= f.Length) { Json(resp, 416, new JsonObject()); return; }
            resp.StatusCode = 206;
            resp.AddHeader("Content-Range", $"bytes {from}-{f.Length - 1}/{f.Length}");
        }
        else from = 0;
        f.Position = from;
        resp.ContentType = "application/octet-stream";
        resp.ContentLength64 = f.Length - from;
        f.CopyTo(resp.OutputStream);
    }

    static void Json(HttpListenerResponse resp, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        resp.StatusCode = status;
        resp.ContentType = "application/json";
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose() => _listener.Close();
}
