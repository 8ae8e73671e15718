/*
 * Tests the agent tools three ways: through a child Stencil.exe started with mcp and fed JSON-RPC
 * lines on stdin, through AgentTools called directly on a Controller, and through McpHttp on
 * loopback. Two more check ClaudeConnect's edits of the Claude Code, Claude Desktop and Codex
 * config files and the line protocol of McpServer.Run.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stencil.Tests;

/// <summary>MCP for agents: stdio through the agent pipe, loopback HTTP, and the clients' config files.</summary>
public class McpTests
{
    /// <summary>
    /// Builds one tools/call line; the $$$ raw string makes {{{…}}} the interpolation holes, so the
    /// JSON's own braces stay literal.
    /// </summary>
    static string Call(int id, string tool, string args = "{}") =>
        $$$"""{"jsonrpc":"2.0","id":{{{id}}},"method":"tools/call","params":{"name":"{{{tool}}}","arguments":{{{args}}}}}""";

    /// <summary>
    /// Picks the one output line containing "id":N followed by a comma; the comma keeps id 1 from
    /// matching a line with id 10 or 12.
    /// </summary>
    static JsonObject Answer(List<string> lines, int id) => (JsonObject)JsonNode.Parse(lines.Single(l => l.Contains($"\"id\":{id},")))!;
    /// <summary>
    /// Reads the text of the first content block of a tool result.
    /// </summary>
    static string Text(JsonObject answer) => (string)answer["result"]!["content"]![0]!["text"]!;

    [Fact]
    public void Mcp_start_passes_tool_calls_to_a_Stencil_it_starts()
    {
        using var shop = new Shop();
        shop.Item("helper", 1, new() { ["SKILL.md"] = "# Helper\n" }, hidden: true);
        shop.Item("writer", 1, new() { ["SKILL.md"] = "# Writer\n" }, requires: ["helper"]);
        var home = TestHome.Fresh("mcp-host");
        var dir = TestHome.Install(home, TestHome.Exe);
        // state.json signs the child in with the server and key and turns autoUpdate off.
        File.WriteAllText(Path.Combine(dir, "state.json"), new JsonObject { ["server"] = shop.Url, ["code"] = Shop.Code, ["autoUpdate"] = false }.ToJsonString());
        try
        {
            using var p = TestHome.Start(Path.Combine(dir, "Stencil.exe"), home, "mcp", redirect: true);
            p.StandardInput.WriteLine(Call(1, "stencil_status"));
            p.StandardInput.WriteLine(Call(2, "stencil_install", """{"ids":["writer"]}"""));
            // Closing stdin ends the input, so ReadToEnd returns once the child has answered both
            // calls and closed its output.
            p.StandardInput.Close();
            var lines = p.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Length > 0).ToList();
            Assert.Contains("\"state\":\"ok\"", Text(Answer(lines, 1)));
            var installed = JsonNode.Parse(Text(Answer(lines, 2)))!["installed"]!.AsArray();
            // Installing writer reports helper too, since writer requires it, and the skill lands
            // in the home's .claude/skills folder.
            Assert.Equal(["helper", "writer"], installed.Select(i => (string)i!["id"]!).OrderBy(i => i));
            Assert.True(File.Exists(Path.Combine(home, ".claude", "skills", "writer", "SKILL.md")));
        }
        finally { TestHome.Kill(home); }
    }

    [Fact]
    public async Task Agent_tools_answer_and_refuse_what_they_must()
    {
        using var shop = new Shop();
        shop.Item("helper", 1, new() { ["SKILL.md"] = "# Helper\n" }, hidden: true);
        shop.Item("writer", 1, new() { ["SKILL.md"] = "# Writer\n" }, requires: ["helper"]);
        var ctl = shop.Open();
        string? opened = null;
        // The open callback records the id it gets, or an empty string for null, so stencil_open
        // can be checked below.
        var tools = new AgentTools(ctl, id => opened = id ?? "");
        Task<AgentResult> Tool(string name, string args = "{}") => tools.Call(name, (JsonObject)JsonNode.Parse(args)!);
        Assert.Contains("\"state\":\"none\"", (await Tool("stencil_status")).Text);
        // Before a key is set, status reports none and stencil_catalog answers the no_key text
        // flagged as an error.
        Assert.Equal((L.T("mcp.no_key"), true), ((await Tool("stencil_catalog")).Text, (await Tool("stencil_catalog")).IsError));
        Assert.True(await ctl.SetCode(Shop.Code));
        var catalog = (await Tool("stencil_catalog")).Text;
        Assert.Contains("\"id\":\"writer\"", catalog);
        // The hidden helper is not listed as an item of its own, and stencil_info refuses it as it
        // refuses an unknown id.
        Assert.DoesNotContain("helper\",\"title", catalog);
        Assert.True((await Tool("stencil_info", """{"id":"helper"}""")).IsError);
        Assert.True((await Tool("stencil_info", """{"id":"nothing"}""")).IsError);
        Assert.Contains("\"title\":\"WRITER\"", (await Tool("stencil_info", """{"id":"writer"}""")).Text);
        // An ids list holding only blank entries is refused with the ids argument message.
        Assert.Equal(L.T("mcp.arg.ids"), (await Tool("stencil_install", """{"ids":[" "]}""")).Text);
        var report = JsonNode.Parse((await Tool("stencil_install", """{"ids":["writer"]}""")).Text)!;
        Assert.Equal(2, report["installed"]!.AsArray().Count);
        Assert.Null(report["failed"]);
        // A second install of writer lists it under skipped; once rev 2 is published and
        // refreshed, stencil_update reports rev 2.
        var again = JsonNode.Parse((await Tool("stencil_install", """{"ids":["writer"]}""")).Text)!;
        Assert.Equal(["writer"], again["skipped"]!.AsArray().Select(i => (string)i!));
        shop.Item("writer", 2, new() { ["SKILL.md"] = "# Writer 2\n" }, requires: ["helper"]);
        await ctl.Refresh(true);
        var update = JsonNode.Parse((await Tool("stencil_update")).Text)!;
        Assert.Equal(2, (int)update["installed"]![0]!["rev"]!);
        Assert.False((await Tool("stencil_open", """{"id":"writer"}""")).IsError);
        Assert.Equal("writer", opened);
        Assert.True((await Tool("stencil_open", """{"id":"nothing"}""")).IsError);
    }

    [Fact]
    public async Task Http_endpoint_needs_the_token_and_answers_only_posts_to_mcp()
    {
        TestHome.Use(TestHome.Fresh("http"));
        // The port is set before Start so the endpoint listens on a free one; the handler just
        // echoes the tool name.
        McpHttp.Port = Shop.FreePort();
        McpHttp.Start((tool, _) => Task.FromResult(new AgentResult("called " + tool)));
        using var http = new HttpClient();
        var url = $"http://127.0.0.1:{McpHttp.Port}/mcp";
        async Task<HttpResponseMessage> Post(string body, string? token)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            if (token != null) req.Headers.Add("Authorization", "Bearer " + token);
            return await http.SendAsync(req);
        }
        try
        {
            var call = Call(7, "stencil_status");
            Assert.Equal(HttpStatusCode.Unauthorized, (await Post(call, null)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Post(call, "wrong")).StatusCode);
            // A raw socket sends a negative Content-Length, and the endpoint must answer with a
            // 400 status line.
            using (var raw = new TcpClient("127.0.0.1", McpHttp.Port) { ReceiveTimeout = 10000 })
            {
                var ask = Encoding.ASCII.GetBytes("POST /mcp HTTP/1.1\r\nContent-Length: -1\r\n\r\n");
                raw.GetStream().Write(ask, 0, ask.Length);
                Assert.Equal("HTTP/1.1 400 Bad Request", new StreamReader(raw.GetStream()).ReadLine());
            }
            var ok = await Post(call, McpHttp.Token);
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            Assert.Equal("called stencil_status", Text((JsonObject)JsonNode.Parse(await ok.Content.ReadAsStringAsync())!));
            // A notification has no id and gets 202 Accepted; a GET gets 405 even with the right
            // token.
            Assert.Equal(HttpStatusCode.Accepted, (await Post("""{"jsonrpc":"2.0","method":"notifications/initialized"}""", McpHttp.Token)).StatusCode);
            var get = new HttpRequestMessage(HttpMethod.Get, url);
            get.Headers.Add("Authorization", "Bearer " + McpHttp.Token);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.SendAsync(get)).StatusCode);
        }
        finally { McpHttp.Stop(); }
    }

    [Fact]
    public void Clients_configs_get_and_lose_the_entry_keeping_the_rest_with_one_backup()
    {
        TestHome.Use(TestHome.Fresh("clients"));
        var exe = Path.Combine(Env.AppDir, "Stencil.exe");
        var claude = Path.Combine(Env.Home, ".claude.json");
        Directory.CreateDirectory(Path.Combine(Env.Home, ".claude"));
        // The configs start with unrelated content: a theme and another server in .claude.json, an
        // empty Claude Desktop folder, and another server section in config.toml.
        File.WriteAllText(claude, """{"theme":"dark","mcpServers":{"other":{"command":"x"}}}""");
        var desktopDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude");
        Directory.CreateDirectory(desktopDir);
        var codex = Path.Combine(Env.Home, ".codex", "config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(codex)!);
        File.WriteAllText(codex, "model = \"x\"\n[mcp_servers.other]\ncommand = 'y'\n");

        Assert.All(ClaudeConnect.LocalClients(exe), c => Assert.Equal((true, false), (c.Available, c.Connected)));
        foreach (var id in new[] { "claude-code", "claude-desktop", "codex" }) Assert.True(ClaudeConnect.Set(id, true, exe));
        Assert.All(ClaudeConnect.LocalClients(exe), c => Assert.True(c.Connected));
        var entry = JsonNode.Parse(File.ReadAllText(claude))!;
        // The Claude Code entry keeps the theme and the other server and adds a stencil server
        // that runs the exe with mcp as its first argument.
        Assert.Equal(("dark", "x", exe, "mcp"), ((string)entry["theme"]!, (string)entry["mcpServers"]!["other"]!["command"]!,
            (string)entry["mcpServers"]!["stencil"]!["command"]!, (string)entry["mcpServers"]!["stencil"]!["args"]![0]!));
        // The Claude Desktop entry is written without a type field.
        Assert.Null(JsonNode.Parse(File.ReadAllText(Path.Combine(desktopDir, "claude_desktop_config.json")))!["mcpServers"]!["stencil"]!["type"]);

        ClaudeConnect.Disconnect();
        Assert.All(ClaudeConnect.LocalClients(exe), c => Assert.False(c.Connected));
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(claude))!["mcpServers"]!["other"]);
        // Each .stencil-backup holds the file as it was before the first change.
        Assert.Equal("""{"theme":"dark","mcpServers":{"other":{"command":"x"}}}""", File.ReadAllText(claude + ".stencil-backup"));
        Assert.Equal("model = \"x\"\n[mcp_servers.other]\ncommand = 'y'\n", File.ReadAllText(codex + ".stencil-backup"));
        // Removing the codex section leaves one extra trailing newline from the blank line the
        // added section brought.
        Assert.Equal("model = \"x\"\n[mcp_servers.other]\ncommand = 'y'\n\n", File.ReadAllText(codex));   // the added section's blank line stays
    }

    [Fact]
    public async Task Stdio_server_picks_the_version_skips_notifications_and_reports_parse_errors()
    {
        // Two initialize requests, one with a supported version and one with an unknown one, then
        // a notification, malformed JSON and an unknown method.
        var input = string.Join("\n",
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05"}}""",
            """{"jsonrpc":"2.0","id":2,"method":"initialize","params":{"protocolVersion":"1999-01-01"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            "{not json",
            """{"jsonrpc":"2.0","id":3,"method":"nothing"}""") + "\n";
        using var output = new MemoryStream();
        await McpServer.Run(new MemoryStream(Encoding.UTF8.GetBytes(input)), output, (_, _) => Task.FromResult(new AgentResult("")));
        var lines = Encoding.UTF8.GetString(output.ToArray()).Split('\n').Where(l => l.Length > 0).ToList();
        // The notification gets no reply, leaving four answers; the unknown version gets
        // 2025-06-18, the parse error -32700 and the unknown method -32601.
        Assert.Equal(4, lines.Count);
        Assert.Equal("2024-11-05", (string)Answer(lines, 1)["result"]!["protocolVersion"]!);
        Assert.Equal("2025-06-18", (string)Answer(lines, 2)["result"]!["protocolVersion"]!);
        Assert.Contains(lines, l => l.Contains("-32700"));
        Assert.Equal(-32601, (int)Answer(lines, 3)["error"]!["code"]!);
    }
}
