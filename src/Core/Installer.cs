using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Stencil.Core;

using static Env;

/// <summary>
/// Устанавливает и удаляет элементы каталога.
///
/// Ставятся только те файлы, которые пользователь не менял: если файл у
/// пользователя тот же, что был в прошлой ревизии — обновляем; если он
/// совпадает с новым — ничего не делаем; иначе файл его, и наш мы пропускаем.
///
/// Занятый файл (например, открытый в Revit) обновить нельзя — тогда ничего не
/// трогаем и просим закрыть программу. Что поменялось в новой ревизии для
/// оставленных пользователю файлов, записываем заметками по разделам.
/// </summary>
class Installer(AppState state)
{
    private readonly AppState _state = state;
    private bool _adopting;

    const int MaxSection = 20000;

    /// <summary>Активная цель установки на этой машине.</summary>
    public Func<SkillTarget> SkillsTarget { get; set; } = () => new LocalTarget();

    /// <summary>Какая цель у этого элемента: у навыков — настроенная, у прочих — никакой.</summary>
    public SkillTarget TargetFor(CatalogItem item) =>
        item.Kind == "claude-skill" ? SkillsTarget() : null;

    /// <summary>Откуда установлено. Свои — это local.</summary>
    public static string WhereOf(InstalledItem inst) => inst?.Where ?? "local";

    /// <summary>Скачать, проверить хэш и поставить. adopt — принять уже лежащие
    /// файлы с этим именем как прошлую ревизию.</summary>
    public async Task<InstallResult> Install(Api api, CatalogItem item,
        IProgress<Progress> progress, CancellationToken ct, bool adopt = false)
    {
        Directory.CreateDirectory(DownloadsDir);
        var zip = Path.Combine(DownloadsDir, $"{item.Id}-r{item.Rev}-{item.Lang}.zip");

        progress.Report(new("download", 0));
        // Download fills 0–0.8 of the progress bar. Unpack and install report fixed points after
        // it.
        await api.Download(item.LangFile, item.LangSize, item.LangSha, zip,
            new Progress<double>(p => progress.Report(new("download", p * .8))), ct);

        progress.Report(new("unpack", .82));
        var staging = Path.Combine(StagingDir, item.Id);
        var newFiles = await Task.Run(() =>
        {
            // Staging is cleared so leftovers from an earlier extract do not end up in HashTree.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, staging);
            // Keys are relative paths with '/' separators, matching the relative-path keys used by
            // the remote scan and state.
            return HashTree(staging);
        }, ct);

        progress.Report(new("install", .9));
        var tg = TargetFor(item);

        // A target counts as remote only when its key says so. Otherwise the install is local even
        // for skills.
        var remote = tg is not null && SkillTarget.IsRemote(tg.Key) ? tg : null;

        // Куда ставим: на удалённой цели — под её корень, иначе в папку элемента.
        var target = remote is not null ? remote.DisplayRoot + "/" + item.Target : item.TargetDir;

        _state.Installed.TryGetValue(item.Id, out var prev);

        // Запись есть, но ведёт в другое место. Правки прошлой машины к новой
        // не относятся.
        if (prev is not null && WhereOf(prev) != (remote?.Key ?? "local")) prev = null;

        // Принять то, что уже лежит под этим именем, как прошлую ревизию.
        if (adopt && prev is null)
            prev = new InstalledItem
            {
                Rev = item.Rev, Kind = item.Kind, Lang = item.Lang, Path = target, Files = newFiles,
                Where = remote?.Key,
            };
        var notes = prev?.Notes ?? new();
        // Plan reads this field rather than a parameter, so it must be set before any Plan call in
        // this install.
        _adopting = adopt;

        // Папка навыка может оказаться ссылкой наружу. Тогда файлы не трогаем и
        // резервных копий не делаем — только составляем план и храним оригиналы.
        string? link = null;
        Dictionary<string, string>? linked = null;
        if (item.Kind == "claude-skill")
        {
            var scanned = remote is not null
                ? await remote.Scan([item.Target])
                : await new LocalTarget(Path.GetDirectoryName(target)).Scan([item.Target]);
            var tree = scanned[item.Target];
            if (tree.LinkTo is not null) { link = tree.LinkTo; linked = tree.Files; }
        }

        InstallResult result;
        if (link is not null)
        {
            // Behind a link every differing tracked file is kept, not only text. No file is ever
            // written or backed up there.
            _adopting = true; // чужие оригиналы ссылки принимаем безусловно
            prev ??= new()
            {
                Rev = item.Rev, Kind = item.Kind, Lang = item.Lang, Path = target,
                Files = newFiles, Where = remote?.Key,
            };
            var plan = Plan(item.Id, staging, newFiles, prev, item.Rev, notes,
                rel => linked.GetValueOrDefault(rel));
            // Originals are saved only after Plan has run. Plan reads the previous revision's
            // originals, and SaveOriginals replaces them.
            SaveOriginals(item.Id, staging, newFiles.Keys);
            result = new() { KeptMine = plan.KeptMine, NewNotes = plan.NewNotes };
        }
        else if (remote is not null)
        {
            result = await ApplyRemote(remote, item, staging, newFiles, prev, notes);
            foreach (var s in item.Setup ?? []) await Setup.RunRemote(s, remote, item.Target);
        }
        else
        {
            result = await Task.Run(() => Apply(item.Id, staging, target, newFiles, prev, item.Rev, notes), ct);
            foreach (var s in item.Setup ?? []) Setup.Run(s, target);
        }

        // The record is replaced wholesale. notes is the same dictionary Plan and Apply modified.
        _state.Installed[item.Id] = new()
        {
            Rev = item.Rev, Kind = item.Kind, Lang = item.Lang, Path = target, At = DateTime.Now,
            Files = newFiles, Notes = notes, Where = remote?.Key, LinkTo = link,
        };
        _state.Save();

        if (tg is not null) await tg.ExposeSharedSkill(item.Target);

        // Cleanup runs after the state is saved. A failure here is only logged.
        TryDelete(() => Directory.Delete(staging, true));
        TryDelete(() => File.Delete(zip));
        progress.Report(new("done", 1));
        Log.Write($"установлен {item.Id} r{item.Rev} {item.Lang} → {target}");
        return result;
    }

    /// <summary>Текстовый файл раздела — его сравнивают по разделам.</summary>
    public static bool IsText(string rel) =>
        Path.GetExtension(rel).ToLowerInvariant() is
            ".md" or ".py" or ".js" or ".txt" or ".csv" or ".css" or ".yml"
            or ".ini" or ".env" or ".ps1" or ".bat" or ".xml" or ".svg" or ".json"
            or ".yaml" or ".toml" or ".html";

    /// <summary>Где лежит оригинал файла из конкретной ревизии.</summary>
    public static string OriginalPath(string id, string rel) =>
        Path.Combine(OriginalsDir, id, rel);

    // ---------- применение ----------

    private InstallResult Apply(string id, string staging, string target,
        Dictionary<string, string> newFiles, InstalledItem prev, int newRev, Dictionary<string, FileNote> notes)
    {
        var result = new InstallResult();
        var oldFiles = prev?.Files ?? new();

        // Сначала проверяем, что все нужные файлы можно заменить: если Revit
        // держит один из них — ничего не трогаем, иначе элемент останется
        // наполовину новым.
        foreach (var rel in newFiles.Keys.Concat(oldFiles.Keys).Distinct())
        {
            var path = Path.Combine(target, rel);
            if (!File.Exists(path)) continue;
            // The stream is opened and closed at once. It only tests that the file can be locked.
            try { using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new IOException(L.T("file.busy", Path.GetFileName(path)) + " " + (RevitRunning ? L.T("file.close_revit") : L.T("file.close_it"))); }
        }

        // Текущий файл пользователя — от него и отсчитываем, что менялось.
        string current(string rel)
        {
            var f = Path.Combine(target, rel);
            return File.Exists(f) ? HashFile(f) : null;
        }

        var plan = Plan(id, staging, newFiles, prev, newRev, notes, current);
        result.KeptMine = plan.KeptMine;
        result.NewNotes = plan.NewNotes;
        var keep = plan.Keep;

        // Резервные копии правок — с разделением по элементу.
        var backup = Path.Combine(BackupsDir, id, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
        foreach (var rel in plan.Backup)
        {
            var dst = Path.Combine(backup, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(Path.Combine(target, rel), dst, true);
            result.BackedUp++;
        }
        if (result.BackedUp > 0) result.BackupDir = backup;

        // Ставим новые файлы, трогая прежние только там, где правки не было.
        foreach (var rel in newFiles.Keys)
        {
            // Kept files are never written. Backed-up files are not in keep, so they are
            // overwritten here after being copied away.
            if (keep.Contains(rel)) continue;
            var dst = Path.Combine(target, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(Path.Combine(staging, rel), dst, true);
        }

        // Файлы прошлой ревизии, которых больше нет у элемента, уходят — но
        // только неизмененные. Параллельно прибираем заметки о файлах, которых
        // больше нет у элемента.
        foreach (var rel in oldFiles.Keys.Where(r => !newFiles.ContainsKey(r) && !keep.Contains(r)))
            TryDelete(() => File.Delete(Path.Combine(target, rel)));
        // Notes are dropped for every file no longer in the item, including files left to the
        // user.
        foreach (var rel in notes.Keys.Where(r => !newFiles.ContainsKey(r)).ToList()) notes.Remove(rel);

        RemoveEmptyDirs(target);
        // Same order as in the link branch: originals are refreshed last, so the next update diffs
        // against this revision.
        SaveOriginals(id, staging, newFiles.Keys);
        return result;
    }

    /// <summary>Для каждого файла решает, что с ним делать и о чём стоит сказать
    /// пользователю. Ничего на диск не пишет — только план.</summary>
    private record PlanResult(HashSet<string> Keep, List<string> Backup, int KeptMine, int NewNotes);

    private PlanResult Plan(string id, string staging, Dictionary<string, string> newFiles,
        InstalledItem prev, int newRev, Dictionary<string, FileNote> notes,
        Func<string, string> current)
    {
        var oldFiles = prev?.Files ?? new Dictionary<string, string>();
        var keep = new HashSet<string>();
        var backup = new List<string>();
        var keptMine = 0;
        var newNotes = 0;

        foreach (var rel in newFiles.Keys.Concat(oldFiles.Keys).Distinct())
        {
            var cur = current(rel);
            if (cur is null) continue; // пользовательского файла нет — просто ставим новый

            oldFiles.TryGetValue(rel, out var oldHash);
            var changed = oldHash is null || cur != oldHash;      // пользователь менял файл
            var upToDate = newFiles.TryGetValue(rel, out var newHash) && cur == newHash;
            // A file already equal to the new revision, or unchanged since the previous one, is
            // simply overwritten. Only the first case clears its note, because there the user
            // already has the new text.
            if (!changed || upToDate)
            {
                // Файл у пользователя уже новый (или итак тот же) — ничего не делаем.
                if (upToDate) notes.Remove(rel);
                continue;
            }

            // Файл пользователя отличается и от прежнего файла элемента.
            if (oldHash is not null && (IsText(rel) || _adopting))
            {
                // Файл остаётся пользователю, а что поменялось в новой ревизии,
                // записываем заметкой по разделам.
                keep.Add(rel);
                keptMine++;
                if (newHash is not null && newHash != oldHash)
                {
                    // The diff runs from the saved original of the previous revision to the new
                    // staged text. It never uses the user's file. If no original was saved,
                    // DiffSections reports the whole file.
                    var change = DiffSections(ReadOriginal(id, rel), File.ReadAllText(Path.Combine(staging, rel)));
                    // An open note is extended rather than replaced, so its FromRev keeps pointing
                    // at the revision the user first diverged from.
                    if (notes.TryGetValue(rel, out var existing))
                        MergeNote(existing, change, newRev);
                    else
                        notes[rel] = new() { FromRev = prev!.Rev, ToRev = newRev, At = DateTime.Now, Sections = change };
                    newNotes++;
                }
            }
            else
            {
                // Прочее по разделам не разбираем: правку кладём в резервную
                // копию, а файл ставим новый.
                backup.Add(rel);
            }
        }
        return new(keep, backup, keptMine, newNotes);
    }

    private async Task<InstallResult> ApplyRemote(SkillTarget t, CatalogItem item,
        string staging, Dictionary<string, string> newFiles,
        InstalledItem prev, Dictionary<string, FileNote> notes)
    {
        var result = new InstallResult();
        var tree = (await t.Scan([item.Target]))[item.Target];
        // A linked remote folder is rejected here rather than written through.
        if (tree.LinkTo is not null) throw new IOException(L.T("tgt.linked", item.Target, tree.LinkTo));

        var plan = Plan(item.Id, staging, newFiles, prev, item.Rev, notes,
            rel => tree.Files.GetValueOrDefault(rel));
        result.KeptMine = plan.KeptMine;
        result.NewNotes = plan.NewNotes;

        // Резервные копии правок — как и при локальной установке.
        var backup = Path.Combine(BackupsDir, item.Id, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
        foreach (var rel in plan.Backup)
        {
            var cur = await t.ReadBytes(item.Target, rel);
            // A file that disappeared since the scan is skipped and not counted.
            if (cur is null) continue;
            var dst = Path.Combine(backup, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            await File.WriteAllBytesAsync(dst, cur);
            result.BackedUp++;
        }
        if (result.BackedUp > 0) result.BackupDir = backup;

        // Write receives each relative path mapped to its local staging file. Kept files are left
        // out.
        await t.Write(item.Target, newFiles.Where(r => !plan.Keep.Contains(r.Key))
            .ToDictionary(r => r.Key, r => Path.Combine(staging, r.Key)));

        // Файлы прошлой ревизии, которых больше нет у элемента, уходят — кроме
        // оставленных пользователю.
        var oldFiles = prev?.Files ?? [];
        await t.Delete(item.Target, oldFiles.Keys.Where(r => !newFiles.ContainsKey(r) && !plan.Keep.Contains(r)));
        foreach (var rel in notes.Keys.Where(r => !newFiles.ContainsKey(r)).ToList()) notes.Remove(rel);
        SaveOriginals(item.Id, staging, newFiles.Keys);
        return result;
    }

    /// <summary>Оригиналы текстовых файлов текущей ревизии — основа для сверки
    /// при следующем обновлении.</summary>
    static void SaveOriginals(string id, string staging, IEnumerable<string> files)
    {
        var dir = Path.Combine(OriginalsDir, id);
        // The whole folder is cleared first so originals of files dropped from the item do not
        // linger.
        TryDelete(() => { if (Directory.Exists(dir)) Directory.Delete(dir, true); });
        // Слишком большие файлы для сверки не храним.
        foreach (var rel in files.Where(IsText))
        {
            var src = Path.Combine(staging, rel);
            // Files over 2,000,000 bytes get no original. Later diffs of such a file report it
            // whole, and restoring it is refused.
            if (new FileInfo(src).Length > 2_000_000) continue;
            var dst = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(src, dst, true);
        }
    }

    private static string ReadOriginal(string id, string rel)
    {
        var p = OriginalPath(id, rel);
        return File.Exists(p) ? File.ReadAllText(p) : null;
    }

    // ---------- правки по разделам ----------

    /// <summary>Что изменилось между оригиналом прошлой ревизии и новым текстом.
    ///
    /// Разделы режутся по заголовкам на любом уровне (`#`–`####`).
    ///
    /// Старого файла нет — говорим о файле целиком.</summary>
    public static List<SectionChange> DiffSections(string oldText, string newText)
    {
        var oldSecs = Split(oldText ?? "");
        var newSecs = Split(newText ?? "");
        var change = new List<SectionChange>();

        // With no old text the result is always a single whole-file entry, even when the new text
        // is empty.
        if (oldText is null)
        {
            change.Add(new() { Title = L.T("edits.whole"), New = Cut(newText) });
            return change;
        }

        foreach (var (title, text) in newSecs)
        {
            var was = oldSecs.FirstOrDefault(x => x.Title == title);
            // FirstOrDefault on a tuple list yields a default tuple, so a null Title means no old
            // section had this title.
            if (was.Title is null) change.Add(new() { Title = title, New = Cut(text) });
            else if (Norm(was.Text) != Norm(text))
                change.Add(new() { Title = title, Old = Cut(was.Text), New = Cut(text) });
        }
        // Sections present only in the old text are reported with Old set and New left null.
        foreach (var (title, text) in oldSecs)
            if (newSecs.All(x => x.Title != title))
                change.Add(new() { Title = title, Old = Cut(text) });

        return change;
    }

    private static string Norm(string s) => s.Replace("\r\n", "\n").Trim();

    /// <summary>
    /// Example: a 25,000-character section becomes its first 20,000 characters plus "…".
    /// </summary>
    private static string Cut(string s) =>
        s is null || s.Length <= MaxSection ? s : s[..MaxSection] + "…";

    private static List<(string Title, string Text)> Split(string text)
    {
        var sections = new List<(string, string)>();
        var title = L.T("edits.top");
        var buf = new StringBuilder();
        // Повторяющиеся заголовки нумеруются: второй получает « (2)», третий « (3)» и т. д.
        var seen = new Dictionary<string, int>();

        void Flush()
        {
            var key = title;
            // Keys are counted per title. Example: three "Usage" headings give "Usage", "Usage
            // (2)", "Usage (3)".
            if (seen.TryGetValue(key, out var order)) { seen[key] = order + 1; key = $"{key} ({order + 1})"; }
            else seen[key] = 1;
            // Text before the first heading is kept only if it is non-blank. An empty leading part
            // produces no section.
            if (buf.ToString().Trim().Length > 0 || sections.Count > 0 || key != L.T("edits.top")) sections.Add((key, buf.ToString()));
            buf.Clear();
        }

        var inCode = false;
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // The fence line toggles the state before the heading test. Heading-like lines inside
            // a code block never split a section.
            if (line.TrimStart().StartsWith("```")) inCode = !inCode;
            // One to four '#' characters, then whitespace, then text. "##### x" and "#tag" stay in
            // the body.
            if (!inCode && Regex.IsMatch(line, @"^#{1,4}\s+\S"))
            {
                Flush();
                // Example: "##  Setup " gives the title "Setup". The heading line itself stays in
                // the section body.
                title = line.TrimStart('#', ' ').Trim();
            }
            buf.Append(line).Append('\n');
        }
        Flush();
        return sections;
    }

    /// <summary>Новые изменения дописываются в прежнюю заметку по этому файлу.</summary>
    private static void MergeNote(FileNote note, List<SectionChange> change, int newRev)
    {
        note.ToRev = newRev;
        note.At = DateTime.Now;
        foreach (var c in change)
        {
            var old = note.Sections.FirstOrDefault(x => x.Title == c.Title);
            if (old is null) note.Sections.Add(c);
            else old.New = c.New; // про самую свежую версию — она и актуальна
        }
        // Где прежняя и новая версия раздела совпали, говорить не о чем.
        note.Sections.RemoveAll(x => Norm(x.Old ?? "") == Norm(x.New ?? "") && x.Old is not null && x.New is not null);
    }

    private SkillTarget TargetOf(InstalledItem inst)
    {
        // Items with no remote Where are local and get no target.
        if (!SkillTarget.IsRemote(inst?.Where)) return null;
        var t = SkillsTarget();
        return t is not null && t.Key == inst.Where
            ? t // уже настроена
            // Иначе — цель по записи установки, с теми же путями.
            : new SshTarget(inst.Where[4..], "$HOME/.claude/skills", shared: "$HOME/.agents/skills");
    }

    private static string SkillName(InstalledItem inst)
        => Path.GetFileName(inst.Path.TrimEnd('/', '\\'));

    /// <summary>Что пользователь успел поправить в файлах элемента.
    /// HasOriginal — есть ли сохранённый оригинал, с которым можно сравнить.</summary>
    public record EditedFile(string Path, bool Missing, FileNote Note, bool HasOriginal);
    public async Task<List<EditedFile>> Edited(string id)
        => (await EditedMany([id])).GetValueOrDefault(id) ?? [];

    /// <summary>Правки сразу по нескольким элементам: на каждой удалённой цели
    /// дерево обходится один раз.</summary>
    public async Task<Dictionary<string, List<EditedFile>>> EditedMany(IEnumerable<string> ids)
    {
        var res = new Dictionary<string, List<EditedFile>>();
        // Ids that are not installed are ignored, and duplicates are collapsed.
        var list = ids.Where(_state.Installed.ContainsKey).Distinct().ToList();

        // Группировка по цели: один обход на каждую удалённую цель.
        var after = new Dictionary<string, Dictionary<string, SkillTree>>();
        // One Scan per distinct Where value covers every skill on that target.
        foreach (var g in list.Select(id => _state.Installed[id]).Where(i => TargetOf(i) is not null)
                     .GroupBy(i => i.Where))
            after[g.Key] = await TargetOf(g.First()).Scan(g.Select(SkillName));

        foreach (var id in list)
        {
            var old = _state.Installed[id];
            // A null map makes EditedOf hash local disk files. A remote skill missing from the
            // scan gives an empty map, so all its files show as missing.
            var current = after.TryGetValue(old.Where ?? "", out var scan)
                ? scan.GetValueOrDefault(SkillName(old))?.Files ?? [] : null;
            res[id] = EditedOf(id, old, current);
        }
        return res;
    }

    public List<EditedFile> EditedOf(string id, InstalledItem inst, Dictionary<string, string> current)
    {
        var result = new List<EditedFile>();
        foreach (var (rel, hash) in inst.Files)
        {
            // Non-text files are never listed, since there is no section diff or original for
            // them.
            if (!IsText(rel)) continue;
            string now;
            if (current is not null) now = current.GetValueOrDefault(rel);
            else
            {
                var f = Path.Combine(inst.Path, rel);
                now = File.Exists(f) ? HashFile(f) : null;
            }
            inst.Notes.TryGetValue(rel, out var note);
            // A missing file counts as edited, because a null value never equals the recorded
            // hash.
            if (now != hash || note is not null) // правки или уже накопившиеся заметки
                result.Add(new(rel, now is null, note, File.Exists(OriginalPath(id, rel))));
        }
        return result;
    }

    /// <summary>Файл сейчас и сохранённый оригинал его ревизии.</summary>
    public async Task<(string Current, string Original)> ReadPair(string id, string rel)
    {
        // Both values are null for an unknown id or for a file not tracked by the item.
        if (!_state.Installed.TryGetValue(id, out var inst) || !inst.Files.ContainsKey(rel)) return (null, null);
        var tg = TargetOf(inst);
        string cur;
        if (tg is not null) cur = await tg.Read(SkillName(inst), rel);
        else
        {
            var f = Path.Combine(inst.Path, rel);
            cur = File.Exists(f) ? File.ReadAllText(f) : null;
        }
        return (cur, ReadOriginal(id, rel));
    }

    /// <summary>Заменить файл пользователя на оригинал из текущей ревизии. Свои
    /// правки сохраняются в резервную копию.</summary>
    public async Task<string> RestoreOriginal(string id, string rel)
    {
        if (!_state.Installed.TryGetValue(id, out var inst) || !inst.Files.ContainsKey(rel))
            throw new IOException("нет такого файла");
        var orig = OriginalPath(id, rel);
        if (!File.Exists(orig)) throw new IOException(L.T("edits.noOriginal"));

        var cur = (await ReadPair(id, rel)).Current;
        string backup = null;
        if (cur != null)
        {
            // The "mine_" prefix keeps these backups apart from install and removal backups of the
            // same item.
            backup = Path.Combine(BackupsDir, id, "mine_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), rel);
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            await File.WriteAllTextAsync(backup, cur);
        }
        var tg = TargetOf(inst);
        if (tg is not null)
            await tg.Write(SkillName(inst), new Dictionary<string, string> { [rel] = orig });
        else
        {
            var dst = Path.Combine(inst.Path, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(orig, dst, true);
        }

        // The recorded hash becomes the original's, so the restored file no longer counts as
        // edited.
        inst.Files[rel] = HashFile(orig);
        inst.Notes.Remove(rel);
        _state.Save();
        Log.Write($"мои правки: {id}/{rel} — поставлен оригинал r{inst.Rev}");
        return backup;
    }

    /// <summary>Закрыть заметку, не трогая файл.</summary>
    public void DismissNote(string id, string rel)
    {
        if (_state.Installed.TryGetValue(id, out var inst) && inst.Notes.Remove(rel)) _state.Save();
    }

    /// <summary>Удалить установленный элемент с удалённой машины: удаляются только
    /// файлы, которые не менялись, — чужое не трогаем.</summary>
    public async Task<InstallResult> RemoveRemote(string id)
    {
        var result = new InstallResult();
        if (!_state.Installed.TryGetValue(id, out var inst)) return result;
        var t = TargetOf(inst);
        var name = SkillName(inst);

        var tree = (await t.Scan([name]))[name];
        // Behind a link nothing is deleted, but the record is still removed.
        if (tree.LinkTo is null)
        {
            // Only files whose current hash equals the recorded one are deleted. Edited or
            // untracked files stay.
            var ours = inst.Files.Where(kv => tree.Files.GetValueOrDefault(kv.Key) == kv.Value).Select(kv => kv.Key).ToList();
            await t.Delete(name, ours);
            // The count covers everything left in the remote folder, whether edited tracked files
            // or foreign ones.
            result.KeptForeign = tree.Files.Count - ours.Count;
        }

        _state.Installed.Remove(id);
        _state.Save();
        Log.Write($"удалён {id} с " + inst.Where);
        return result;
    }

    public InstallResult Remove(string id)
    {
        if (!_state.Installed.TryGetValue(id, out var inst)) return new();
        var result = new InstallResult();

        // Установлено по ссылке наружу: файлы не наши — снимаем только запись.
        if (inst.LinkTo is not null)
        {
            _state.Installed.Remove(id);
            _state.Save();
            Log.Write($"снят {id} (ссылка на {inst.LinkTo} — файлы не тронуты)");
            return result;
        }

        var backup = Path.Combine(BackupsDir, id, "removed_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));

        foreach (var (rel, hash) in inst.Files)
        {
            var f = Path.Combine(inst.Path, rel);
            if (!File.Exists(f)) continue;
            // An edited file is copied away first and is still deleted.
            if (HashFile(f) != hash) // отредактирован пользователем — уносим в архив
            {
                var dst = Path.Combine(backup, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(f, dst, true);
                result.BackedUp++;
                result.BackupDir = backup;
            }
            // A failure here aborts the removal with the record kept. Files deleted before it stay
            // deleted.
            try { File.Delete(f); }
            catch (IOException) { throw new IOException(L.T("file.busy", Path.GetFileName(f)) + (RevitRunning ? " " + L.T("file.close_revit") : "")); }
        }

        RemoveEmptyDirs(inst.Path);
        if (Directory.Exists(inst.Path))
        {
            // Counts whatever remains after the deletions. The folder is removed only when nothing
            // is left.
            result.KeptForeign = Directory.GetFiles(inst.Path, "*", SearchOption.AllDirectories).Length;
            if (result.KeptForeign == 0) TryDelete(() => Directory.Delete(inst.Path, true));
        }

        _state.Installed.Remove(id);
        _state.Save();
        Log.Write($"удалён {id}");
        return result;
    }

    // ---------- вспомогательное ----------

    private static Dictionary<string, string> HashTree(string root) =>
        Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(root, f).Replace('\\', '/'), HashFile);

    public static string HashFile(string path)
    {
        // FileShare.ReadWrite lets files be hashed while another program has them open.
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    private static void RemoveEmptyDirs(string root)
    {
        if (!Directory.Exists(root)) return;
        foreach (var d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
                     .OrderByDescending(d => d.Length))
            if (!Directory.EnumerateFileSystemEntries(d).Any()) TryDelete(() => Directory.Delete(d));
        if (!Directory.EnumerateFileSystemEntries(root).Any()) TryDelete(() => Directory.Delete(root));
    }

    /// <summary>Удалить не получилось — это не повод мешать: пишем в журнал и
    /// идём дальше.</summary>
    private static void TryDelete(Action a)
    {
        try { a(); }
        catch (Exception e) { Log.Write("не удалось удалить: " + e.Message); }
    }
}
