/*
 * Sends authenticated GET and POST requests to a configurable server and turns network failures
 * and non-success responses into ApiException carrying a short kind string and a display message.
 * Request builds each message with the code and device headers, and Send runs it on one shared
 * HttpClient with an optional per-call timeout and maps errors. On top of these sit a diagnostics
 * post, a device move, a catalog fetch, and a resumable download that writes to a .part file and
 * checks its size and SHA-256 before moving it over dest.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stencil.Core;

/// <summary>
/// Ошибка API, которую можно показать человеку как есть.
/// Kind — машинный код, по нему владелец кнопки понимает, что делать:
/// offline / device_required / code_invalid / code_expired / too_many_attempts /
/// device_limit / move_too_soon / server.
/// </summary>
internal class ApiException(string kind, string message, string? boosty = null) : Exception(message)
{
    /// <summary>
    /// The kind comes from the server's "error" field, or "offline" or "server" when the failure is
    /// local.
    /// </summary>
    public string Kind { get; } = kind;
    public string? Boosty { get; } = boosty;
    /// <summary>
    /// Set only by Send, from the server's "moveAfter" field; it is null for every other error.
    /// </summary>
    public string? MoveAfter { get; init; }
}

/// <summary>Клиент сервера: каталог и скачивание бинарников.</summary>
internal class Api(string server, string code)
{
    /// <summary>
    /// One static client serves every Api instance. Recycling pooled connections every five minutes
    /// lets long-running processes pick up DNS changes.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        Proxy = new StencilProxy(HttpClient.DefaultProxy),
    })
    {
        // Per-call limits come from Send's timeout argument; Download passes none, so only the
        // caller's token stops a transfer.
        Timeout = Timeout.InfiniteTimeSpan, // на файл передачи регулируются сами
    };

    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    readonly string _server = server.TrimEnd('/');
    readonly string _code = code;

    /// <summary>
    /// Every request starts as GET; POST callers change Method afterwards, so the headers stay the
    /// same for all endpoints.
    /// </summary>
    HttpRequestMessage Request(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _server + path);
        req.Headers.Add("X-Lab-Code", _code);
        req.Headers.Add("X-Stencil-Device", Env.DeviceId);
        req.Headers.UserAgent.ParseAdd($"Stencil/{Env.AppVersion}");
        return req;
    }

    static async Task<HttpResponseMessage> Send(
        HttpRequestMessage req, HttpCompletionOption opt, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The linked source lets the optional timeout cancel the call without cancelling the
        // caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } t) cts.CancelAfter(t);
        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, opt, cts.Token);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new ApiException("offline", L.T("api.offline"));
        }

        if (resp.IsSuccessStatusCode) return resp;

        // These defaults remain when the body is not JSON or lacks these fields, so a plain-text
        // 500 still ends up as kind "server".
        string? kind = "server", boosty = null, moveAfter = null;
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("error", out var e)) kind = e.GetString();
            if (doc.RootElement.TryGetProperty("boosty", out var b)) boosty = b.GetString();
            if (doc.RootElement.TryGetProperty("moveAfter", out var m)) moveAfter = m.GetString();
        }
        catch { }

        resp.Dispose();
        string msg = kind switch
        {
            "code_invalid" => L.T("api.code_invalid"),
            "code_expired" => L.T("api.code_expired"),
            "too_many_attempts" => L.T("api.too_many"),
            "device_limit" => L.T("api.device_limit"),
            "move_too_soon" => L.T("api.move_too_soon",
                DateTime.TryParse(moveAfter, out var at) ? at.ToString("d") : moveAfter),
            "device_required" => L.T("api.device_required"),
            _ => L.T("api.status", (int)resp.StatusCode),
        };
        // An unrecognised kind keeps the server's string but gets the generic status message, for
        // example the number 403.
        throw new ApiException(kind!, msg, boosty) { MoveAfter = moveAfter };
    }

    /// <summary>Подкинуть в лог сервера строчку-другую — что сбили или не собралось.</summary>
    public async Task PostDiag(string text, CancellationToken ct = default)
    {
        var req = Request("/api/diag");
        req.Method = HttpMethod.Post;
        req.Content = new StringContent(
            JsonSerializer.Serialize(new { appVersion = Env.AppVersion.ToString(), text }),
            Encoding.UTF8, "application/json");
        // A success response has no payload to read; reaching the end without an exception is the
        // result.
        using var resp = await Send(req, HttpCompletionOption.ResponseContentRead, ct, TimeSpan.FromSeconds(15));
    }

    /// <summary>Освободить однодевайсный ключ.</summary>
    public async Task MoveDevice(CancellationToken ct = default)
    {
        var req = Request("/api/device/move");
        req.Method = HttpMethod.Post;
        using var resp = await Send(req, HttpCompletionOption.ResponseContentRead, ct, TimeSpan.FromSeconds(20));
    }

    public async Task<Catalog> GetCatalog(CancellationToken ct = default)
    {
        using var resp = await Send(Request("/api/catalog"), HttpCompletionOption.ResponseContentRead, ct, TimeSpan.FromSeconds(20));
        var text = await resp.Content.ReadAsStringAsync(ct);
        // Deserialize returns null for a literal JSON null body, which is reported as an empty
        // response.
        return JsonSerializer.Deserialize<Catalog>(text, Json)
               ?? throw new ApiException("server", L.T("api.empty"));
    }

    /// <summary>
    /// Качает файл во временный рядом с dest, докачивает недокачанное через Range,
    /// проверяет размер и sha256, атомарно ставит на место. Возвращает путь dest.
    /// progress — 0..1 от размера файла.
    /// </summary>
    public async Task<string> Download(
        string file, long size, string sha256, string dest, IProgress<double>? progress, CancellationToken ct)
    {
        // Уже есть готовый и целый — второй раз не качаем.
        if (File.Exists(dest) && new FileInfo(dest).Length == size
            && await Sha256(dest, ct) == sha256)
            return dest;

        var part = dest + ".part";
        // The length of any leftover .part file becomes the offset to resume from.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A leftover part as large as the expected size or larger leaves no range to ask for, so it
        // is discarded and the download starts over.
        if (have >= size) { File.Delete(part); have = 0; }

        // Each path segment is escaped on its own so slashes stay separators; "a b/c.bin" becomes
        // "a%20b/c.bin".
        var req = Request("/files/" + string.Join('/', file.Split('/').Select(Uri.EscapeDataString)));
        // With have = 1000 the header is "bytes=1000-", which asks for everything from that offset
        // onward.
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);

        using (var resp = await Send(req, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            // A server that ignores Range answers 200 with the whole file, so have drops to 0 and
            // the file opens with Create, which truncates it, instead of Append.
            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;

            using var src = await resp.Content.ReadAsStreamAsync(ct);
            using var dst = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);

            var buf = new byte[64 * 1024];
            long done = have;
            var last = DateTime.MinValue;
            // Обрыв сети посреди чтения — это ошибка связи, а не порча файла.
            try
            {
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    // Progress is reported at most about every 120 ms. When size is 0 the report
                    // is 0 rather than a division by zero.
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 120)
                    {
                        last = DateTime.UtcNow;
                        progress?.Report(size > 0 ? (double)done / size : 0);
                    }
                }
            }
            catch (IOException) when (!ct.IsCancellationRequested)
            {
                throw new ApiException("offline", L.T("api.broken_link"));
            }
        }

        progress?.Report(1);

        // The size check comes first so a wrong length skips hashing. The expected sha256 must be
        // lowercase hex to match Sha256's output.
        if (new FileInfo(part).Length != size || await Sha256(part, ct) != sha256)
        {
            File.Delete(part);
            throw new ApiException("server", L.T("api.corrupt"));
        }

        // The rename comes after verification, so dest only ever holds a file that passed both
        // checks.
        File.Move(part, dest, overwrite: true);
        return dest;
    }

    public static async Task<string> Sha256(string path, CancellationToken ct = default)
    {
        // ReadWrite sharing lets the file be hashed while another handle still has it open.
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, useAsync: true);
        var hash = await SHA256.HashDataAsync(f, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
