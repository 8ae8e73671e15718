/*
 * Gathers every path the app uses and the checks that detect installed editors. Folders come from
 * Windows special folders: app data lives under local application data, install targets for skills
 * and pyRevit and CEP extensions sit under the user profile or roaming data, and any other kind
 * goes to a folder in Documents. It also derives a stable anonymous device id, trims the assembly
 * version, shortens paths for display, and reads the pyRevit config for extension folders that are
 * already registered.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Stencil.Core;

/// <summary>
/// Все пути и обнаружение редакторов в одном месте.
/// </summary>
internal static class Env
{
    public const string DefaultServer = "https://catalog.example";
    public const string AppName = "Stencil";

    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Обезличенный код машины: SHA-256 от MachineGuid (фолбэк — сгенерированный id в appdata).</summary>
    private static string? _deviceId;
    /// <summary>
    /// Computed on first read, then reused from the field.
    /// </summary>
    public static string DeviceId => _deviceId ??= MakeDeviceId();

    private static string MakeDeviceId()
    {
        string? raw = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The 64-bit registry view is opened explicitly so the same key is read whatever
                // the process bitness; any failure leaves raw null and falls through to the file.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                raw = key?.GetValue("MachineGuid") as string;
            }
            catch { }
        }
        // нет машинного id — GUID, сохранённый в appdata (при первом запуске генерируется)
        if (string.IsNullOrWhiteSpace(raw))
        {
            // The fallback id is kept in device.id so later runs hash the same value; if reading
            // and writing both fail, a fresh GUID is used for this run only.
            var file = Path.Combine(AppDir, "device.id");
            try { raw = File.Exists(file) ? File.ReadAllText(file).Trim() : null; } catch { }
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = Guid.NewGuid().ToString();
                try { Directory.CreateDirectory(AppDir); File.WriteAllText(file, raw); } catch { }
            }
        }
        // The raw id is trimmed, lowercased and prefixed before SHA-256, and only the first 16 of
        // the 32 hash bytes are kept, giving a 32-character lowercase hex string.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("stencil-device:" + raw.Trim().ToLowerInvariant())).AsSpan(0, 16)).ToLowerInvariant();
    }

    public static string AppDir => Path.Combine(Local, AppName);
    public static string InstalledExe => Path.Combine(AppDir, "Stencil.exe");
    public static string DownloadsDir => Path.Combine(AppDir, "downloads");
    public static string StagingDir => Path.Combine(AppDir, "staging");
    public static string BackupsDir => Path.Combine(AppDir, "backups");
    public static string OriginalsDir => Path.Combine(AppDir, "originals");
    public static string LogFile => Path.Combine(AppDir, "log.txt");
    public static string LeaseFile => Path.Combine(AppDir, "lease.json");
    public static string PultFile => Path.Combine(AppDir, "pult.json");
    public static string DownloadsFolder => Path.Combine(Home, "Downloads");
    /// <summary>Куда установлять навыки Claude Code по умолчанию — пользовательская папка навыков.</summary>
    public static string SkillsDir => Path.Combine(Home, ".claude", "skills");
    /// <summary>pyRevit — через %APPDATA%.</summary>
    public static string PyRevitDir => Path.Combine(Roaming, "pyRevit");
    public static string PyRevitExtDir => Path.Combine(PyRevitDir, "Extensions");
    public static string CepExtDir => Path.Combine(Roaming, "Adobe", "CEP", "extensions");
    public static string FilesDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppName);

    /// <summary>Путь к этому .exe.</summary>
    public static string? ExePath => System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Environment.ProcessPath;

    /// <summary>Версия приложения — из сборки (major.minor.build), без ревизии, build не меньше 0.</summary>
    public static Version AppVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            // Build is -1 when the version has only two parts, so it is clamped: 1.4 becomes
            // 1.4.0.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    public static bool ClaudeCodeFound => Directory.Exists(Path.Combine(Home, ".claude"));
    /// <summary>
    /// True if any one of three pyRevit markers exists: the config file, or a pyRevit-Master folder
    /// in roaming data or in Program Files.
    /// </summary>
    public static bool PyRevitFound =>
        File.Exists(Path.Combine(PyRevitDir, "pyRevit_config.ini"))
        || Directory.Exists(Path.Combine(Roaming, "pyRevit-Master"))
        || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "pyRevit-Master"));

    public static bool RevitRunning => Process.GetProcessesByName("Revit").Length > 0;

    /// <summary>Путь для показа в строке состояния: известные пути сворачиваются в %VAR%.</summary>
    public static string DisplayPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        var pairs = new[] { (Documents: Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Tok: L.T("documents")), (Local, Tok: "%LOCALAPPDATA%"), (Roaming, Tok: "%APPDATA%"), (Home, Tok: "%USERPROFILE%") };
        foreach (var (prefix, tok) in pairs)
            if (!string.IsNullOrEmpty(prefix) && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return tok + path[prefix.Length..];
        return path;
    }

    /// <summary>Куда установить: пользовательская папка навыков / расширения pyRevit и CEP / папка материалов.</summary>
    public static string TargetDir(string kind, string target) => kind switch
    {
        "claude-skill" => Path.Combine(SkillsDir, target),
        "pyrevit-extension" => Path.Combine(PyRevitExtDir, target),
        "cep-extension" => Path.Combine(CepExtDir, target),
        _ => Path.Combine(FilesDir, target),
    };

    /// <summary>Пути из userextensions в pyRevit_config.ini, где уже лежит это расширение или которые сами им названы.</summary>
    public static List<string> PyRevitDuplicates(string extensionFolder)
    {
        var paths = new List<string>();
        try
        {
            var ini = Path.Combine(PyRevitDir, "pyRevit_config.ini");
            if (!File.Exists(ini)) return paths;
            foreach (var line in File.ReadAllLines(ini))
            {
                var t = line.Trim();
                if (!t.StartsWith("userextensions", StringComparison.OrdinalIgnoreCase)) continue;
                // Text after the first '=' must be a JSON array of strings; a line without '=' is
                // parsed whole, and any parse error ends the scan in the catch, returning the
                // paths found so far.
                var json = t[(t.IndexOf('=') + 1)..].Trim();
                // A path counts if it already holds a subfolder named after the extension, or if
                // its own last segment equals that name, ignoring case and trailing slashes.
                foreach (var p in System.Text.Json.JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>())
                    if (!string.IsNullOrWhiteSpace(p) && (Directory.Exists(Path.Combine(p, extensionFolder)) || Path.GetFileName(p.TrimEnd('\\', '/')).Equals(extensionFolder, StringComparison.OrdinalIgnoreCase)))
                        paths.Add(p);
            }
        }
        catch (Exception ex) { Log.Write("pyRevit ini: " + ex.Message); }
        return paths;
    }
}
