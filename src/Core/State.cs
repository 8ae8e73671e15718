/*
 * Holds the model for local launcher state saved in state.json and for the package catalog read
 * from the server. AppState.Load and Save read and write the whole state as indented camelCase
 * JSON; Save goes through a temporary file. The catalog classes pair Russian fields with English
 * ones, and their JsonIgnore properties choose English only when L.En is set and the English value
 * is non-empty, otherwise falling back to Russian. CatalogItem separately chooses the download
 * file, size, hash and manifest by whether an English build exists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stencil.Core
{
    // ── Локальное состояние ───────────────────────────────────────────

    internal class AppState
    {
        /// <summary>
        /// Each property initializer is the value a fresh install gets, and also the value used
        /// when state.json lacks that key.
        /// </summary>
        public string Server { get; set; } = Env.DefaultServer;
        public string Code { get; set; } = "";
        /// <summary>
        /// These flags default to true, so they stay on until the user saves false.
        /// </summary>
        public bool AutoUpdate { get; set; } = true;
        public bool Background { get; set; } = true;
        public bool Autostart { get; set; } = true;
        public string Theme { get; set; } = "system"; // system | light | dark
        public string Language { get; set; } = "auto"; // auto | ru | en
        public bool ClaudeConnect { get; set; } = true;
        /// <summary>
        /// Defaults to false and is set only by the code that shows the hint.
        /// </summary>
        public bool TrayHintShown { get; set; }
        public string? ClaudeWhere { get; set; }
        public List<string> ManualHosts { get; set; } = new(); // SSH-серверы, добавленные вручную в «Куда ставить»
        public List<string>? McpClients { get; set; } // null = решения ещё не было; [] = «ни в один»
        /// <summary>
        /// Keyed by catalog item id; each value records revision, language, files and notes of the
        /// installed copy.
        /// </summary>
        public Dictionary<string, InstalledItem> Installed { get; set; } = new(); // id → установленное

        // Каталог последней успешной синхронизации: лаунчер открывается мгновенно и без сети.
        public Catalog? CachedCatalog { get; set; }

        // SHA-256 файла пульта.
        public string? PultSha { get; set; }

        /// <summary>
        /// Lives beside machine-id.txt and server-slots.json in Env.AppDir.
        /// </summary>
        static string FilePath => Path.Combine(Env.AppDir, "state.json");

        /// <summary>
        /// Any read or parse error is logged and defaults are returned; a file holding JSON null
        /// also yields defaults.
        /// </summary>
        public static AppState Load()
        {
            // Key matching follows the camelCase policy with default case-sensitive matching, so
            // keys must be written as Save writes them, for example "autoUpdate".
            try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<AppState>(File.ReadAllText(FilePath), Json) ?? new(); }
            catch (Exception e) { Log.Write("state.json не прочитан: " + e.Message); }
            return new();
        }

        public void Save()
        {
            Directory.CreateDirectory(Env.AppDir);
            // The state is written to state.json.tmp and then moved over state.json, so an
            // interrupted write leaves the previous state.json in place instead of a half-written
            // one.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, FilePath, overwrite: true);
        }
        /// <summary>
        /// Shared by Load and Save, so both use the same key names.
        /// </summary>
        static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    }

    /// <summary>
    /// One entry per installed item in AppState.Installed.
    /// </summary>
    internal class InstalledItem
    {
        public int Rev { get; set; }
        public string? Kind { get; set; }
        /// <summary>
        /// Defaults to "ru"; CatalogItem.Lang supplies "en" or "ru" according to which build was
        /// chosen.
        /// </summary>
        public string Lang { get; set; } = "ru"; // с каким языком установлено
        public string? Path { get; set; }        // куда ставилось (показать пользователю)
        public DateTime At { get; set; }
        public string? Where { get; set; }         // выбор пользователя «Куда ставить»
        public string? LinkTo { get; set; }        // для dev-консоли: куда ведёт ссылка
        public Dictionary<string, string> Files { get; set; } = new(); // относительный путь → sha
        public Dictionary<string, FileNote> Notes { get; set; } = new(); // что изменилось относительно прошлой установки
    }

    // Объяснение обновления файла, накопленное локально
    internal class FileNote
    {
        /// <summary>
        /// FromRev and ToRev bound the update that the sections describe, for example 3 to 5.
        /// </summary>
        public int FromRev { get; set; }
        public int ToRev { get; set; }
        public DateTime At { get; set; }
        public List<SectionChange> Sections { get; set; } = new();
    }

    /// <summary>
    /// When both Old and New are set, the section existed before and after and its text changed.
    /// </summary>
    internal class SectionChange
    {
        public string? Title { get; set; }
        public string? Old { get; set; } // null — раздела не было
        public string? New { get; set; } // null — раздел удалён
    }

    // ── Каталог (пакеты) ──────────────────────────────────────────────

    internal class Catalog
    {
        public string? Updated { get; set; }
        public string? Boosty { get; set; }
        public List<Category> Categories { get; set; } = new();
        // Пакеты — разделы каталога; без пакетов группами служат категории.
        public List<Category>? Packages { get; set; }
        /// <summary>
        /// An empty Packages list counts as absent: Packages = [] falls back to Categories.
        /// </summary>
        [JsonIgnore] public List<Category> Groups => Packages is { Count: > 0 } p ? p : Categories;
        public Dictionary<string, TagText> Tags { get; set; } = new(); // смысл значка — понятным словом
        public List<CatalogItem> Items { get; set; } = new();
        public List<RetiredItem> Retired { get; set; } = new();
        public string? MoveTo { get; set; } // куда переехал сервер лаунчера
        public string? Role { get; set; }   // роль сервера
        public LauncherInfo? Launcher { get; set; }
        public PultInfo? Pult { get; set; }
        public string? DevConsole { get; set; } // путь к dev-консоли
        public LeaseInfo? Lease { get; set; }   // подписанная доверенность
        public Dictionary<string, ItemStat> Stats { get; set; } = new(); // id → загрузки и люди
    }

    internal class LeaseInfo
    {
        public int V { get; set; }
        public string? Device { get; set; }
        public string? Until { get; set; }
        public string? Sig { get; set; }
    }
    internal class PultInfo
    {
        public string? File { get; set; }
        public long Size { get; set; }
        public string? Sha256 { get; set; }
        public string? Updated { get; set; }
    }
    internal class ItemStat { public int Downloads { get; set; } public int People { get; set; } }

    internal class RetiredItem
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? TitleEn { get; set; }
        public string? ReplacedBy { get; set; }
        public string? ReplacedByEn { get; set; }
        /// <summary>
        /// Falls back to Title whenever English is off or TitleEn is null or empty; the "!" only
        /// silences the compiler, so a missing Title still yields null.
        /// </summary>
        [JsonIgnore] public string LocalTitle => L.En && !string.IsNullOrEmpty(TitleEn) ? TitleEn! : Title!;
        [JsonIgnore] public string LocalReplacedBy => L.En && !string.IsNullOrEmpty(ReplacedByEn) ? ReplacedByEn! : ReplacedBy!;
    }

    internal class TagText
    {
        public string? Ru { get; set; }
        public string? En { get; set; }
        /// <summary>
        /// With L.En set and En = "", this returns Ru.
        /// </summary>
        [JsonIgnore] public string? Local => L.En && !string.IsNullOrEmpty(En) ? En : Ru;
    }

    internal class Category
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? TitleEn { get; set; }
        /// <summary>
        /// Same fallback rule as RetiredItem.LocalTitle.
        /// </summary>
        [JsonIgnore] public string LocalTitle => L.En && !string.IsNullOrEmpty(TitleEn) ? TitleEn! : Title!;
        public string? Accent { get; set; }
    }

    internal class LauncherInfo
    {
        public string? Version { get; set; }
        public string? Date { get; set; }
        public string? Notes { get; set; }
        public string? NotesEn { get; set; }
        /// <summary>
        /// Returns Notes, possibly null, when NotesEn is null or empty.
        /// </summary>
        [JsonIgnore] public string? LocalNotes => L.En && !string.IsNullOrEmpty(NotesEn) ? NotesEn : Notes;
        public string? File { get; set; }
        public long Size { get; set; }
        public string? Sha256 { get; set; }
    }

    internal class ItemText
    {
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
        public string? Summary { get; set; }
        public string? Details { get; set; }
    }

    internal class CatalogItem
    {
        public string? Id { get; set; }
        // Пакет позиции; без него группа — категория.
        public string? Package { get; set; }
        /// <summary>
        /// Package wins whenever it is non-null, even if it is empty; Category is used only when
        /// Package is null.
        /// </summary>
        [JsonIgnore] public string? Group => Package ?? Category;
        public string? Kind { get; set; }
        public string? Category { get; set; }
        // target: conceptual install destination; the absolute path comes from Env.TargetDir.
        public string? Target { get; set; }
        /// <summary>
        /// Evaluated on each access from Kind and Target and never serialised.
        /// </summary>
        [JsonIgnore] public string TargetDir => Env.TargetDir(Kind, Target);
        public string? Open { get; set; }
        public string? OpenEn { get; set; }
        [JsonIgnore] public string? LocalOpen => L.En && !string.IsNullOrEmpty(OpenEn) ? OpenEn : Open;
        // title: display name / subtitle: display subtitle.
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
        public string? Icon { get; set; }
        public string? Color { get; set; }
        // summary: short description. details: full text.
        public string? Summary { get; set; }
        public string? Details { get; set; }
        public ItemText? En { get; set; } // english text of this record
        public string? NotesEn { get; set; }
        /// <summary>
        /// Each Local text property chooses its field on its own, so an English title can show
        /// beside a Russian summary when only En.Title is filled.
        /// </summary>
        [JsonIgnore] public string? LocalTitle => Pick(Title, e => e.Title);
        [JsonIgnore] public string? LocalSubtitle => Pick(Subtitle, e => e.Subtitle);
        [JsonIgnore] public string? LocalSummary => Pick(Summary, e => e.Summary);
        [JsonIgnore] public string? LocalDetails => Pick(Details, e => e.Details);
        [JsonIgnore] public string? LocalNotes => L.En && !string.IsNullOrEmpty(NotesEn) ? NotesEn : Notes;
        /// <summary>
        /// The English selector runs twice, once for the test and once for the result; a null En or
        /// an empty English field returns the Russian value.
        /// </summary>
        string? Pick(string? ru, Func<ItemText, string?> en) => L.En && En != null && !string.IsNullOrEmpty(en(En)) ? en(En) : ru;
        // tags: badge symbols.
        public List<string> Tags { get; set; } = new();
        public bool Hidden { get; set; }
        public int Rev { get; set; }
        public string? Date { get; set; }
        public string? Notes { get; set; }
        public string? File { get; set; }
        public long Size { get; set; }
        public string? Sha256 { get; set; }
        // English build of the package, if any.
        public string? FileEn { get; set; }
        public long SizeEn { get; set; }
        public string? Sha256En { get; set; }
        public Dictionary<string, string>? Manifest { get; set; }
        public Dictionary<string, string>? ManifestEn { get; set; }
        /// <summary>
        /// Prefers the manifest of the chosen build, then Manifest, then ManifestEn; with UseEn
        /// false and Manifest null, ManifestEn is still returned.
        /// </summary>
        [JsonIgnore] public Dictionary<string, string>? LangManifest => (UseEn ? ManifestEn : Manifest) ?? Manifest ?? ManifestEn;
        /// <summary>
        /// English files need both L.En and a non-empty FileEn, so English titles can appear while
        /// the Russian package is installed.
        /// </summary>
        [JsonIgnore] public bool UseEn => L.En && !string.IsNullOrEmpty(FileEn);
        [JsonIgnore] public string? LangFile => UseEn ? FileEn : File;
        /// <summary>
        /// LangFile, LangSize and LangSha all depend on UseEn, so the file, its size and its hash
        /// always come from the same build.
        /// </summary>
        [JsonIgnore] public long LangSize => UseEn ? SizeEn : Size;
        [JsonIgnore] public string? LangSha => UseEn ? Sha256En : Sha256;
        /// <summary>
        /// Stored in InstalledItem.Lang and shown as the language the item was installed with.
        /// </summary>
        [JsonIgnore] public string Lang => UseEn ? "en" : "ru";
        public List<HistoryEntry> History { get; set; } = new();
        // setup: имена шагов настройки (см. Setup.Run); неизвестные пропускаются.
        public List<string> Setup { get; set; } = new();
        // requires — list of item ids this item depends on.
        public List<string> Requires { get; set; } = new();
        /// <summary>
        /// Defaults to true when the catalog omits the key.
        /// </summary>
        public bool Claude { get; set; } = true;
    }

    internal class HistoryEntry
    {
        /// <summary>
        /// HistoryEntry holds NotesEn beside Notes but has no English fallback property of its own.
        /// </summary>
        public int Rev { get; set; }
        public string? Date { get; set; }
        public string? Notes { get; set; }
        public string? NotesEn { get; set; }
    }
}
