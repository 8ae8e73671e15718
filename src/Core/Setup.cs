/*
 * Runs named setup steps for installed catalog items, either on this computer (Run) or for a skill
 * on a target that may be an SSH server (RunRemote). Run dispatches by step name, while RunRemote
 * handles only "bridge-settings" and the Adobe "-settings" steps. Both catch every exception and
 * log it, so a failing step never reaches the caller. Remote steps shift local bridge ports by the
 * slot that ServerSlots remembers for the host, then write settings and .env files through
 * SkillTarget.WriteText. Adobe step names are decoded against AdobePorts, and Adobe key files are
 * created on first request.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace Stencil.Core
{
    // Шаги настройки пакета по имени: каждый отдельный и повторяемый.
    internal static class Setup
    {
        public static void Run(string step, string target)
        {
            try
            {
                switch (step)
                {
                    case "pyrevit-routes": EnablePyRevitRoutes(); break;
                    case "bridge-settings": WriteBridgeSettings(target); break;
                    case "cep-debug": EnableCepDebug(); break;
                    // For "photoshop-token", AdobeStep yields "photoshop", and the key file is
                    // created if it is absent; the returned key is not used here.
                    case var s when AdobeStep(s, "-token") is { } app: EnsureAdobeToken(app); break;
                    // Recognising the settings steps here keeps them out of the "unknown step"
                    // log; they do nothing locally.
                    case var s when AdobeStep(s, "-settings") != null: break; // только на сервере (RunRemote)
                    default: Log.Write("неизвестный шаг настройки: " + step); break;
                }
            }
            catch (Exception e) { Log.Write("настройка " + step + ": " + e.Message); }
        }

        // Шаг, относящийся к SSH-серверу: на нём живёт Claude и MCP, на компьютере — Revit.
        public static async Task RunRemote(string step, SkillTarget t, string skill)
        {
            try
            {
                // Adobe settings steps are handled first; after that only "bridge-settings"
                // continues, and any other step returns without logging.
                if (AdobeStep(step, "-settings") is { } app) { await AdobeSettingsRemote(t, skill, app); return; }
                if (step != "bridge-settings") return;
                // With slot 2 remembered for the host, the URL gets BridgePort + 200; with no
                // remembered slot, or a non-ssh target, it gets BridgePort unchanged.
                var port = RemotePort(t, Diagnostics.BridgePort);
                var cfg = new Dictionary<string, string>
                {
                    ["library"] = Path.Combine(Env.FilesDir, "Шаблон АИ").Replace('\\', '/'),
                    ["skills"] = "~/.claude/skills",
                    ["revit_url"] = $"http://127.0.0.1:{port}",
                };
                // Written without the existence check that WriteBridgeSettings does locally, and
                // with the server-side skills path and the forwarded port.
                await t.WriteText(skill, "scripts/local_settings.json",
                    JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
                await SyncBridgeToken(t, skill);
            }
            catch (Exception e) { Log.Write($"настройка на сервере {step}: {e.Message}"); }
        }

        // Revit живёт на компьютере, а читают его с сервера через проброс: ключ моста с компьютера
        // и адрес проброса пишутся одной записью в .env навыка на сервере.
        public static async Task<bool> SyncBridgeToken(SkillTarget t, string skill = "revit-bridge")
        {
            var tokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Stencil", "bridge", "token.txt");
            // Without a local bridge key nothing is written, and the caller gets false.
            if (!File.Exists(tokenFile)) return false;
            var token = File.ReadAllText(tokenFile).Trim();
            // The whole .env is built from the URL, the key and the output folder, so the key and
            // the address always arrive together.
            await t.WriteText(skill, ".env",
                $"# Записано Stencil: Revit на компьютере доступен через проброс SSH (VS Code), ключ — моста Stencil на компьютере\n"
                + $"REVIT_AI_URL=http://127.0.0.1:{RemotePort(t, Diagnostics.BridgePort)}\nREVIT_AI_TOKEN={token}\nREVIT_AI_OUT=~/stencil-out\n");
            Log.Write("ключ моста передан на сервер");
            return true;
        }

        // Мост слушает порт моста этого компьютера; до сервера он доходит проброс SSH, порт
        // которого сдвинут слотом. Хост без запомненного слота — слот 0, порт исходный.
        static int RemotePort(SkillTarget t, int localPort)
            => !t.Key.StartsWith("ssh:") ? localPort
               : ServerSlots.RemotePort(localPort, ServerSlots.Known(t.Key["ssh:".Length..]));

        // ── мосты к программам Adobe ──────────────────────────────────────
        // Мосты устроены одинаково; различается только порт приложения.

        public static readonly Dictionary<string, int> AdobePorts = new() { ["illustrator"] = 48886, ["photoshop"] = 48887 };

        // "illustrator-settings" → "illustrator"; без известного приложения — не шаг (null).
        static string? AdobeStep(string step, string suffix)
            => step.EndsWith(suffix) && AdobePorts.ContainsKey(step[..^suffix.Length]) ? step[..^suffix.Length] : null;

        // Включает PlayerDebugMode для расширений Adobe (CSXS.9–13).
        static void EnableCepDebug()
        {
            // Covers CSXS.9 through CSXS.13 inclusive, five keys; CreateSubKey opens a key that
            // exists and creates one that does not.
            for (int v = 9; v <= 13; v++)
                using (var k = Registry.CurrentUser.CreateSubKey($@"Software\Adobe\CSXS.{v}"))
                    k.SetValue("PlayerDebugMode", "1");
            Log.Write("расширения Adobe: PlayerDebugMode включён (CSXS.9–13)");
        }

        /// <summary>
        /// For "illustrator" this is AppData\illustrator-ai\token.txt under the roaming application
        /// data folder.
        /// </summary>
        static string AdobeTokenFile(string app) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"{app}-ai", "token.txt");

        /// <summary>
        /// The key is created only when the file is missing; later calls return the stored text,
        /// trimmed. A new key is 16 random bytes written as 32 lowercase hex characters.
        /// </summary>
        static string EnsureAdobeToken(string app)
        {
            var f = AdobeTokenFile(app);
            if (!File.Exists(f))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f)!);
                File.WriteAllText(f, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
                Log.Write("создан ключ моста к " + app);
            }
            return File.ReadAllText(f).Trim();
        }

        static async Task AdobeSettingsRemote(SkillTarget t, string skill, string app)
        {
            var token = EnsureAdobeToken(app);
            var port = RemotePort(t, AdobePorts[app]);
            // For "photoshop" the prefix becomes "PHOTOSHOP_AI_", giving PHOTOSHOP_AI_URL,
            // PHOTOSHOP_AI_TOKEN and PHOTOSHOP_AI_OUT.
            var p = app.ToUpperInvariant() + "_AI_";
            await t.WriteText(skill, ".env",
                $"# Written by Stencil: {app} on the computer is reached through the SSH forward (VS Code), key from the computer's bridge\n"
                + $"{p}URL=http://127.0.0.1:{port}\n{p}TOKEN={token}\n{p}OUT=~/{app}-out\n");
            // A forward is registered only for ssh targets: from the app's fixed local port to the
            // slot-shifted remote port, for example 48886 to 49086 in slot 2.
            if (t.Key.StartsWith("ssh:"))
                Diagnostics.AddForward(t.Key["ssh:".Length..], AdobePorts[app], port);
            Log.Write($"мост к {app}: настройки переданы на сервер");
        }

        // Включает Routes в конфиге pyRevit (с резервной копией). Если файла нет — включит пользователь.
        static void EnablePyRevitRoutes()
        {
            var ini = Path.Combine(Env.PyRevitDir, "pyRevit_config.ini");
            if (!File.Exists(ini)) { Log.Write("pyRevit_config.ini нет — Routes включит пользователь"); return; }
            var lines = File.ReadAllLines(ini).ToList();
            // Section headers match case-insensitively and ignore surrounding spaces, so "
            // [Routes] " is found.
            var sec = lines.FindIndex(l => l.Trim().Equals("[routes]", StringComparison.OrdinalIgnoreCase));
            // With no section, a blank line, the header and the flag are appended at the end of
            // the file.
            if (sec < 0) { lines.Add(""); lines.Add("[routes]"); lines.Add("enabled = true"); }
            else
            {
                // The section ends at the next line that starts with "["; when there is none, it
                // runs to the end of the file.
                var end = lines.FindIndex(sec + 1, l => l.TrimStart().StartsWith("["));
                if (end < 0) end = lines.Count;
                // The count end - sec - 1 limits the search to the lines between the header and
                // the next section.
                var en = lines.FindIndex(sec + 1, end - sec - 1, l => l.TrimStart().StartsWith("enabled", StringComparison.OrdinalIgnoreCase));
                // "Enabled = True" becomes "Enabled=True" once spaces are removed, so it matches
                // and the method returns before any backup or write.
                if (en >= 0 && lines[en].Replace(" ", "").EndsWith("=true", StringComparison.OrdinalIgnoreCase)) return;
                // A missing flag is inserted directly under the header; an existing line with
                // another value is replaced.
                if (en >= 0) lines[en] = "enabled = true"; else lines.Insert(sec + 1, "enabled = true");
            }
            // The backup is taken just before writing, so it holds the file as it was before this
            // change and replaces any earlier backup.
            File.Copy(ini, ini + ".stencil-backup", overwrite: true);
            File.WriteAllLines(ini, lines);
            Log.Write("pyRevit Routes включён");
        }

        // только если файла ещё нет — существующие настройки пользователя не трогаем
        static void WriteBridgeSettings(string skillDir)
        {
            // Inside the skill folder that the caller passes as target.
            var f = Path.Combine(skillDir, "scripts", "local_settings.json");
            if (File.Exists(f)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            var cfg = new Dictionary<string, string>
            {
                ["library"] = Path.Combine(Env.FilesDir, "Шаблон АИ").Replace('\\', '/'),
                ["skills"] = Env.SkillsDir.Replace('\\', '/'),
                ["revit_url"] = $"http://localhost:{Diagnostics.BridgePort}",
            };
            // Unlike the server version, this uses localhost and the unshifted bridge port,
            // because Revit runs on this same computer.
            File.WriteAllText(f, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
            Log.Write("записаны настройки моста: " + f);
        }
    }
}
