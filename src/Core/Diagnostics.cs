/*
 * Gathers diagnostics for the local machine and for SSH hosts, and edits the SSH config so a
 * remote port forwards back to the local bridge. Local builds Check records from environment
 * flags, the pyRevit extension scan in OtherBridges and the TCP listener probe in BridgeListening.
 * Hosts merges Host blocks parsed from the SSH config with host names from VS Code settings and
 * manual entries, and flags each by whether its block already forwards BridgePort. AddForward
 * drops old forwards to the same local port, finds or appends the right Host block, inserts a
 * RemoteForward line and keeps one .stencil-backup copy. CheckHost runs ssh with a reverse tunnel
 * and a POSIX script, parses the key=value lines it prints into facts and turns them into Checks.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Stencil.Core;

internal static class Diagnostics
{
    /// <summary>
    /// Local port the bridge is expected to listen on; probes and RemoteForward lines map a remote
    /// port back to it.
    /// </summary>
    public const int BridgePort = 48884;

    /// <summary>
    /// Status takes "ok", "info", "warn" or "fail" in this file; Fix, when set, names an action
    /// ("installBridge", "forward") a caller can offer for the problem.
    /// </summary>
    public record Check(string Id, string Status, string Title, string Detail, string? Fix = null);

    /// <summary>
    /// Checks come out in a fixed order: claude, vscode (only when the VS Code extensions folder
    /// exists), pyrevit, then bridge.
    /// </summary>
    public static List<Check> Local(AppState state)
    {
        var list = new List<Check>();
        bool vsCode = Directory.Exists(Path.Combine(Env.Home, ".vscode", "extensions"));
        // The && short-circuit keeps GetDirectories from running on a missing extensions folder,
        // where it would throw.
        bool remoteExt = vsCode && Directory.GetDirectories(Path.Combine(Env.Home, ".vscode", "extensions"), "ms-vscode-remote.remote-ssh-*").Length > 0;
        bool claudeExt = vsCode && Directory.GetDirectories(Path.Combine(Env.Home, ".vscode", "extensions"), "anthropic.claude-code-*").Length > 0;
        list.Add(Env.ClaudeCodeFound
            ? new Check("claude", "ok", L.T("dg.claude.ok"), L.T("dg.claude.ok.d", Env.DisplayPath(Env.SkillsDir)))
            : new Check("claude", "info", L.T("dg.claude.no"), L.T("dg.claude.no.d")));
        if (vsCode)
        {
            // An installed Remote-SSH extension downgrades the status to info and switches the
            // text; a Claude extension appends one more sentence.
            list.Add(new Check("vscode", remoteExt ? "info" : "ok", L.T("dg.vscode"),
                L.T(remoteExt ? "dg.vscode.remote" : "dg.vscode.local") + (claudeExt ? " " + L.T("dg.vscode.claude") : "")));
        }
        list.Add(Env.PyRevitFound
            ? new Check("pyrevit", "ok", L.T("dg.pyrevit.ok"), Env.RevitRunning ? L.T("dg.revit.running") : L.T("dg.revit.closed"))
            : new Check("pyrevit", "warn", L.T("dg.pyrevit.no"), L.T("dg.pyrevit.no.d")));
        // Other bridges are scanned only when ours is not installed. Example: not ours, others =
        // ["X"], port listening → ok naming X; not listening → warn if Revit runs, else info; no
        // bridge at all → warn with Fix "installBridge".
        bool ours = state.Installed.ContainsKey("stencil-bridge");
        var others = ours ? new List<string>() : OtherBridges();
        bool listening = BridgeListening();
        var idle = L.T(Env.RevitRunning ? "dg.bridge.idle.revit" : "dg.bridge.idle.d");
        list.Add(ours
            ? (listening
                ? new Check("bridge", "ok", L.T("dg.bridge.ok"), L.T("dg.bridge.ok.d", BridgePort))
                : new Check("bridge", Env.RevitRunning ? "warn" : "info", L.T("dg.bridge.idle"), idle))
            : others.Count > 0
                ? (listening
                    ? new Check("bridge", "ok", L.T("dg.bridge.ok"), L.T("dg.bridge.other.d", string.Join(", ", others), BridgePort))
                    : new Check("bridge", Env.RevitRunning ? "warn" : "info", L.T("dg.bridge.other", string.Join(", ", others)), idle))
                : new Check("bridge", "warn", L.T("dg.bridge.no"), L.T("dg.bridge.no.d"), "installBridge"));
        return list;
    }

    /// <summary>
    /// Roots are the default pyRevit Extensions folder plus userextensions paths from
    /// pyRevit_config.ini; a *.extension folder counts when its startup.py contains "routes.API("
    /// and it is not StencilBridge. An IO or access error ends the scan and returns the names found
    /// so far.
    /// </summary>
    public static List<string> OtherBridges()
    {
        const string dotExt = ".extension";
        var  res = new List<string>();
        try
        {
            var    appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pyRevit");
            var    roots   = new List<string> { Path.Combine(appData, "Extensions") };
            string cfg     = Path.Combine(appData, "pyRevit_config.ini");
            if (File.Exists(cfg))
            {
                // Each quoted entry inside the bracketed list is taken, escaped characters
                // included, and doubled backslashes collapse: "C:\\Ext" becomes C:\Ext.
                var m = Regex.Match(File.ReadAllText(cfg), @"userextensions\s*=\s*\[([^\]]*)\]");
                if (m.Success)
                    foreach (Match p in Regex.Matches(m.Groups[1].Value, @"""((?:[^""\\]|\\.)*)"""))
                        roots.Add(p.Groups[1].Value.Replace(@"\\", @"\").Trim());
            }
            // Case-insensitive Distinct keeps a root listed twice from being scanned twice;
            // Where(Directory.Exists) skips missing roots before GetDirectories could throw.
            foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
                foreach (string ext in Directory.GetDirectories(root, "*" + dotExt))
                {
                    // The search pattern guarantees the suffix, so slicing it off is safe:
                    // "Foo.extension" → "Foo".
                    string name = Path.GetFileName(ext)[..^dotExt.Length];
                    string st = Path.Combine(ext, "startup.py");
                    if (name != "StencilBridge" && File.Exists(st) && File.ReadAllText(st).Contains("routes.API(")) res.Add(name);
                }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write("поиск мостов pyRevit: " + e.Message);
        }
        return res;
    }

    /// <summary>
    /// True when any active TCP listener on any local address uses BridgePort; it does not tell
    /// which process owns the port.
    /// </summary>
    public static bool BridgeListening()
    {
        try
        {
            return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners().Any(p => p.Port == BridgePort);
        }
        catch (System.Net.NetworkInformation.NetworkInformationException) { return false; }
    }

    static string SshConfig
    {
        get
        {
            // Remote-SSH может указывать свой файл конфигурации (remote.SSH.configFile); иначе — ~/.ssh/config
            var cf = VsCodeSetting("remote.SSH.configFile");
            // An empty or missing setting falls back to ~/.ssh/config; %VAR% references in the
            // setting are expanded.
            return cf is { Length: > 0 } ? Environment.ExpandEnvironmentVariables(cf) : Path.Combine(Env.Home, ".ssh", "config");
        }
    }

    static string VsCodeSettingsFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Code", "User", "settings.json");

    /// <summary>
    /// Reads settings.json as raw text with a regex, not as JSON, so only a string value matches;
    /// the first match wins and doubled backslashes collapse ("C:\\ssh\\cfg" → C:\ssh\cfg). Missing
    /// file, unset key or an IO error give null.
    /// </summary>
    static string? VsCodeSetting(string key)
    {
        try
        {
            if (!File.Exists(VsCodeSettingsFile)) return null;
            var m = Regex.Match(File.ReadAllText(VsCodeSettingsFile), "\"" + Regex.Escape(key) + @"""\s*:\s*""((?:[^""\\]|\\.)*)""");
            return m.Success ? m.Groups[1].Value.Replace(@"\\", @"\") : null;
        }
        catch (IOException) { return null; }
    }

    // хосты из remote.SSH.remotePlatform — куда подключался Remote-SSH; панель не может видеть
    // подключения в ДРУГОМ экземпляре VS Code, поэтому ручной ввод (AppState.ManualHosts) — запасной путь
    static List<string> VsCodeHosts()
    {
        try
        {
            if (!File.Exists(VsCodeSettingsFile)) return new();
            var m = Regex.Match(File.ReadAllText(VsCodeSettingsFile), @"""remote\.SSH\.remotePlatform""\s*:\s*\{([^}]*)\}");
            // Returns the keys of the first {...} object after the remotePlatform key: {"srv":
            // "linux", "me@box": "linux"} → ["srv", "me@box"]. The [^}]* pattern stops at the
            // first closing brace.
            return m.Success ? Regex.Matches(m.Groups[1].Value, @"""([^""]+)""\s*:").Cast<Match>().Select(x => x.Groups[1].Value).ToList() : new();
        }
        catch (IOException) { return new(); }
    }

    /// <summary>
    /// Address is HostName or, failing that, the name; Forward says whether the host's block
    /// already has a RemoteForward for BridgePort.
    /// </summary>
    public record Host(string Name, string Address, string? User, bool Forward);

    /// <summary>
    /// Config blocks come first, then VS Code hosts, then manual hosts, each passed through
    /// AddDest, which drops duplicates.
    /// </summary>
    public static List<Host> Hosts(AppState? state = null)
    {
        var res = ConfigHosts();
        void AddDest(string dest)
        {
            // Example: config has "box" with no User and VS Code lists "me@box" → the bare entry
            // is replaced by "me@box" with User "me". "box" listed when a block "srv" has HostName
            // box → skipped, as is "me@srv2" when "srv2" already has a User.
            if (string.IsNullOrWhiteSpace(dest) || res.Any(h => h.Name == dest)) return;
            int at = dest.IndexOf('@');
            string addr = at < 0 ? dest : dest[(at + 1)..];
            var bare = res.FirstOrDefault(h => h.Name == addr && h.User == null);
            if (bare != null && at >= 0) res.Remove(bare); // свой блок вытесняет общий
            else if (res.Any(h => h.Name == addr || (h.Address == addr && at < 0))) return;
            // свой Host-блок — его же и ищет AddForward (сначала по этой версии целиком)
            res.Add(new Host(dest, addr, at >= 0 ? dest[..at] : null,
                HasForward(File.Exists(SshConfig) ? File.ReadAllLines(SshConfig).ToList() : new List<string>(), dest, BridgePort)));
        }
        foreach (string dest in VsCodeHosts()) AddDest(dest);
        foreach (string dest in state?.ManualHosts ?? new List<string>()) AddDest(dest);
        return res;
    }

    // Host-блоки ssh_config верхнего уровня (без Match/Include)
    static List<Host> ConfigHosts()
    {
        // Each Host line closes the previous block through Flush; names with * or ? are patterns
        // and are not listed, and only the first name on a Host line is kept.
        var res = new List<Host>();
        if (!File.Exists(SshConfig)) return res;
        string? name = null, addr = null, user = null;
        bool fwd = false;
        void Flush()
        {
            if (name is not null && !name.Contains('*') && !name.Contains('?'))
                res.Add(new Host(name, addr ?? name, user, fwd));
        }
        foreach (string raw in File.ReadAllLines(SshConfig))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var kv = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length < 2) continue;
            string key = kv[0].ToLowerInvariant();
            // Resetting addr, user and fwd keeps one block's options from leaking into the next.
            if (key == "host") { Flush(); name = kv[1].Split(' ')[0]; addr = user = null; fwd = false; }
            else if (key == "hostname") addr = kv[1];
            else if (key == "user") user = kv[1];
            else if (key == "remoteforward" && kv[1].Contains(BridgePort.ToString())) fwd = true;
        }
        // The last block has no following Host line, so it is flushed here.
        Flush();
        return res;
    }

    /// <summary>Пробрасывает BridgePort удалённого хоста в локальный мост (RemoteForward в блок хоста). Бэкап — один раз.</summary>
    public static bool AddForward(string host) => AddForward(host, BridgePort);
    /// <summary>
    /// Without a separate local port, both sides of the forward use the same number.
    /// </summary>
    public static bool AddForward(string host, int port) => AddForward(host, port, port);
    /// <summary>Проброс с удалённого порта на другой локальный — когда та машина отдана другому Revit-у.</summary>
    public static bool AddForward(string host, int localPort, int remotePort)
    {
        // Creates the .ssh folder so the later write has somewhere to go.
        Directory.CreateDirectory(Path.GetDirectoryName(SshConfig)!);
        var lines = File.Exists(SshConfig) ? File.ReadAllLines(SshConfig).ToList() : new List<string>();
        if (HasForward(lines, host, remotePort, localPort)) return true;
        // есть пробросы на этот же локальный порт с другого удалённого: их вычищаем, и запись будет своя
        if (RemoveForwardsTo(lines, host, localPort))
        {
            // The backup is written only if none exists, so it keeps the first copy taken before
            // any edit.
            string backupBeforeCleanup = SshConfig + ".stencil-backup";
            if (!File.Exists(backupBeforeCleanup)) File.Copy(SshConfig, backupBeforeCleanup);
            File.WriteAllLines(SshConfig, lines);
        }
        // сначала по этой версии хоста целиком (user@host), иначе bare-имя — иначе проброс ляжет в чужой хост-блок
        string hostPart = host.Contains('@') ? host[(host.IndexOf('@') + 1)..] : host;
        // Matches a Host line carrying host as an exact space-separated token.
        bool matches(string l) { var k = l.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            return k is { Length: >= 2 } && k[0].Equals("Host", StringComparison.OrdinalIgnoreCase) && k[1].Split(' ').Contains(host); }
        // Example: "me@box" has no block but "Host box" exists → the forward goes into box; if
        // neither exists, a blank line and "Host box" are appended. In both cases host becomes the
        // bare name.
        if (!lines.Any(matches))
        {
            if (File.Exists(SshConfig) && !File.Exists(SshConfig + ".stencil-backup"))
                File.Copy(SshConfig, SshConfig + ".stencil-backup");
            if (!lines.Any(l =>
            {
                var k = l.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
                return k is { Length: >= 2 } && k[0].Equals("Host", StringComparison.OrdinalIgnoreCase)
                    && Array.Exists(k[1].Split(' '), n => n == hostPart);
            })) { lines.Add(""); lines.Add("Host " + hostPart); }
            host = hostPart;
        }
        // matches reads host as it stands now, after a switch to the bare name.
        int at = lines.FindIndex(matches);
        // False means no Host line could be found; any cleanup written above stays in the file.
        if (at < 0) return false;
        string backup = SshConfig + ".stencil-backup";
        if (File.Exists(SshConfig) && !File.Exists(backup)) File.Copy(SshConfig, backup);
        // Copies the leading spaces of the line after the Host line ("  HostName x" → two spaces);
        // otherwise four spaces are used.
        string indent = at + 1 < lines.Count && lines[at + 1].StartsWith(" ")
            ? new string(' ', lines[at + 1].Length - lines[at + 1].TrimStart().Length)
            : "    ";
        lines.Insert(at + 1, $"{indent}RemoteForward {remotePort} 127.0.0.1:{localPort}");
        File.WriteAllLines(SshConfig, lines);
        Log.Write($"проброс {remotePort} → {localPort} добавлен для {host}");
        return true;
    }

    // есть ли уже проброс удалённого port в блоке хоста;
    // localPort задан — только записи именно на него
    static bool HasForward(List<string> lines, string host, int port, int? localPort = null)
    {
        bool inHost = false;
        foreach (string raw in lines)
        {
            var kv = raw.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length < 2) continue;
            if (kv[0].Equals("Host", StringComparison.OrdinalIgnoreCase)) inHost = kv[1].Split(' ').Any(n => n == host || host.EndsWith("@" + n));
            else if (inHost && kv[0].Equals("RemoteForward", StringComparison.OrdinalIgnoreCase) && kv[1].StartsWith(port + " ")
                     && (localPort == null || ForwardTarget(kv[1]) == localPort))
                return true;
        }
        return false;
    }

    // "3808 127.0.0.1:3808" → 3808; не наше задание (unix-сокет и т.п.) → null
    static int? ForwardTarget(string value)
    {
        // Exactly two tokens are needed; the port is read after the last colon, or from the whole
        // token when there is none: "5001 4000" → 4000.
        var parts = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && int.TryParse(parts[1][(parts[1].LastIndexOf(':') + 1)..], out int p) ? p : null;
    }

    // RemoteForward на этот локальный порт в блоке хоста → удалить; true, если изменили
    static bool RemoveForwardsTo(List<string> lines, string host, int localPort)
    {
        bool inHost = false, changed = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var kv = lines[i].Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length < 2) continue;
            if (kv[0].Equals("Host", StringComparison.OrdinalIgnoreCase))
                inHost = kv[1].Split(' ').Any(n => n == host || host.EndsWith("@" + n) || n == (host.Contains('@') ? host[(host.IndexOf('@') + 1)..] : host));
            else if (inHost && kv[0].Equals("RemoteForward", StringComparison.OrdinalIgnoreCase)
                     && ForwardTarget(kv[1]) == localPort) { lines.RemoveAt(i--); changed = true; }
        }
        return changed;
    }

    // Проба хоста — ОДНО подключение с RemoteForward: сервер получает своё её окружение (скиллы, клод).
    // На хосте выполняется POSIX-скрипт — хост «Windows OpenSSH → Linux» штатный случай
    static string RemoteScript(int slot) =>
          "echo \"os=$(uname -s 2>/dev/null)\"; echo \"home=$HOME\";"
        + "c=$(command -v claude 2>/dev/null || ls $HOME/.local/bin/claude $HOME/.claude/local/claude /usr/local/bin/claude 2>/dev/null | head -n1); echo \"claude=$c\";"
        + "[ -d $HOME/.claude ] && echo claudedir=1 || echo claudedir=0;"
        + "echo \"skills=$(ls $HOME/.claude/skills 2>/dev/null | tr '\\n' ',')\";"
        + $"echo \"bridge=$(curl -s -m 4 -o /dev/null -w '%{{http_code}}' -X POST http://127.0.0.1:{ServerSlots.RemotePort(BridgePort, slot)}/stencil/status 2>/dev/null)\";"
        + "echo \"python=$(command -v python3 2>/dev/null)\";"
        + $"grep -q '127.0.0.1:{ServerSlots.RemotePort(McpHttp.Port, slot)}/mcp' $HOME/.claude.json 2>/dev/null && echo mcp=1 || echo mcp=0";

    /// <summary>
    /// When Reachable is false, Error holds the reason and Facts and Checks are empty.
    /// </summary>
    public record Remote(bool Reachable, string? Error, Dictionary<string, string> Facts, List<Check> Checks);

    /// <summary>
    /// BatchMode=yes makes ssh fail instead of prompting for a password; accept-new stores unknown
    /// host keys but refuses changed ones. -R ties the slot's remote port to the local bridge for
    /// this one session, which is what the script's curl reaches.
    /// </summary>
    public static async Task<Remote> CheckHost(Host h, IEnumerable<string> catalogSkills)
    {
        // ssh.exe из System32, а если его нет — из PATH
        string ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe");
        if (!File.Exists(ssh)) ssh = "ssh";
        var psi = new ProcessStartInfo(ssh) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        int slot = ServerSlots.Known(h.Name);
        foreach (string a in new[] { "-o", "BatchMode=yes", "-o", "ConnectTimeout=10", "-o", "StrictHostKeyChecking=accept-new",
                "-R", $"{ServerSlots.RemotePort(BridgePort, slot)}:127.0.0.1:{BridgePort}", h.Name, RemoteScript(slot) })
            psi.ArgumentList.Add(a);
        string outp;
        string err;
        try
        {
            using var p = Process.Start(psi)!;
            // Both streams are drained at once before the wait, so a full pipe buffer cannot stall
            // ssh.
            var o = p.StandardOutput.ReadToEndAsync();
            var e = p.StandardError.ReadToEndAsync();
            // Waits at most 30 s for both output streams and the exit. A hung ssh (a stalled tunnel, or a host
            // that never answers) cannot block the probe; on timeout the whole process tree is
            // killed and the host is reported as unreachable.
            await Task.WhenAny(Task.WhenAll(o, e, p.WaitForExitAsync()), Task.Delay(30000));
            if (!p.HasExited)
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return new Remote(false, L.T("dg.host.timeout"), new(), new());
            }
            outp = await o;
            err = await e;
            // 255 is ssh's own failure code; other exit codes still let the output be parsed.
            if (p.ExitCode == 255) return new Remote(false, FirstLine(err) ?? L.T("dg.host.fail"), new(), new());
        }
        catch (System.ComponentModel.Win32Exception x) { return new Remote(false, x.Message, new(), new()); }
        catch (InvalidOperationException x) { return new Remote(false, x.Message, new(), new()); }

        // Lines containing '=' split at the first '='; for a repeated key the last line wins:
        // "os=Linux" → facts["os"] = "Linux".
        var facts = outp.Split('\n').Select(l => l.Trim()).Where(l => l.Contains('='))
            .GroupBy(l => l[..l.IndexOf('=')]).ToDictionary(g => g.Key, g => g.Last()[(g.Last().IndexOf('=') + 1)..]);
        var checks = new List<Check>();
        string v(string k) => facts.GetValueOrDefault(k) ?? "";

        // A claude binary or a ~/.claude folder counts as present; the detail shows the path, else
        // home + "/.claude".
        bool cc = v("claude").Length > 0 || v("claudedir") == "1";
        checks.Add(cc
            ? new Check("rclaude", "ok", L.T("dg.r.claude.ok"), v("claude").Length > 0 ? v("claude") : v("home") + "/.claude")
            : new Check("rclaude", "info", L.T("dg.r.claude.no"), L.T("dg.r.claude.no.d")));
        // The skills check is added only when claude was found and counts catalog skills that
        // appear among the remote skill folder names.
        var remoteNames = v("skills").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var mine = catalogSkills.Where(remoteNames.Contains).ToList();
        if (cc) checks.Add(mine.Count > 0
            ? new Check("rskills", "ok", L.T("dg.r.skills.ok", mine.Count), string.Join(", ", mine))
            : new Check("rskills", "warn", L.T("dg.r.skills.no"), L.T("dg.r.skills.no.d")));

        string br = v("bridge");
        // 200 or 401 → ok; 404 → ok when other local bridges exist, else warn; any other answer →
        // fail when the local bridge listens, else info. The ok detail tells a configured forward
        // from the probe's test tunnel.
        checks.Add(br is "200" or "401"
            ? new Check("rbridge", "ok", L.T("dg.r.bridge.ok"), L.T("dg.r.bridge.ok.d", h.Forward ? L.T("dg.r.fwd.cfg") : L.T("dg.r.fwd.test")))
            : br == "404" && OtherBridges().Count > 0
                ? new Check("rbridge", "ok", L.T("dg.r.bridge.ok"), L.T("dg.r.bridge.ok.d", h.Forward ? L.T("dg.r.fwd.cfg") : L.T("dg.r.fwd.test")))
                : br is "404"
                    ? new Check("rbridge", "warn", L.T("dg.r.bridge.404"), L.T("dg.r.bridge.404.d"))
                    : new Check("rbridge", BridgeListening() ? "fail" : "info", L.T("dg.r.bridge.no"),
                        BridgeListening() ? L.T("dg.r.bridge.no.d") : L.T("dg.r.bridge.noLocal")));
        // Without a configured forward, Fix "forward" offers to add one.
        if (!h.Forward)
            checks.Add(new Check("rforward", "warn", L.T("dg.r.fwd.no"), L.T("dg.r.fwd.no.d", h.Name), "forward"));
        else
            checks.Add(new Check("rforward", "ok", L.T("dg.r.fwd.ok"), L.T("dg.r.fwd.ok.d")));

        return new Remote(true, null, facts, checks);
    }

    /// <summary>
    /// Returns the first non-empty trimmed line not starting with "Warning", so a host-key warning
    /// from ssh is skipped; null when there is none.
    /// </summary>
    static string? FirstLine(string? s) => s?.Split('\n').Select(l => l.Trim())
        .FirstOrDefault(l => l.Length > 0 && !l.StartsWith("Warning"));
}
