using System.Text.RegularExpressions;

namespace Stencil.Core
{
    // Слоты серверов. Несколько компьютеров с одним SSH-сервером: каждому — свой номер слота,
    // и порты MCP соседних машин на сервере не пересекаются. Номера ведёт сам сервер (файл slots
    // под замком flock); занятость слота без записи проверяется запросом к его порту.
    internal static class ServerSlots
    {
        /// <summary>
        /// Each slot shifts the remote port by 100, so local port 48884 in slot 3 becomes 49184 on
        /// the server.
        /// </summary>
        public const int Step = 100;  // смещение remote-порта на слот
        /// <summary>
        /// Slots run 0 to 9. The acquire script stops searching at this bound and then prints an
        /// empty slot.
        /// </summary>
        public const int Max = 10;    // слоты 0..9

        static string IdFile => Path.Combine(Env.AppDir, "machine-id.txt");
        static string CacheFile => Path.Combine(Env.AppDir, "server-slots.json"); // хост → последний слот (для «уже было»)

        /// <summary>Id машины: 16 hex, случайный, не содержит имени компьютера.</summary>
        public static string MachineId
        {
            get
            {
                // Once the file exists its contents are reused as they are, so the id stays stable
                // across renames of the computer.
                if (File.Exists(IdFile)) return File.ReadAllText(IdFile).Trim();
                Directory.CreateDirectory(Env.AppDir);
                // Eight random bytes give 16 lowercase hex characters. The id does not depend on
                // the machine name.
                var id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                File.WriteAllText(IdFile, id);
                return id;
            }
        }

        /// <summary>Slug имени компьютера для имени сервера в /mcp (a-z0-9-, не длиннее 24).</summary>
        public static string MachineSlug(string? machineName = null)
        {
            // Each run of characters outside a-z0-9 collapses to one dash, so "Design PC #2"
            // becomes "design-pc-2".
            var s = Regex.Replace((machineName ?? Environment.MachineName).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            // An empty result falls back to "pc". Cutting to 24 characters can leave a trailing
            // dash, which is trimmed again.
            return s.Length == 0 ? "pc" : (s.Length > 24 ? s[..24].TrimEnd('-') : s);
        }

        /// <summary>Remote-порт слота: на сервере свой MCP, слот 0 — исходный порт.</summary>
        public static int RemotePort(int localPort, int slot) => localPort + slot * Step;

        /// <summary>Имя MCP-сервера на сервере: слот 0 — «stencil», остальные с машиной.</summary>
        public static string McpName(int slot, string? machineName = null)
            => slot == 0 ? "stencil" : "stencil-" + MachineSlug(machineName);

        /// <summary>Последний слот на этом хосте — только подсказка, не источник правды.</summary>
        public static int Known(string host) => Load().GetValueOrDefault(host);

        static Dictionary<string, int> Load()
        {
            // A missing, unreadable or malformed cache counts as empty, so Known returns slot 0
            // for every host.
            try { return File.Exists(CacheFile) ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(CacheFile)) ?? new() : new(); }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { return new(); }
        }

        static void Remember(string host, int slot)
        {
            // This reads and rewrites the whole map, so other hosts' entries are kept. The write
            // is not atomic.
            var m = Load();
            m[host] = slot;
            Directory.CreateDirectory(Env.AppDir);
            File.WriteAllText(CacheFile, System.Text.Json.JsonSerializer.Serialize(m));
        }

        /// <summary>
        /// This is POSIX single quoting: each ' becomes '\'' so the value stays one shell word.
        /// </summary>
        static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";

        // JSON-RPC ping без initialize: код 200 — MCP с нашим ключом, 000 — на порту никого.
        public static string Probe(string token, string port) =>
            $"curl -s -m 3 -o /dev/null -w '%{{http_code}}' -X POST -H 'Content-Type: application/json' "
            + $"-H {Q("Authorization: Bearer " + token)} "
            + $"-d '{{\"jsonrpc\":\"2.0\",\"id\":0,\"method\":\"ping\"}}' http://127.0.0.1:{port}/mcp 2>/dev/null";

        /// <summary>
        /// Скрипт занятия слота на сервере. Под flock проверка и запись не разойдутся.
        /// Свой слот ищется по id — новое имя машины получит тот же номер. Слот без записи
        /// берётся, если на его порту никто не отвечает (000) или отвечает MCP с нашим ключом (200).
        /// </summary>
        public static string AcquireScript(string id, string name, string token, int mcpLocalPort, string dir = "$HOME/.stencil")
        {
            // With no token, every slot without a record counts as free ("000"). Otherwise curl
            // probes port mcpLocalPort+i*Step inside the shell loop.
            var cond = token == null ? "000" : $"$({Probe(token, $"$(({mcpLocalPort}+i*{Step}))")})";
            return
                $"d=\"{dir}\"; mkdir -p \"$d\"; f=\"$d/slots\"; touch \"$f\"; "
                // Замок между компьютерами: выбор и запись слота не разойдутся.
                + "exec 9>>\"$f.lock\"; command -v flock >/dev/null 2>&1 && flock 9; "
                + $"id={Q(id)}; s=$(awk -v id=\"$id\" '$2==id{{print $1; exit}}' \"$f\")"
                + $"; if [ -z \"$s\" ]; then i=0; while [ $i -lt {Max} ]; do "
                + $"if ! awk -v i=$i '$1==i{{x=1}} END{{exit !x}}' \"$f\"; then "  // любая запись про слот i — он занят
                + $"c={cond}; if [ \"$c\" = 000 ] || [ \"$c\" = 200 ]; then s=$i; break; fi; fi; "
                + $"i=$((i+1)); done; [ -n \"$s\" ] && printf '%s %s %s\\n' \"$s\" \"$id\" {Q(name)} >> \"$f\"; fi; "
                + "echo \"slot=$s\"";
        }

        /// <summary>
        /// На сервере: «id занятого» → slot 0..9. Повтор с тем же id возвращает ТОТ ЖЕ слот.
        /// </summary>
        public static async Task<(int? Slot, string? Problem)> Acquire(string host, string? token, int mcpLocalPort,
            Func<string, Task<(int Code, string Out, string Err)>>? run = null)
        {
            // The default runs the script over SSH with a 60 s timeout. Tests can pass their own
            // runner.
            run ??= script => SshTarget.Ssh(host, script, null, timeout: 60);
            var (code, stdout, stderr) = await run(AcquireScript(MachineId, MachineSlug(), token, mcpLocalPort));
            if (code != 0)
                return (null, ((stderr ?? "").Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? $"ssh {code}"));
            var m = Regex.Match(stdout ?? "", @"slot=(\d*)");
            // "slot=" with no digits means all Max slots are taken.
            if (!m.Success || m.Groups[1].Value.Length == 0)
                return (null, L.T("mcp.noSlot", Max));
            var slot = int.Parse(m.Groups[1].Value);
            // The slot is cached only as a hint for later remote port calculations. The server
            // file stays authoritative.
            Remember(host, slot);
            return (slot, null);
        }
    }
}
