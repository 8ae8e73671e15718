using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stencil.Core;

/// <summary>
/// Включает и выключает подключение к Stencil в Claude Code и Claude Desktop —
/// записи mcpServers.stencil в их конфигах.
/// Пишем только то, что за нами узнаваемо; чужое не трогаем.
/// </summary>
internal static class ClaudeConnect
{
    public const string ServerName = "stencil";

    /// <summary>Идентификатор клиента-сервера по имени хоста.</summary>
    public static string ServerClient(string host) => "server:" + host;

    /// <summary>Конфиг, куда ведёт запись.</summary>
    public record Target(string Name, string File, bool Desktop);

    /// <summary>Claude Code ставится отдельно; если его нет — записей тоже не будет.</summary>
    static Target? ClaudeCode()
    {
        var file = Path.Combine(Env.Home, ".claude.json");
        return Directory.Exists(Path.Combine(Env.Home, ".claude")) || File.Exists(file)
            ? new Target("Claude Code", file, false)
            : null;
    }

    static List<Target> Desktop()
    {
        var list = new List<Target>();
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrEmpty(roaming) && Directory.Exists(Path.Combine(roaming, "Claude")))
            list.Add(new Target("Claude Desktop",
                Path.Combine(roaming, "Claude", "claude_desktop_config.json"), true));

        // Клиент из Microsoft Store живёт в своём контейнере, с неизвестным заранее именем
        // пакета, поэтому ищем по маске папки.
        var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        if (Directory.Exists(packages))
            foreach (var pkg in Directory.GetDirectories(packages, "Claude_*"))
                if (Directory.Exists(Path.Combine(pkg, "LocalCache", "Roaming", "Claude")))
                    list.Add(new Target("Claude Desktop",
                        Path.Combine(pkg, "LocalCache", "Roaming", "Claude", "claude_desktop_config.json"), true));
        return list;
    }

    /// <summary>Codex: своя папка ~/.codex с config.toml.</summary>
    static string CodexFile => Path.Combine(Env.Home, ".codex", "config.toml");

    public static List<Client> LocalClients(string exe)
    {
        var items = new List<Client>();
        var code = ClaudeCode();
        items.Add(new("claude-code", "Claude Code", code != null,
            code != null && IsConnected(code, exe)));
        var desktops = Desktop();
        items.Add(new("claude-desktop", "Claude Desktop", desktops.Count > 0,
            desktops.Any(t => IsConnected(t, exe))));
        items.Add(new("codex", "ChatGPT / Codex", Directory.Exists(Path.GetDirectoryName(CodexFile)!),
            CodexConnected()));
        return items;
    }

    /// <summary>Включить или выключить у клиента. Лог покажет, что именно ушло в файл и куда.</summary>
    public static bool Set(string id, bool on, string exe)
    {
        switch (id)
        {
            case "claude-code":
                var t = ClaudeCode();
                if (t == null) return false;
                return on ? Add(t, exe) : Remove(t);
            case "claude-desktop":
                bool any = false;
                foreach (var d in Desktop()) any |= on ? Add(d, exe) : Remove(d);
                return any;
            case "codex":
                return on ? CodexAdd(exe) : CodexRemove();
            default:
                return false;
        }
    }

    /// <summary>Запись MCP-сервера аппа: запустить себя в режиме mcp.</summary>
    static JsonObject Entry(string exe, bool desktop)
    {
        var o = new JsonObject();
        // Claude Desktop требует явный type только для удалённых; у нас локальный запуск.
        if (!desktop) o["type"] = "stdio";
        o["command"] = exe;
        o["args"] = new JsonArray("mcp");
        return o;
    }

    /// <summary>Есть ли запись и указывает ли она на этот самый апп.</summary>
    public static bool IsConnected(Target t, string exe)
    {
        try
        {
            if (!File.Exists(t.File)) return false;
            var root = JsonNode.Parse(File.ReadAllText(t.File));
            // Only our own key under mcpServers is read; other servers in the file do not affect
            // the result.
            if (root?["mcpServers"]?[ServerName] is not JsonObject s) return false;
            // A record under our name pointing to another exe counts as not connected, so Add
            // rewrites it with this path.
            return string.Equals((string?)s["command"], exe, StringComparison.OrdinalIgnoreCase)
                   && s["args"] is JsonArray a && a.Count == 1 && (string?)a[0] == "mcp";
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException
                                      or InvalidOperationException) { return false; }
    }

    static bool Add(Target t, string exe)
    {
        // Skipping the write when already connected avoids reformatting the user's file for
        // nothing.
        if (IsConnected(t, exe)) return true;
        var ok = Edit(t, root =>
        {
            var servers = root["mcpServers"] as JsonObject;
            // A missing mcpServers, or one that is not an object, is replaced with an empty
            // object.
            if (servers == null) root["mcpServers"] = servers = new JsonObject();
            servers[ServerName] = Entry(exe, t.Desktop);
        });
        if (ok) Log.Write($"подключён к {t.Name}: {t.File}");
        return ok;
    }

    static bool Remove(Target t)
    {
        // Nothing to remove when the file is absent; this counts as success and does not create
        // the file.
        if (!File.Exists(t.File)) return true;
        var ok = Edit(t, root =>
        {
            if (root["mcpServers"] is JsonObject servers) servers.Remove(ServerName);
        });
        if (ok) Log.Write($"отключён от {t.Name}: {t.File}");
        return ok;
    }

    /// <summary>Выключить подключение у всех клиентов.</summary>
    public static void Disconnect()
    {
        // Passing null as exe is fine only because removal never reads it.
        foreach (var c in new[] { "claude-code", "claude-desktop", "codex" })
            Set(c, false, null!);
    }

    /// <summary>
    /// Читает JSON, даёт обработать, пишет обратно атомарно. Лишнее в файле сохранится,
    /// но перепиской конфиг станет JsonNode — форматирование уйдёт к дефолтному,
    /// поэтому рядом делается копия .stencil-backup, если её ещё нет.
    /// </summary>
    static bool Edit(Target t, Action<JsonObject> change)
    {
        try
        {
            JsonObject? root;
            if (File.Exists(t.File))
            {
                var text = File.ReadAllText(t.File);
                // An empty or whitespace file is treated as an empty object rather than a parse
                // error.
                root = string.IsNullOrWhiteSpace(text) ? new JsonObject()
                    : JsonNode.Parse(text) as JsonObject;
                if (root == null)
                {
                    Log.Write($"{t.File}: не объект JSON — не трогаю");
                    return false;
                }
                // The backup is taken before the change, so it holds the user's version from
                // before the first edit.
                Backup(t.File);
            }
            else root = new JsonObject();

            change(root);
            Directory.CreateDirectory(Path.GetDirectoryName(t.File)!);
            var tmp = t.File + ".stencil-tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Writing to a temp file and then moving it means a failure mid-write leaves the old
            // config in place.
            File.Move(tmp, t.File, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Write($"подключение к {t.Name}: {e.Message}");
            return false;
        }
    }

    static void Backup(string file)
    {
        var backup = file + ".stencil-backup";
        // Only the first backup is kept; later edits never overwrite it, so it stays the
        // pre-Stencil original.
        if (!File.Exists(backup)) File.Copy(file, backup);
    }

    /// <summary>В Codex есть секция [mcp_servers.stencil]. Узнаём по строке заголовка.</summary>
    static bool CodexConnected()
    {
        // Detection depends only on the exact header line; an inline table or a differently spaced
        // header is not seen.
        try { return File.Exists(CodexFile) && File.ReadAllLines(CodexFile).Any(l => l.Trim() == $"[mcp_servers.{ServerName}]"); }
        catch (IOException) { return false; }
    }

    static bool CodexAdd(string exe)
    {
        if (CodexConnected()) return true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CodexFile)!);
            if (File.Exists(CodexFile)) Backup(CodexFile);
            // Одинарные кавычки — литеральная строка TOML, в пути бэкслеши не навредят.
            // Апостроф в пути литеральная строка не вынесет — тогда обычная строка с экранированием.
            var command = exe.Contains('\'')
                ? "\"" + exe.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
                : $"'{exe}'";
            // The leading newline keeps the new section from joining the last line of a file that
            // has no trailing newline.
            var block = $"\n[mcp_servers.{ServerName}]\ncommand = {command}\nargs = [\"mcp\"]\n";
            File.AppendAllText(CodexFile, block);
            Log.Write($"подключён к ChatGPT / Codex: {CodexFile}");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write($"Codex: {e.Message}");
            return false;
        }
    }

    static bool CodexRemove()
    {
        if (!CodexConnected()) return true;
        try
        {
            Backup(CodexFile);
            var res = new List<string>();
            bool skip = false;
            foreach (var line in File.ReadAllLines(CodexFile))
            {
                var trim = line.Trim();
                // Skipping starts at our header or any of its subtables and lasts until the next
                // header of any other section.
                if (trim.StartsWith('[')) skip = trim == $"[mcp_servers.{ServerName}]"
                                                 || trim.StartsWith($"[mcp_servers.{ServerName}.");
                // Lines before the first header are never skipped, since skip only changes at a
                // header line.
                if (!skip) res.Add(line);
            }
            File.WriteAllLines(CodexFile, res);
            Log.Write($"отключён от ChatGPT / Codex: {CodexFile}");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write($"Codex: {e.Message}");
            return false;
        }
    }

    public record Client(string Id, string Name, bool Available, bool Connected);
}
