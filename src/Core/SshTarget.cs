using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Stencil.Core;

/// <summary>
/// Цель — другая машина по SSH. Файлы переносятся tar-архивом по тому же каналу, remote-скрипту остаётся
/// распаковать, прочитать или удалить. На целевой машине не нужен установленный Стенцил: достаточно tar и
/// sha256sum. Значения попадают в команду только через single-кавычки.
/// </summary>
internal class SshTarget : SkillTarget
{
    private readonly string _host;
    private readonly string _root, _sharedRoot;
    private readonly Func<string, byte[]?, Task<(int exit, string stdout, string stderr)>> _run;

    public SshTarget(string host, string root = "$HOME/.claude/skills",
        Func<string, byte[]?, Task<(int exit, string stdout, string stderr)>>? run = null,
        string shared = "$HOME/.agents/skills")
    {
        _host = host; _root = root; _sharedRoot = shared;
        // The runner can be injected, so scripts can be checked without a real connection.
        _run = run ?? ((script, input) => Ssh(host, script, input));
    }

    public override string Key => "ssh:" + _host;
    public override string DisplayRoot => _host + ":~/.claude/skills";

    // Квотинг значения для bash: single-кавычки, внутренняя `'` заменяется на `'\''`.
    private static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";

    // Стандартный root — в двойных кавычках, чтобы `$HOME` раскрылся на целевой машине;
    // любой другой root квотится целиком.
    private static string RootArg(string root, string standard) =>
        root == standard ? "\"" + standard + "\"" : Q(root);

    public override async Task ExposeSharedSkill(string name)
    {
        // Invalid names are logged and skipped, and they never reach the remote script.
        if (!SafeSkillName(name)) { Log.Write("shared skill: invalid name skipped"); return; }
        string script =
            "source=" + RootArg(_root, "$HOME/.claude/skills") + "/" + Q(name) + "; " +
            "shared=" + RootArg(_sharedRoot, "$HOME/.agents/skills") + "; " +
            "link=\"$shared\"/" + Q(name) + "; " +
            "[ -f \"$source/SKILL.md\" ] || exit 0; " +
            "if [ -L \"$shared\" ] || [ -L \"$(dirname \"$shared\")\" ]; then " +
            "printf 'root-linked'; elif [ -L \"$link\" ]; then " +
            "if [ \"$(readlink -f \"$link\")\" != \"$(readlink -f \"$source\")\" ]; then printf 'foreign-alias'; fi; " +
            "elif [ -e \"$link\" ]; then printf 'user-entry'; else " +
            "mkdir -p -- \"$shared\" && ln -sT -- \"$source\" \"$link\" && printf 'created'; fi";
        try
        {
            // Output is empty when a correct link already exists; only other outcomes are logged.
            var result = (await Run(script)).Trim();
            if (result.Length > 0) Log.Write($"shared skill {name} ({_host}): {result}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        { Log.Write($"shared skill {name} ({_host}): {ex.Message}"); }
    }

    public static async Task<(int exit, string stdout, string stderr)> Ssh(
        string host, string script, byte[]? input = null, int timeout = 120)
    {
        string sshPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe");
        if (!File.Exists(sshPath)) sshPath = "ssh";
        // BatchMode — без интерактивных запросов. ConnectTimeout — неотвечающий хост падает быстро,
        // а не висит.
        var psi = new ProcessStartInfo(sshPath)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var a in new[] { "-o", "BatchMode=yes", "-o", "ConnectTimeout=10",
                                  "-o", "StrictHostKeyChecking=accept-new", "-o", "ClearAllForwardings=yes", host, script })
            psi.ArgumentList.Add(a);
        // Транзиентный обрыв связи (exit 255 и транспортная сигнатура в stderr): до 3 попыток
        // с растущей задержкой, конечное число повторов.
        for (int attempt = 1; ; attempt++)
        {
            var r = await RunProcess(psi, input, timeout);
            // Exit 255 is ssh's own failure code. A remote script that exits with another code is
            // never retried. Delays are 3 s and then 6 s, so there are at most three runs.
            if (r.exit != 255 || attempt == 3 || !IsTransient(r.stderr)) return r;
            Log.Write($"ssh {host}: связь оборвалась ({(r.stderr ?? "").Trim().Split('\n').LastOrDefault()}), попытка {attempt + 1}");
            await Task.Delay(attempt * 3000);
        }
    }

    /// <summary>Обрыв связи, не отказ содержимого: сигнатуры именно уровня транспорта.</summary>
    private static bool IsTransient(string? err) => err != null &&
        new[] { "Connection reset", "Connection closed", "kex_exchange_identification", "timed out", "Broken pipe" }
            .Any(s => err.Contains(s, StringComparison.OrdinalIgnoreCase));

    public static async Task<(int exit, string stdout, string stderr)> RunProcess(
        ProcessStartInfo psi, byte[]? input, int timeoutSec)
    {
        using var p = Process.Start(psi)!;
        // Both output streams start draining before stdin is written. Otherwise a large input
        // could block while the child waits on a full stdout or stderr pipe.
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        if (input != null) await p.StandardInput.BaseStream.WriteAsync(input);
        // Closing stdin sends EOF, which the remote `tar -xf -` needs in order to finish.
        p.StandardInput.Close();
        var all = Task.WhenAll(o, e, p.WaitForExitAsync());
        // On timeout the whole process tree is killed and the partial output is discarded.
        if (await Task.WhenAny(all, Task.Delay(timeoutSec * 1000)) != all)
        {
            try { p.Kill(true); } catch { }
            throw new IOException(L.T("tgt.timeout"));
        }
        return (p.ExitCode, await o, await e);
    }

    private async Task<string> Run(string script, byte[]? input = null)
    {
        var (exit, stdout, stderr) = await _run(script, input);
        // Any non-zero exit becomes an IOException carrying only the last stderr line.
        if (exit != 0) throw new IOException(L.T("tgt.failed", _host) + " " + (stderr ?? "").Trim().Split('\n').LastOrDefault());
        return stdout;
    }

    // ---- операции по модели SkillTarget ----

    // Дерево скиллов + sha256 КАЖДОГО файла — одним ssh-вызовом, разбором stdout. Парсинг по первому/второму
    // полю: пути с табом в имени файла склеятся неверно и сверка на этой цели будет лишней, но не ошибкой.
    public override async Task<Dictionary<string, SkillTree>> Scan(IEnumerable<string> names)
    {
        // Duplicates are removed first because ToDictionary below throws on a repeated key.
        var list = names.Distinct().ToList();
        // Строки: L — симлинк и его цель, D — каталог существует, F — хэш и путь файла.
        // Скилл без каталога остаётся в результате с Exists=false.
        string script =
            $"cd {RootArg(_root, "$HOME/.claude/skills")} 2>/dev/null || exit 0; for n in {string.Join(" ", list.Select(Q))}; do " +
            "if [ -L \"$n\" ]; then printf 'L\\t%s\\t%s\\n' \"$n\" \"$(readlink -f \"$n\")\"; fi; " +
            "if [ -d \"$n\" ]; then printf 'D\\t%s\\n' \"$n\"; (cd \"$n\" && find . -type f -print0 | xargs -0 -r sha256sum) | " +
            "while IFS= read -r line; do printf 'F\\t%s\\t%s\\n' \"$n\" \"$line\"; done; fi; done";
        var stdout = await Run(script);
        var result = list.ToDictionary(n => n, _ => new SkillTree(false, null, new()));
        foreach (var line in stdout.Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length < 2 || !result.ContainsKey(f[1])) continue;
            var t = result[f[1]];
            // A skill can get both an L and a D line when the symlink points to a directory, so
            // each line updates the same record with `with` instead of replacing it.
            if (f[0] == "L" && f.Length > 2) result[f[1]] = t with { LinkTo = f[2] };
            else if (f[0] == "D") result[f[1]] = t with { Exists = true };
            else if (f[0] == "F" && f.Length > 2 && f[2].Length > 66)
            {
                // sha256sum prints 64 hex characters, a separator space and a mode character
                // (space or `*`), then the path. So for "abc…(64)  ./a/b.md" the path starts at
                // index 66 and becomes "a/b.md" once "./" is dropped.
                var hash = f[2][..64];
                var rel = f[2][66..];
                if (rel.StartsWith("./")) rel = rel[2..];
                t.Files[rel] = hash;
            }
        }
        return result;
    }

    public override async Task<List<string>> List()
    {
        string stdout = await Run("cd " + RootArg(_root, "$HOME/.claude/skills") +
            " 2>/dev/null || exit 0; for n in *; do [ -d \"$n\" ] && printf '%s\\n' \"$n\"; done; true");
        // With an empty root the glob stays as the literal `*`, and this filter drops it. The
        // trailing `true` in the script keeps the exit code 0 when the last `[ -d ]` test fails.
        return stdout.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && l != "*")
            .OrderBy(n => n).ToList();
    }

    // Файлы уходят tar-архивом через stdin и распаковываются в root; владелец и права из архива
    // не переносятся (--no-same-owner/--no-same-permissions).
    public override async Task Write(string name, IReadOnlyDictionary<string, string> files)
    {
        // With no files there is no ssh call at all.
        if (files.Count == 0) return;
        using var ms = new MemoryStream();
        // PAX вместо GNU: PAX кодирует имена файлов UTF-8 без 100-байтного лимита.
        // leaveOpen: после закрытия писателя ms ещё читается целиком.
        using (var tar = new TarWriter(ms, TarEntryFormat.Pax, leaveOpen: true))
            foreach (var (rel, src) in files)
                await tar.WriteEntryAsync(src, name + "/" + rel);
        string root = RootArg(_root, "$HOME/.claude/skills");
        await Run($"mkdir -p {root} && cd {root} && tar -xf - --no-same-owner --no-same-permissions",
            ms.ToArray());
    }

    public override async Task Delete(string name, IEnumerable<string> rels)
    {
        var list = rels.ToList();
        if (list.Count == 0) return;
        // Удаляются только перечисленные файлы, затем пустые каталоги, — не весь каталог скилла.
        string script = $"cd {RootArg(_root, "$HOME/.claude/skills")}/{Q(name)} 2>/dev/null || exit 0; rm -f -- " +
            $"{string.Join(" ", list.Select(Q))}; find . -type d -empty -delete 2>/dev/null; true";
        await Run(script);
    }

    public override async Task<string?> Read(string name, string rel)
    {
        string r = await Run($"f={RootArg(_root, "$HOME/.claude/skills")}/{Q(name)}/{Q(rel)}; [ -f \"$f\" ] && {{ printf 'OK\\n'; cat \"$f\"; }} || true");
        // The OK marker tells an empty existing file (result "") apart from a missing one (null).
        // Slicing from 3 drops only the marker line.
        return r.StartsWith("OK\n") ? r[3..] : null;
    }

    // The bytes travel as base64, so the text decoding of ssh's output leaves them whole.
    public override async Task<byte[]?> ReadBytes(string name, string rel)
    {
        string r = await Run($"f={RootArg(_root, "$HOME/.claude/skills")}/{Q(name)}/{Q(rel)}; [ -f \"$f\" ] && {{ printf 'OK\\n'; base64 \"$f\"; }} || true");
        return r.StartsWith("OK\n") ? Convert.FromBase64String(r[3..]) : null;
    }

    // Запись = `Write` одного файла через временный файл: никакого экранирования произвольного текста.
    public override async Task WriteText(string name, string rel, string text)
    {
        string tmp = Path.GetTempFileName();
        // The temp file is deleted even when Write throws.
        try { await File.WriteAllTextAsync(tmp, text); await Write(name, new Dictionary<string, string> { [rel] = tmp }); }
        finally { File.Delete(tmp); }
    }
}
