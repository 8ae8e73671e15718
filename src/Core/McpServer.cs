/*
 * Exposes one tool-call delegate (tool name plus arguments in, AgentResult out) to MCP clients
 * over three transports: newline-delimited JSON-RPC on a stream pair, a per-user named pipe, and a
 * loopback HTTP endpoint guarded by a bearer token. McpServer.Handle turns a single JSON-RPC
 * request into a reply object, and both the stream loop and the HTTP server use it. AgentPipe
 * works in pairs: a process running Serve executes calls, and a short-lived client process uses
 * Call to forward one call to it, starting the host if nobody is listening. McpHttp keeps its
 * listener and cancellation source in static fields, so Start and Stop share that state.
 * ConnectServer registers the HTTP endpoint with the claude command-line tool on a remote host
 * over SSH after it sets up port forwards.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stencil.Core;

/// <summary>
/// MCP-сервер stdio (JSON-RPC, по сообщению в строке). Запросы обрабатываются параллельно,
/// ответы пишутся в выход по одному.
/// </summary>
internal static class McpServer
{
    /// <summary>
    /// Supported protocol versions, newest first. Handle echoes a client's requested version when
    /// it is in this list and otherwise answers with the first entry.
    /// </summary>
    private static readonly string[] Versions = ["2025-06-18", "2025-03-26", "2024-11-05"];

    public static readonly JsonSerializerOptions Wire = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static async Task Run(Stream input, Stream output, Func<string, JsonObject, Task<AgentResult>> call)
    {
        var reader = new StreamReader(input, new UTF8Encoding(false));
        // ответы приходят из разных потоков — запись под замком, чтобы строки не перемешались
        var gate = new SemaphoreSlim(1, 1);
        // Serialization happens before taking the lock, so only the write and flush are serialized
        // and one slow encoder cannot hold up the others.
        async Task Send(JsonObject msg)
        {
            var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString(Wire) + "\n");
            await gate.WaitAsync();
            try { await output.WriteAsync(bytes); await output.FlushAsync(); }
            finally { gate.Release(); }
        }
        // незавершённые ответы дожидаемся перед выходом
        var pending = new List<Task>();
        // Reads until end of input; each non-empty line must hold exactly one JSON message.
        while (await reader.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonObject? req;
            // A line that is valid JSON but not an object ends up as null here and is then dropped
            // silently; only malformed JSON gets the -32700 reply, with a null id because none
            // could be read.
            try { req = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { await Send(Error(null, -32700, "parse error")); continue; }
            // A message lacking either method or id is treated as a notification and gets no reply
            // at all.
            if (req is null || req["method"] is null || req["id"] is null) continue; // уведомление
            // Each request runs on the thread pool so a slow tool call does not block reading
            // later lines; replies may therefore go out in a different order, and the client
            // matches them by id.
            pending.Add(Task.Run(async () => await Send(await Handle(req, call))));
            // Pruning finished tasks keeps the list from growing over a long session.
            pending.RemoveAll(t => t.IsCompleted);
        }
        // Waiting here ensures every reply still in flight is written before Run returns.
        await Task.WhenAll(pending);
    }

    public static async Task<JsonObject> Handle(JsonObject req, Func<string, JsonObject, Task<AgentResult>> call)
    {
        // The id is cloned because a JsonNode that already belongs to req cannot be attached to
        // the reply object as well.
        var id = req["id"]?.DeepClone();
        var method = (string?)req["method"];
        var p = req["params"] as JsonObject;
        try
        {
            switch (method)
            {
                case "initialize":
                    // Example: if the client asks for the last listed version, it gets that
                    // version back; if it asks for a version not in the list, it gets the first
                    // entry.
                    var v = (string?)p?["protocolVersion"];
                    return Result(id, new JsonObject
                    {
                        ["protocolVersion"] = Versions.Contains(v) ? v : Versions[0],
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                        ["serverInfo"] = new JsonObject { ["name"] = "stencil", ["title"] = "Stencil", ["version"] = Env.AppVersion.ToString() },
                        ["instructions"] = AgentTools.Instructions,
                    });
                case "ping":
                    return Result(id, new JsonObject());
                case "tools/list":
                    return Result(id, new JsonObject { ["tools"] = AgentTools.ToolList() });
                case "tools/call":
                    // A failing tool is reported inside a normal result with isError set. Only
                    // exceptions turn into JSON-RPC errors, through the catch below.
                    var result = await call((string?)p?["name"]!, (p?["arguments"] as JsonObject)!);
                    return Result(id, new JsonObject
                    {
                        ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = result.Text } },
                        ["isError"] = result.IsError,
                    });
                // Any method without a case gets -32601 with the method name included in the
                // message.
                default:
                    return Error(id, -32601, "method not found: " + method);
            }
        }
        catch (Exception x) { Log.Write($"mcp {method}: {x.Message}"); return Error(id, -32603, x.Message); }
    }

    private static JsonObject Result(JsonNode? id, JsonObject result) => new()
    { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
    private static JsonObject Error(JsonNode? id, int code, string message) => new()
    { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}

/// <summary>
/// Мост Claude → живой Revit. Вызовы инструментов идут по именованному каналу текущей учётки
/// и выполняются в том Stencil, который его слушает.
/// </summary>
internal static class AgentPipe
{
    /// <summary>Одна учётка — один канал; из имени учётки остаются только буквы и цифры.</summary>
    public static string Name => "Stencil.Agent." + new string(Environment.UserName.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Each loop pass creates one listener, hands its connection to a background task and
    /// immediately creates the next listener, so several calls can be in progress at once.
    /// </summary>
    public static async Task Serve(Func<string, JsonObject, Task<AgentResult>> call, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = CreateServer();
            // Cancellation while waiting disposes the unconnected pipe and ends Serve.
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
            catch (IOException x)
            {
                Log.Write("канал Claude: " + x.Message);
                await pipe.DisposeAsync();
                // The one-second pause keeps a repeating pipe error from turning into a busy loop.
                await Task.Delay(1000, ct);
                continue;
            }
            // следующий слушатель — до ответа: пока этот считается и пишет, Claude может уже
            // открывать новый запрос и иначе видел бы отказ
            _ = Task.Run(async () =>
            {
                // Each connection carries exactly one request line and one reply line and is then
                // disposed.
                using var _ = pipe;
                try
                {
                    // leaveOpen is set because the pipe is disposed by the using above, not
                    // by the reader.
                    var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                    // If the client closes without sending anything, the request is an empty
                    // object.
                    var line = await reader.ReadLineAsync(ct) ?? "{}";
                    var req = JsonNode.Parse(line) as JsonObject ?? new JsonObject();
                    // The request names its tool under "tool" and its arguments under "args",
                    // which matches what Call sends.
                    var result = await call((string?)req["tool"]!, (req["args"] as JsonObject)!);
                    var bytes = Encoding.UTF8.GetBytes(
                        new JsonObject { ["text"] = result.Text, ["isError"] = result.IsError }.ToJsonString(McpServer.Wire) + "\n");
                    await pipe.WriteAsync(bytes, ct);
                    await pipe.FlushAsync(ct);
                }
                catch (Exception x) when (x is IOException or JsonException or OperationCanceledException)
                {
                    // Only I/O, JSON and cancellation errors are caught and logged here; the
                    // listener loop keeps running either way.
                    Log.Write("канал Claude: " + x.Message);
                }
            }, ct);
        }
    }

    /// <summary>
    /// Канал — только для своей учётки: на Windows ACL с единственным правилом для текущего
    /// пользователя, на остальных системах — <see cref="PipeOptions.CurrentUserOnly"/>.
    /// </summary>
    private static NamedPipeServerStream CreateServer()
    {
        if (OperatingSystem.IsWindows())
        {
            var me = System.Security.Principal.WindowsIdentity.GetCurrent().User!;
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(me,
                System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            // MaxAllowedServerInstances lets several instances with the same name exist at once,
            // which Serve needs because it creates the next listener before the current one
            // finishes.
            return NamedPipeServerStreamAcl.Create(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }
        return new NamedPipeServerStream(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
    }

    /// <summary>
    /// Клиент (сторона Claude): открыть канал и передать вызов; если Stencil не отвечает —
    /// запустить его и ждать до 40 секунд.
    /// </summary>
    public static async Task<AgentResult> Call(string tool, JsonObject? args, Action startHost)
    {
        // started ensures startHost is invoked at most once per call, on the first failed connect.
        var started = false;
        // The 40-second deadline counts from the start of Call, not from when the host was
        // launched.
        var until = DateTime.UtcNow.AddSeconds(40);
        while (true)
        {
            var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut,
                OperatingSystem.IsWindows() ? PipeOptions.Asynchronous : PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // The first attempt waits 1.5 seconds. Once the host has been started, each attempt
            // waits one second and failures pause another 0.5 seconds, so polling repeats until
            // the deadline.
            try { await pipe.ConnectAsync(started ? 1000 : 1500); }
            catch (Exception x) when (x is TimeoutException or IOException)
            {
                await pipe.DisposeAsync();
                if (!started) { startHost(); started = true; }
                // Past the deadline the caller gets a localized "starting" message flagged as an
                // error instead of an exception.
                if (DateTime.UtcNow > until) return new(L.T("mcp.starting"), true);
                await Task.Delay(500);
                continue;
            }
            try
            {
                // Arguments are cloned because they may already belong to another JSON tree and
                // cannot be added to this one directly.
                var line = new JsonObject { ["tool"] = tool, ["args"] = args?.DeepClone() }.ToJsonString(McpServer.Wire) + "\n";
                var bytes = Encoding.UTF8.GetBytes(line);
                await pipe.WriteAsync(bytes);
                await pipe.FlushAsync();
                var answer = await new StreamReader(pipe, new UTF8Encoding(false)).ReadLineAsync();
                // A pipe that closes without a reply gets the same localized error as a timeout.
                if (answer is null) return new(L.T("mcp.starting"), true);
                var reply = JsonNode.Parse(answer);
                // A reply without text yields an empty string, and isError is true only when it is
                // present and true.
                return new((string?)reply?["text"] ?? "", (bool?)reply?["isError"] == true);
            }
            finally { await pipe.DisposeAsync(); }
        }
    }
}

/// <summary>
/// MCP по loopback-HTTP (Streamable HTTP): слушает только 127.0.0.1, каждый запрос — с
/// bearer-токеном; на сервер с Claude порты пробрасываются по SSH.
/// </summary>
internal static class McpHttp
{
    /// <summary>
    /// Loopback port for the HTTP listener. The same value is used to compute the remote forwarded
    /// port in ConnectServer.
    /// </summary>
    public static int Port { get; set; } = 48885;
    private static TcpListener? _listener;
    private static CancellationTokenSource? _cts;
    /// <summary>
    /// Shell prefix that sets C to the first claude executable found on PATH or in a few fixed
    /// locations, and exits with code 3 and a message on stderr if none is found.
    /// </summary>
    private const string FindClaude = "C=$(command -v claude 2>/dev/null || ls $HOME/.local/bin/claude $HOME/.claude/local/claude /usr/local/bin/claude 2>/dev/null | head -n1); [ -n \"$C\" ] || { echo 'claude не найден' >&2; exit 3; };";
    private static string TokenFile => Path.Combine(Env.AppDir, "mcp-token.txt");

    /// <summary>Секрет для bearer-заголовка: хранится в файле, при первом обращении создаётся.</summary>
    public static string Token
    {
        get
        {
            // The stored token is trimmed so a trailing newline added by hand does not break the
            // header comparison.
            if (File.Exists(TokenFile)) return File.ReadAllText(TokenFile).Trim();
            Directory.CreateDirectory(Env.AppDir);
            // 24 random bytes give a 48-character lowercase hex token.
            var t = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            File.WriteAllText(TokenFile, t);
            return t;
        }
    }

    /// <summary>
    /// True between a successful Start and Stop. A failed bind leaves it false.
    /// </summary>
    public static bool Running => _listener is not null;

    /// <summary>Запускает слушатель на loopback-порту; если он уже запущен, ничего не делает.</summary>
    public static void Start(Func<string, JsonObject, Task<AgentResult>> call)
    {
        if (_listener is not null) return;
        // Binding to IPAddress.Loopback means only local processes, or SSH forwards ending on this
        // machine, can connect.
        try { _listener = new TcpListener(IPAddress.Loopback, Port); _listener.Start(); }
        catch (SocketException x) { Log.Write($"MCP по сети: порт {Port} занят — {x.Message}"); _listener = null; return; }
        _cts = new();
        // The token is read once at start; the file is not checked again while the listener runs.
        var token = Token;
        var ct = _cts.Token;
        Log.Write($"MCP по сети: 127.0.0.1:{Port}");
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                // Stop cancels the token and stops the listener, and any exception from accept
                // then ends the loop.
                try { client = await _listener.AcceptTcpClientAsync(ct); }
                catch (Exception) { break; }
                _ = Task.Run(() => Serve(client, token, call, ct));
            }
        });
    }

    public static void Stop()
    {
        // After Stop, _listener is null again, so a later Start can bind anew.
        _cts?.Cancel();
        try { _listener?.Stop(); } catch (SocketException) { }
        _listener = null;
    }

    /// <summary>
    /// Serves one TCP connection as HTTP/1.1 keep-alive: each loop pass reads a header block, reads
    /// exactly Content-Length body bytes, and writes one response.
    /// </summary>
    private static async Task Serve(TcpClient client, string token,
        Func<string, JsonObject, Task<AgentResult>> call, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                var s = client.GetStream();
                while (!ct.IsCancellationRequested)
                {
                    var head = await ReadHead(s, ct);
                    if (head is null) return;
                    var lines = head.Split("\r\n");
                    var requestLine = lines[0].Split(' ');
                    // A request line without at least a method and a path closes the connection.
                    if (requestLine.Length < 2) return;
                    var headers = lines.Skip(1).Where(l => l.Contains(':')).ToDictionary(
                        l => l[..l.IndexOf(':')].Trim().ToLowerInvariant(), l => l[(l.IndexOf(':') + 1)..].Trim());
                    // A missing or unparsable Content-Length counts as zero, so no body is read.
                    var len = int.TryParse(headers.GetValueOrDefault("content-length"), out var contentLength) ? contentLength : 0;
                    // A negative length leaves no boundary for the next request, so the connection closes.
                    if (len < 0) { await Respond(s, 400, null); return; }
                    // Without the token the body is read through a small buffer and dropped, so
                    // nothing is allocated for it.
                    var authorized = headers.GetValueOrDefault("authorization") == "Bearer " + token;
                    // Example: an unauthorized request with length 10000 gets a 4096-byte buffer.
                    // Each read starts at offset 0 and takes at most 4096 bytes, so the body is
                    // consumed in chunks of 4096, 4096 and 1808 bytes and then discarded.
                    var body = new byte[authorized ? len : Math.Min(len, 4096)];
                    var read = 0;
                    while (read < len)
                    {
                        var at = authorized ? read : 0;
                        var got = await s.ReadAsync(body.AsMemory(at, Math.Min(len - read, body.Length - at)), ct);
                        // A connection that closes mid-body ends without a response.
                        if (got == 0) return;
                        read += got;
                    }
                    // The query string is ignored when the path is matched.
                    var path = requestLine[1].Split('?')[0];
                    if (!authorized)
                        await Respond(s, 401, null);
                    else if (requestLine[0] != "POST" || path != "/mcp")
                        await Respond(s, requestLine[0] == "GET" && path == "/mcp" ? 405 : 404, null);
                    else
                    {
                        JsonNode? msg;
                        try { msg = JsonNode.Parse(Encoding.UTF8.GetString(body)); }
                        catch (JsonException) { await Respond(s, 400, null); continue; }
                        if (msg is JsonObject { } request && request["id"] is not null && request["method"] is not null)
                            await Respond(s, 200, (await McpServer.Handle(request, call))!.ToJsonString(McpServer.Wire));
                        else
                            await Respond(s, 202, null); // нотификация — без тела
                    }
                    // The connection closes after the response only when the client sent
                    // Connection: close; otherwise the loop waits for another request.
                    if (headers.GetValueOrDefault("connection")?.Equals("close", StringComparison.OrdinalIgnoreCase) == true) return;
                }
            }
            catch (Exception x) when (x is IOException or SocketException or OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the blank line is consumed, which leaves the body
    /// in the stream for Serve. Returns the header without the trailing CR LF CR LF (bytes 13, 10,
    /// 13, 10).
    /// </summary>
    private static async Task<string?> ReadHead(NetworkStream s, CancellationToken ct)
    {
        var buf = new List<byte>();
        var one = new byte[1];
        while (buf.Count < 16384)
        {
            // End of stream before any byte returns null. Otherwise the partial header is returned
            // as if it were complete.
            if (await s.ReadAsync(one, ct) == 0) return buf.Count == 0 ? null : Encoding.ASCII.GetString(buf.ToArray());
            buf.Add(one[0]);
            var n = buf.Count;
            if (n >= 4 && buf[n - 4] == 13 && buf[n - 3] == 10 && buf[n - 2] == 13 && buf[n - 1] == 10)
                return Encoding.ASCII.GetString(buf.ToArray(), 0, n - 4);
        }
        // A header block of 16384 bytes or more with no terminator returns null, and Serve closes
        // the connection.
        return null;
    }

    private static async Task Respond(NetworkStream s, int code, string? json)
    {
        var body = json is null ? [] : Encoding.UTF8.GetBytes(json);
        // Codes not in the table are labeled "Not Found"; Serve only uses 404 beyond the listed
        // codes.
        var status = code switch { 200 => "OK", 202 => "Accepted", 400 => "Bad Request", 401 => "Unauthorized", 405 => "Method Not Allowed", _ => "Not Found" };
        // Content-Length is always sent, even when it is zero, so the client knows where the
        // response ends on a kept-alive connection.
        var head = $"HTTP/1.1 {code} {status}\r\nContent-Length: {body.Length}\r\n" +
                   (json is null ? "" : "Content-Type: application/json\r\n") + "\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (body.Length > 0) await s.WriteAsync(body);
        await s.FlushAsync();
    }

    /// <summary>Какие порты Stencil пробрасывает на сервер: MCP, 48884 и порты Adobe.</summary>
    public static IEnumerable<int> ForwardedPorts =>
        new[] { Port, Diagnostics.BridgePort }.Concat(Setup.AdobePorts.Values);

    /// <summary>
    /// Returns null on success or an error message to show. run can be replaced, and otherwise runs
    /// a script on the host over SSH.
    /// </summary>
    public static async Task<string?> ConnectServer(string host, Func<string, Task<(int Code, string Out, string Err)>>? run = null)
    {
        run ??= script => SshTarget.Ssh(host, script);
        // A slot is reserved for this host, and its number shifts every remote port and picks the
        // MCP server name.
        var (slot, error) = await ServerSlots.Acquire(host, Token, Port, run);
        if (slot is not { } s) return error;
        // пробросы поднимаем до claude mcp add
        foreach (var p in ForwardedPorts)
            Diagnostics.AddForward(host, p, ServerSlots.RemotePort(p, s));
        var name = ServerSlots.McpName(s);
        var remote = ServerSlots.RemotePort(Port, s);
        // The script runs the probe against the remote MCP port and continues only if it prints
        // 000 or 200. Anything else prints port-taken and exits with code 0, so that case is
        // detected from stdout below rather than from the exit code.
        var script = "c=$(" + ServerSlots.Probe(Token, remote.ToString()) +
                     "); [ \"$c\" = 000 ] || [ \"$c\" = 200 ] || { echo port-taken; exit 0; }; " + FindClaude +
                     $" \"$C\" mcp remove --scope user {name} >/dev/null 2>&1; " +
                     $"\"$C\" mcp add --scope user --transport http {name} http://127.0.0.1:{remote}/mcp " +
                     $"--header 'Authorization: Bearer {Token}'";
        var (code, o, e) = await run(script);
        // On failure the last non-empty stderr line is reported, or "ssh" with the exit code if
        // stderr is empty.
        if (code != 0) return (e ?? "").Trim().Split('\n').LastOrDefault(l => l.Length > 0) ?? "ssh " + code;
        if ((o ?? "").Contains("port-taken"))
        {
            Log.Write($"MCP Stencil: порт {remote} на сервере {host} занят чужим Stencil");
            return L.T("mcp.portTaken", remote);
        }
        // The logged range runs from the remote port of the lowest forwarded port to that of the
        // highest, for this slot.
        Log.Write($"MCP Stencil прописан в Claude на сервере {host} как {name} (слот {s}, порты сервера {ServerSlots.RemotePort(ForwardedPorts.Min(), s)}–{ServerSlots.RemotePort(ForwardedPorts.Max(), s)})");
        return null;
    }

    public static async Task<string?> DisconnectServer(string host)
    {
        // The name comes from the slot already recorded for this host, so it matches what
        // ConnectServer registered.
        var name = ServerSlots.McpName(ServerSlots.Known(host));
        var (code, _, e) = await SshTarget.Ssh(host, FindClaude + $" \"$C\" mcp remove --scope user {name}");
        Log.Write($"MCP Stencil убран из Claude на сервере {host}" + (code == 0 ? "" : ": " + e.Trim()));
        // Returns null on success, otherwise the trimmed stderr text.
        return code == 0 ? null : e.Trim();
    }
}
