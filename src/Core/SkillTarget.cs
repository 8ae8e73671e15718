using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stencil.Core;

/// <summary>Состояние скилла у цели. LinkTo непуст только у ссылки на папку (junction).</summary>
record SkillTree(bool Exists, string? LinkTo, Dictionary<string, string> Files);

/// <summary>Место, куда ставятся скиллы: локальная папка Claude или папка на SSH-сервере.
/// Оркестратор (<see cref="Installer"/>) ничего не знает, где именно файлы живут.</summary>
abstract class SkillTarget
{
    /// <summary>Стабильный ключ для state.json: "local" или "ssh:&lt;id&gt;" — по нему запись переживает переименование подключения и не путается с локальными установками.</summary>
    public abstract string Key { get; }
    /// <summary>Человекочитаемый корень для списка установленных.</summary>
    public abstract string DisplayRoot { get; }

    /// <summary>Состояние по имени: есть ли скилл, куда указывает ссылка, какие файлы с какими хешами.</summary>
    public abstract Task<Dictionary<string, SkillTree>> Scan(IEnumerable<string> names);
    /// <summary>
    /// Skill folder names at the target; the shown local version skips names starting with "." and
    /// sorts by name.
    /// </summary>
    public abstract Task<List<string>> List();
    /// <summary>Запись файлов скилла: files — пары «путь внутри скилла»→«локальный файл».</summary>
    public abstract Task Write(string name, IReadOnlyDictionary<string, string> files);
    public abstract Task Delete(string name, IEnumerable<string> rels);
    /// <summary>Текст файла внутри скилла; null — файла нет.</summary>
    public abstract Task<string?> Read(string name, string rel);
    /// <summary>Байты файла внутри скилла, для резервной копии любого файла; null — файла нет.</summary>
    public abstract Task<byte[]?> ReadBytes(string name, string rel);
    public abstract Task WriteText(string name, string rel, string text);
    /// <summary>Делает скилл видимым и в ~/.agents/skills (общий путь Codex и opencode): для локальной цели junction, иначе копия. Идемпотентно.</summary>
    public abstract Task ExposeSharedSkill(string name);

    /// <summary>
    /// One leading letter or digit, then up to 127 letters, digits, "_" or "-", so at most 128
    /// characters. Dots and path separators are excluded, so a name cannot leave the skills folder.
    /// </summary>
    protected static bool SafeSkillName(string? name) => name != null && Regex.IsMatch(name, @"\A[a-zA-Z0-9][a-zA-Z0-9_-]{0,127}\z");
    /// <summary>
    /// Remote keys are recognised by the "ssh:" prefix only; null counts as local.
    /// </summary>
    public static bool IsRemote(string? key) => key != null && key.StartsWith("ssh:");
}

/// <summary>~/.claude/skills с этой машины. Пути целиком снаружи (дефолты — из Env), чтобы юнит-тест ходил по тем же методам в отдельную папку.</summary>
class LocalTarget : SkillTarget
{
    readonly string _root, _sharedRoot;
    public LocalTarget(string? root = null, string? sharedRoot = null)
    {
        _root = root ?? Env.SkillsDir;
        _sharedRoot = sharedRoot ?? Path.Combine(Env.Home, ".agents", "skills");
    }

    public override string Key => "local";
    public override string DisplayRoot => _root;

    public override Task<Dictionary<string, SkillTree>> Scan(IEnumerable<string> names) => Task.Run(() =>
    {
        var state = new Dictionary<string, SkillTree>();
        // Distinct keeps a duplicate name from being scanned twice.
        foreach (var name in names.Distinct())
        {
            var dir = Path.Combine(_root, name);
            if (!Directory.Exists(dir)) { state[name] = new SkillTree(false, null, new()); continue; }
            // LinkTarget is non-null only for a link or junction, which is how a shared-folder
            // junction shows up in SkillTree.
            var link = new DirectoryInfo(dir).LinkTarget;
            var files = new Dictionary<string, string>();
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                try { files[Path.GetRelativePath(dir, file).Replace('\\', '/')] = Installer.HashFile(file); }
                catch (IOException) { }       // ярлык на себя или файл занят — сравнение пропускает такие записи
            state[name] = new SkillTree(true, link, files);
        }
        return state;
    });

    public override Task<List<string>> List() => Task.Run(() =>
        Directory.Exists(_root)
            ? Directory.GetDirectories(_root).Select(Path.GetFileName).Where(n => !n!.StartsWith(".")).OrderBy(n => n).Select(n => n!).ToList()
            : new List<string>());

    public override Task Write(string name, IReadOnlyDictionary<string, string> files) => Task.Run(() =>
    {
        foreach (var (rel, src) in files)
        {
            var dst = Path.Combine(_root, name, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // Existing files are overwritten; files absent from the map are left in place.
            File.Copy(src, dst, overwrite: true);
        }
    });

    public override Task Delete(string name, IEnumerable<string> rels) => Task.Run(() =>
    {
        foreach (var rel in rels)
            try { File.Delete(Path.Combine(_root, name, rel)); }
            catch (IOException ex) { Log.Write("не удалось удалить: " + ex.Message); }
    });

    public override Task<string?> Read(string name, string rel)
    {
        var p = Path.Combine(_root, name, rel);
        return Task.FromResult(File.Exists(p) ? File.ReadAllText(p) : null);
    }
    public override Task<byte[]?> ReadBytes(string name, string rel)
    {
        var p = Path.Combine(_root, name, rel);
        return Task.FromResult(File.Exists(p) ? File.ReadAllBytes(p) : null);
    }
    public override Task WriteText(string name, string rel, string text)
    {
        var p = Path.Combine(_root, name, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return Task.CompletedTask;
    }

    public override async Task ExposeSharedSkill(string name)
    {
        var src = Path.Combine(_root, name);
        if (!Directory.Exists(src)) return;
        var shared = Path.Combine(_sharedRoot, name);
        // A real folder with files at the top level is kept as is, so shared copies are not
        // replaced with a junction.
        if (Directory.Exists(shared) && new DirectoryInfo(shared).LinkTarget == null
            && Directory.GetFiles(shared).Length > 0) return;

        // mklink is a cmd built-in, so it runs through cmd /c. A junction needs no symlink
        // privilege, but its parent folder must exist.
        Directory.CreateDirectory(_sharedRoot);
        var (code, _, err) = await Proc.Run("cmd", ["/c", "mklink", "/J", Shell.A(shared), Shell.A(src)], TimeSpan.FromSeconds(10), I18n.ProbeOut);
        // Failure with the folder present means the entry already exists, so nothing is copied
        // over it.
        if (code != 0 && Directory.Exists(shared)) return;                // уже есть
        if (code != 0)
        {
             // Files are copied into place when the junction fails; later edits to the source are
             // not mirrored.
             Directory.CreateDirectory(Path.GetDirectoryName(shared)!);    // без прав на ссылки — копия (discovery файловый, контентно то же самое)
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var dst = Path.Combine(shared, Path.GetRelativePath(src, f));
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(f, dst, overwrite: true);
            }
            Log.Write($"«{name}» скопирован в .agents/skills ({err.Trim()})");
        }
    }

    /// <summary>
    /// Inside single quotes an embedded quote is escaped by doubling it, e.g. it's becomes 'it''s'.
    /// </summary>
    internal static string SingleQuote(string value) => "'" + value.Replace("'", "''") + "'";
}
