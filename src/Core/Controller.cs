/*
 * Keeps the shared state behind the window and tray: the catalog, installed items, per-item
 * progress and errors, skill analysis and the launcher update. Surfaces call its methods and
 * redraw on Changed, ProgressChanged and Notify. SetCode and Refresh fetch the catalog, and
 * AcceptCatalog stores it, saves the lease, removes retired items, syncs the Pult data and starts
 * discovery and analysis. Installs go Install or InstallMany, then RunAll, then RunOne: each item
 * is marked queued in Busy first, then one semaphore runs the steps one at a time. Analyze scans
 * the current target and hands rows to AutoAdopt, which adopts skills already present once a key
 * is set.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Stencil.Core;

/// Состояние поверхностей — общее для панели и трея. Всё, что может делать
/// окно, делает здесь; Form только перекрашивает и рисует.
partial class Controller
{
    /// <summary>
    /// Loaded once at construction; every later persisted change goes through State.Save.
    /// </summary>
    public AppState State { get; } = AppState.Load();
    public Catalog? Catalog { get; private set; }
    /// <summary>
    /// An entry here marks an item as queued or running, and RunAll and Adopt skip ids already
    /// present; RunOne and Cancel touch it under lock(Busy).
    /// </summary>
    public Dictionary<string, Progress> Busy { get; } = new();
    /// <summary>
    /// Last error message per item id; a successful install or local removal clears it.
    /// </summary>
    public Dictionary<string, string> ItemErrors { get; } = new();
    public bool Online { get; private set; }
    public string? Error { get; private set; }
    public string? ErrorKind { get; private set; }
    public string? MoveAfter { get; private set; }
    /// Новая версия лаунчера из каталога, если она новее текущей.
    public LauncherInfo? LauncherUpdate { get; private set; }

    public Installer Installer => _installer;
    /// <summary>
    /// A remote where-string has the host after its first four characters, which [4..] strips
    /// before SshFactory; each read builds a new target object.
    /// </summary>
    public SkillTarget CurrentTarget => SkillTarget.IsRemote(State.ClaudeWhere)
        ? SshFactory(State.ClaudeWhere[4..])
        : new LocalTarget();

    /// Как открыть ssh-цель по имени хоста.
    public Func<string, SkillTarget> SshFactory { get; set; } =
        host => new SshTarget(host, "$HOME/.claude/skills", null, "$HOME/.agents/skills");

    /// Имя цели для Installed.Where и анализа.
    public string WhereKey => SkillTarget.IsRemote(State.ClaudeWhere) ? State.ClaudeWhere : "local";
    /// Навык Claude считается поставленным, только если он стоит на текущей цели.
    public bool InstalledHere(CatalogItem item) => State.Installed.TryGetValue(item.Id, out var s)
        && (item.Kind != "claude-skill" || Installer.WhereOf(s) == WhereKey);

    /// Поставленные навыки Claude выставляются на цели как общие.
    public async Task ExposeInstalledSharedSkills()
    {
        // Captured once so that every exposure goes to the same target, even if ClaudeWhere
        // changes between awaits.
        var target = CurrentTarget;
        // Distinct because several catalog items may name the same Target folder.
        var names = (Catalog?.Items ?? [])
            .Where(i => i.Kind == "claude-skill" && !string.IsNullOrEmpty(i.Target) && InstalledHere(i))
            .Select(i => i.Target!).Distinct().ToList();
        foreach (var n in names) await target.ExposeSharedSkill(n);
    }

    public void SetClaudeWhere(string where)
    {
        // Any value that is neither "local" nor remote-shaped falls back to "local".
        State.ClaudeWhere = where == "local" || SkillTarget.IsRemote(where) ? where : "local";
        State.Save();
        Log.Write("Claude работает: " + State.ClaudeWhere);
        // Rows of the old target are dropped first. If a scan is already running, the new Analyze
        // returns at once, and the running one rescans when it sees that WhereKey has changed.
        Analysis = null;
        Changed?.Invoke();
        _ = Analyze();
    }

    /// Что Stencil увидел в навыках на цели. Null пока не считалось.
    public List<AnalysisRow>? Analysis { get; private set; }
    public string? AnalysisError { get; private set; }
    public bool Analyzing { get; private set; }
    /// <summary>
    /// Differs is the number of mismatched manifest files; LinkTo is set only for "linked".
    /// </summary>
    public record AnalysisRow(string Id, string Status, int Differs, string? LinkTo);

    /// `stencil` — поставлен нами, `same` — лежит то же, что в каталоге,
    /// `differs` — лежит, но отличается, `linked` — ссылка на общий навык,
    /// `missing` — еще не стоит.
    public async Task Analyze()
    {
        // Only one scan runs at a time, and there is nothing to compare against without a catalog.
        if (Catalog == null || Analyzing) return;
        Analyzing = true; AnalysisError = null;
        // Remembered so that a target switch during the awaits below can be detected in finally.
        var where = WhereKey;
        Changed?.Invoke();
        try
        {
            // Hidden skills and skills without a Target folder are not analyzed.
            var skills = Catalog.Items.Where(i => i.Kind == "claude-skill" && !i.Hidden && !string.IsNullOrEmpty(i.Target)).ToList();
            var target = CurrentTarget;
            // One scan for all target folders; the result is looked up by folder name per item.
            var trees = await target.Scan(skills.Select(i => i.Target!));
            await ExposeInstalledSharedSkills();
            Analysis = skills.Select(i =>
            {
                var tr = trees.GetValueOrDefault(i.Target!);
                // The order of checks matters: installed here wins even if the folder is gone,
                // then missing, then link, and only then a content comparison.
                if (InstalledHere(i)) return new AnalysisRow(i.Id, "stencil", 0, null);
                if (tr is not { Exists: true }) return new AnalysisRow(i.Id, "missing", 0, null);
                if (tr.LinkTo != null) return new AnalysisRow(i.Id, "linked", 0, tr.LinkTo);
                // Сверяем с тем манифестом, с которым меньше всего расхождений.
                var manifest = (new[] { i.Manifest, i.ManifestEn }).Where(m => m != null)
                    .OrderBy(m => m!.Count(kv => tr.Files.GetValueOrDefault(kv.Key) != kv.Value))
                    .FirstOrDefault();
                // A file absent from the tree reads as null and counts as a mismatch. Example:
                // Manifest has 1 mismatch of 3 and ManifestEn has 0, so ManifestEn is picked and
                // the row is "same". With no manifest, -1 yields "differs" with Differs clamped to
                // 0.
                var differs = manifest == null ? -1
                    : manifest.Count(kv => tr.Files.GetValueOrDefault(kv.Key) != kv.Value);
                return new AnalysisRow(i.Id, differs == 0 ? "same" : "differs",
                    Math.Max(differs, 0), null);
            }).ToList();
            // Logs counts per status, for example "stencil 2, missing 1".
            Log.Write("анализ навыков (" + WhereKey + "): " + string.Join(", ",
                Analysis.GroupBy(a => a.Status).Select(g => g.Key + " " + g.Count())));
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these exception types become AnalysisError; any other exception leaves this
            // method after finally has run.
            AnalysisError = e.Message;
            Log.Write("анализ навыков: " + e.Message);
        }
        finally
        {
            // Cleared before the possible recursive Analyze below, otherwise its guard would
            // return at once.
            Analyzing = false;
            // Rows or an error of a target the user has left during the scan are dropped.
            if (where != WhereKey) (Analysis, AnalysisError) = (null, null);
            Changed?.Invoke();
        }
        // The target chosen during the scan is scanned now.
        if (where != WhereKey) { await Analyze(); return; }
        // Reached only when the target did not change during the scan.
        await AutoAdopt();
    }

    /// Уже лежащие навыки перенимаем при наличии ключа: по одной попытке на цель и навык.
    async Task AutoAdopt()
    {
        // Adoption needs a key and finished rows.
        if (!HasCode || Analysis == null) return;
        // HashSet.Add returns false for a pair seen before, so each "target|id" pair, for example
        // "local|foo", is tried at most once per Controller, even if adopting it fails.
        var todo = Analysis.Where(a =>
            (a.Status is "same" or "differs" or "linked")
            && _autoTried.Add(WhereKey + "|" + a.Id)).Select(a => a.Id).ToList();
        if (todo.Count == 0) return;
        // Taken before Adopt so that done lists only items that this call newly installed.
        var before = todo.Where(id => !InstalledHere(Item(id)!)).ToList();
        // Adopt ends with Analyze, which calls AutoAdopt again; that round finds every pair
        // already in _autoTried, so the cycle stops.
        await Adopt(todo);
        var done = before.Where(id => InstalledHere(Item(id)!)).ToList();
        if (done.Count == 0) return;
        var edited = 0;
        // Counts adopted items that carry edited files; the count chooses between the two
        // notification texts.
        foreach (var id in done) if ((await Edited(id)).Count > 0) edited++;
        Notify?.Invoke("Stencil", L.T(edited > 0 ? "n.adopted.edits" : "n.adopted",
            string.Join(", ", done.Select(id => Item(id)!.LocalTitle)), edited), false);
    }
    readonly Installer _installer;
    /// <summary>
    /// Set while SyncPult downloads, so overlapping catalog acceptances start no second download.
    /// </summary>
    bool _pultBusy;
    /// <summary>
    /// Root token: Shutdown cancels it, and every network call and each per-item token derives from
    /// it.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// Один шаг установки за раз.
    readonly SemaphoreSlim _queue = new(1, 1);
    /// <summary>
    /// Keys have the form WhereKey + "|" + id; the set is never cleared.
    /// </summary>
    readonly HashSet<string> _autoTried = new();
    /// <summary>
    /// Token of the install now running for an id, so that Cancel can stop it.
    /// </summary>
    readonly Dictionary<string, CancellationTokenSource> _itemCts = new();
    /// <summary>
    /// Ids cancelled while still waiting for the semaphore; RunOne checks this set once its turn
    /// comes.
    /// </summary>
    readonly HashSet<string> _cancelled = new();

    /// <summary>
    /// Replaced as a whole by Rediscover from a thread-pool task.
    /// </summary>
    public List<Discover.Found> Found { get; private set; } = new();

    public Controller()
    {
        L.Apply(State.Language);
        _installer = new Installer(State);
        // A delegate rather than a value, so the installer follows later ClaudeWhere changes.
        _installer.SkillsTarget = () => CurrentTarget;
        // The cached catalog is shown before the first fetch; Online stays false until a fetch
        // succeeds.
        Catalog = State.CachedCatalog;
        _ = ExposeInstalledSharedSkills();
    }

    /// <summary>
    /// Handlers can be raised from a thread-pool task, as in Rediscover.
    /// </summary>
    public event Action? Changed;
    public event Action<string, Progress>? ProgressChanged;
    public event Action<string, string, bool>? Notify;   // заголовок, текст, ошибка?
    public event Action<string>? RestartRequested;       // путь к новому exe
    public event Action? CodeAccepted;                   // ключ принят

    public bool Refreshing { get; private set; }
    public DateTime CatalogAt { get; private set; }
    public bool AnyBusy => Busy.Count > 0 || LauncherBusy;

    public void Shutdown()
    {
        // Cancels the root token, so downloads and installs in flight end with
        // OperationCanceledException.
        _cts.Cancel();
    }

    public bool HasCode => !string.IsNullOrWhiteSpace(State.Code);

    // --- сеть ---

    private Api MakeApi(string? code = null) => new(State.Server, code ?? State.Code);

    public async Task<bool> SetCode(string code)
    {
        // Normalized before use, for example " ab-12 " becomes "AB-12".
        code = (code ?? "").Trim().ToUpperInvariant();
        try
        {
            // The code is stored only after the server has accepted it with a catalog; on
            // ApiException the old code stays and the error is shown without a notification.
            var c = await MakeApi(code).GetCatalog(_cts.Token);
            State.Code = code; State.Save();
            await AcceptCatalog(c);
            Log.Write("код принят");
            CodeAccepted?.Invoke();
            _ = AutoUpdate();
            return true;
        }
        catch (ApiException e) { SetError(e, false); return false; }
    }

    /// Перенос ключа на этот компьютер.
    public async Task MoveDevice()
    {
        // A failed move returns before Refresh; a successful one refreshes interactively, which
        // skips AutoUpdate.
        try
        {
            await MakeApi().MoveDevice(_cts.Token);
            Log.Write("ключ перенесён на этот компьютер");
            Notify?.Invoke("Stencil", L.T("n.device_moved"), false);
        }
        catch (ApiException e) { SetError(e, false); Log.Write("перенос ключа: " + e.Message); return; }
        await Refresh(true);
    }

    public void Logout()
    {
        // Only the key is cleared; the catalog, installed entries and cached data stay.
        State.Code = ""; State.Save();
        Changed?.Invoke();
    }

    public async Task Refresh(bool interactive = false)
    {
        if (!HasCode || Refreshing) return;   // без ключа и без обращения к серверу
        // Refreshing blocks overlapping refreshes until finally resets it.
        Refreshing = true; Changed?.Invoke();
        try
        {
            var c = await MakeApi().GetCatalog(_cts.Token);
            await AcceptCatalog(c);
            // Автообновление — только при фоновом обновлении каталога.
            if (!interactive) await AutoUpdate();
        }
        catch (ApiException e) { SetError(e); Log.Write("каталог: " + e.Message); }
        finally { Refreshing = false; Changed?.Invoke(); }
    }

    /// <summary>
    /// A lease without a signature is not written. A temp file moved over the old one means the
    /// lease file is replaced only by a fully written copy.
    /// </summary>
    static void SaveLease(LeaseInfo? lease)
    {
        if (lease == null || string.IsNullOrEmpty(lease.Sig)) return;
        try
        {
            Directory.CreateDirectory(Env.AppDir);
            var tmp = Env.LeaseFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new { lease.V, lease.Device, lease.Until, lease.Sig }));
            File.Move(tmp, Env.LeaseFile, overwrite: true);
        }
        catch (IOException e) { Log.Write("пропуск не записан: " + e.Message); }
        catch (UnauthorizedAccessException e) { Log.Write("пропуск не записан: " + e.Message); }
    }

    /// Снятое с каталога удаляем и говорим об этом; скрытые зависимости,
    /// больше никому не нужные, уходят следом.
    void RemoveRetired(Catalog c)
    {
        // A null Retired list counts as empty. Unknown, uninstalled and busy ids are skipped.
        foreach (var r in c.Retired ?? new List<RetiredItem>())
        {
            if (string.IsNullOrEmpty(r.Id) || !State.Installed.ContainsKey(r.Id) || Busy.ContainsKey(r.Id)) continue;
            try
            {
                // Remote removal runs without awaiting, and RemoveRemote sends its own
                // notification.
                if (SkillTarget.IsRemote(State.Installed[r.Id].Where)) { _ = RemoveRemote(r.Id); continue; }
                var res = _installer.Remove(r.Id);
                Log.Write("снят с каталога, удалён: " + r.Id);
                var detail = L.T("n.retired", r.LocalReplacedBy ?? "");
                if (res.BackedUp > 0) detail += L.T("n.removed_backup", Env.DisplayPath(res.BackupDir));
                Notify?.Invoke(r.LocalTitle ?? r.Id, detail, false);
            }
            catch (IOException ex) { Log.Write("не удалось удалить снятый " + r.Id + ": " + ex.Message); }
        }
        // Runs after the loop, so dependencies freed by any retired item go too.
        RemoveOrphanedHidden();
    }

    async Task AcceptCatalog(Catalog c)
    {
        // Сервер переехал: тихо следуем за ним.
        if (!string.IsNullOrWhiteSpace(c.MoveTo) && c.MoveTo.TrimEnd('/') != State.Server.TrimEnd('/'))
        {
            Log.Write("сервер переехал: " + c.MoveTo);
            State.Server = c.MoveTo.TrimEnd('/'); State.Save();
            // The new server's response is taken as is, so only one MoveTo hop is followed per
            // acceptance.
            c = await MakeApi().GetCatalog(_cts.Token);
        }
        // The lease is saved before the catalog replaces the old one.
        SaveLease(c.Lease);
        Catalog = c; CatalogAt = DateTime.UtcNow;
        State.CachedCatalog = c; State.Save();
        RemoveRetired(c);
        Online = true; Error = ErrorKind = null;
        // Set only when the version parses and is greater, for example "2.1.0" against 2.0.5; an
        // unparsable version gives no update.
        LauncherUpdate = c.Launcher is { } l && Version.TryParse(l.Version, out var v) && v > Env.AppVersion ? l : null;
        Changed?.Invoke();
        // Started without awaiting; _pultBusy keeps repeated calls from overlapping.
        SyncPult();
        Rediscover();
        // Starts a scan only when no rows exist yet, so a refresh does not rescan rows already
        // shown.
        if (State.ClaudeWhere != null && Analysis == null) _ = Analyze();
    }

    /// Sha скачанных данных «Пульта»; null, пока не скачали хоть раз.
    public string? PultSha => File.Exists(Env.PultFile) ? State.PultSha : null;

    /// Держим свежий файл в кэше и обновляем его только при смене sha.
    /// Сначала пишем временный файл, затем подменяем им старый.
    async Task SyncPult()
    {
        if (Catalog?.Pult is not { } p || string.IsNullOrEmpty(p.File) || _pultBusy) return;
        // Skipped when the stored sha matches and the file is still present.
        if (State.PultSha == p.Sha256 && File.Exists(Env.PultFile)) return;       // уже свежий
        _pultBusy = true;
        try
        {
            Directory.CreateDirectory(Env.AppDir);
            var tmp = Env.PultFile + ".download";
            // The download goes to a side file with the expected size and sha; its progress is
            // discarded.
            await MakeApi().Download(p.File, p.Size, p.Sha256, tmp, new Progress<double>(_ => { }), _cts.Token);
            File.Move(tmp, Env.PultFile, overwrite: true);
            // The sha is saved only after the move, so a failed download or move leaves the old
            // sha and the next sync tries again.
            State.PultSha = p.Sha256; State.Save();
            Log.Write("данные «Пульта» обновлены");
            Changed?.Invoke();
        }
        catch (Exception e) when (e is ApiException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Log.Write("данные «Пульта»: " + e.Message);
        }
        finally { _pultBusy = false; }
    }

    /// <summary>
    /// Always logged locally; sent to the server only when the catalog role is "dev".
    /// </summary>
    public async Task Diag(string text)
    {
        Log.Write("ui: " + text);
        if (Catalog?.Role != "dev") return;
        try { await MakeApi().PostDiag(text, _cts.Token); }
        catch (Exception e) when (e is ApiException or IOException)
        {
            Log.Write("отчёт не ушёл: " + e.Message);
        }
    }

    public async Task SaveItem(string id, string dest)
    {
        var item = Item(id) ?? throw new IOException(id);
        await MakeApi().Download(item.LangFile, item.LangSize, item.LangSha, dest,
            new Progress<double>(x => ProgressChanged?.Invoke("@save:" + id, new Progress("download", x))), _cts.Token);
    }

    void SetError(ApiException e, bool notify = true)
    {
        // Only an "offline" kind marks the app offline; other errors mean the server answered.
        Online = e.Kind != "offline";
        Error = e.Message;
        ErrorKind = e.Kind;
        if (!string.IsNullOrEmpty(e.Boosty) && Catalog != null) Catalog.Boosty = e.Boosty;
        MoveAfter = e.MoveAfter;
        // Only key-related kinds raise a notification, and only when notify is set.
        if (notify && e.Kind is "code_invalid" or "code_expired" or "device_limit")
            Notify?.Invoke(L.T("n.need_code"), e.Message, true);
        Changed?.Invoke();
    }

    async Task AutoUpdate()
    {
        if (!State.AutoUpdate) return;
        // A launcher update takes precedence; item updates wait for a later run.
        if (LauncherUpdate != null) { await UpdateLauncher(true); return; }
        var done = await UpdateAll();
        if (done.Count > 0) Notify?.Invoke(L.T("n.updated"), string.Join(", ", done), false);
    }

    public CatalogItem? Item(string id) => Catalog?.Items.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Three reasons count: a lower installed Rev (3 against 4 gives true), a language differing
    /// from the item's when it has an English file (a missing stored language counts as "ru"), or a
    /// CEP extension whose path differs from TargetDir, ignoring case.
    /// </summary>
    public bool HasUpdate(CatalogItem item)
    {
        if (!InstalledHere(item) || !State.Installed.TryGetValue(item.Id, out var s)) return false;
        if (s.Rev < item.Rev) return true;
        if (!string.IsNullOrEmpty(item.FileEn) && (s.Lang ?? "ru") != item.Lang) return true;
        return item.Kind == "cep-extension" && !string.Equals(s.Path, item.TargetDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also true when a hidden dependency has an update, but only for items with an installed
    /// entry.
    /// </summary>
    public bool NeedsUpdate(CatalogItem item) => HasUpdate(item)
        || State.Installed.ContainsKey(item.Id) && WithRequirements(item.Id).Any(d => d.Hidden && d.Id != item.Id && HasUpdate(d));

    /// Позиция вместе с зависимостями: сначала то, что требуется.
    public List<CatalogItem> WithRequirements(string id)
    {
        // Depth-first post-order, for example A requires B and B requires C, giving [C, B, A].
        // Unknown ids are skipped, ids already ordered are skipped, and the path set stops cycles.
        var order = new List<CatalogItem>();
        void Visit(string x, HashSet<string> path)
        {
            var item = Item(x);
            if (item == null || order.Contains(item) || !path.Add(x)) return;
            foreach (var r in item.Requires ?? new List<string>()) Visit(r, path);
            order.Add(item);
        }
        Visit(id, new HashSet<string>());
        return order;
    }

    /// <summary>
    /// Only installed items that directly require the id are counted.
    /// </summary>
    public List<string> RequiredBy(string id) => State.Installed.Keys
        .Where(other => other != id && (Item(other)?.Requires ?? new List<string>()).Contains(id)).ToList();

    /// <summary>
    /// The chosen item always runs, even as a reinstall; its dependencies run only if missing here
    /// or outdated.
    /// </summary>
    public Task Install(string id)
        => RunAll(WithRequirements(id).Where(i => i.Id == id || !InstalledHere(i) || HasUpdate(i)));

    /// Одновременно выбирали несколько.
    public Task InstallMany(IEnumerable<string> ids)
        => RunAll(ids.SelectMany(WithRequirements).Distinct()
                     .Where(i => !InstalledHere(i) || HasUpdate(i)));

    public async Task<List<string>> UpdateAll()
        => await RunAll(Catalog?.Items.Where(HasUpdate).ToList() ?? new List<CatalogItem>());

    async Task<List<string>> RunAll(IEnumerable<CatalogItem> items)
    {
        // Busy items are skipped. All items are marked queued before the first runs, so the whole
        // queue shows at once; they then run one after another, and the titles of those that
        // succeeded are returned.
        var todo = items.Where(i => !Busy.ContainsKey(i.Id)).ToList();
        foreach (var i in todo) Busy[i.Id] = new Progress("queued", 0);
        Changed?.Invoke();
        var done = new List<string>();
        foreach (var it in todo)
        {
            if (await RunOne(it, false)) done.Add(it.LocalTitle);
        }
        return done;
    }

    /// Установка одной позиции, уже стоящей в Busy как «queued»: ждёт своей очереди,
    /// показывает ход, ошибку кладёт в ItemErrors. true — поставлено.
    async Task<bool> RunOne(CatalogItem item, bool adopt)
    {
        var id = item.Id!;
        // The semaphore serializes installs across concurrent callers, not just within one RunAll.
        await _queue.WaitAsync();
        // Linked to the root token, so either Shutdown or Cancel stops this install.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        try
        {
            lock (Busy)
            {
                if (_cancelled.Contains(id)) return false;   // отменили, пока ждал очереди
                _itemCts[id] = cts;
            }
            // Progress is stored only while the item is still in Busy.
            var progress = new Progress<Progress>(p =>
            {
                lock (Busy) { if (Busy.ContainsKey(id)) Busy[id] = p; }
                ProgressChanged?.Invoke(id, p);
            });
            await _installer.Install(MakeApi(), item, progress, cts.Token, adopt);
            ItemErrors.Remove(id);
            return true;
        }
        catch (OperationCanceledException) { Log.Write("отменено: " + id); return false; }
        catch (Exception e) when (e is ApiException or IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            ItemErrors[id] = e.Message;
            Log.Write("не установлен " + id + ": " + e.Message);
            Notify?.Invoke(item.LocalTitle ?? id, e.Message, true);
            return false;
        }
        finally
        {
            // Also runs after the early return for a cancelled item, so the Busy entry, the token
            // and the cancel mark are always cleared and the semaphore is released.
            lock (Busy) { Busy.Remove(id); _itemCts.Remove(id); _cancelled.Remove(id); }
            cts.Dispose();
            _queue.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// A queued item is only marked; a running one also has its token cancelled. An id that is not
    /// busy is ignored.
    /// </summary>
    public void Cancel(string id)
    {
        lock (Busy)
        {
            if (!Busy.ContainsKey(id)) return;
            _cancelled.Add(id);
            if (_itemCts.TryGetValue(id, out var cts)) cts.Cancel();
        }
    }

    /// <summary>
    /// Runs on the thread pool. A remote target gets an empty Found with no scan; on an exception
    /// the old Found stays and Changed still fires.
    /// </summary>
    public void Rediscover()
    {
        Task.Run(() =>
        {
            if (SkillTarget.IsRemote(State.ClaudeWhere))
            {
                Found = new();
                Changed?.Invoke();
                return;
            }
            try { Found = Discover.Scan(Catalog, State); }
            catch (Exception e) { Log.Write("поиск навыков: " + e.Message); }
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Unknown, already installed here and busy ids are skipped; each item is marked queued just
    /// before its own run. Discovery and analysis are refreshed afterwards.
    /// </summary>
    public async Task Adopt(IEnumerable<string> ids)
    {
        foreach (var id in ids.ToList())
        {
            var item = Item(id);
            if (item == null || InstalledHere(item) || Busy.ContainsKey(id)) continue;
            Busy[id] = new Progress("queued", 0);
            Changed?.Invoke();
            await RunOne(item, true);
        }
        Rediscover();
        await Analyze();
    }

    public record WsFile(string Path, bool Text, bool Edited, bool Missing, FileNote? Note, bool HasOriginal);
    public record WsSkill(string? Id, string Name, string Title, int Rev, string? LinkTo, List<WsFile> Files);

    /// Мастерская: навыки из каталога, поставленные на цели, и все прочие навыки на ней.
    public async Task<(List<WsSkill>, List<WsSkill>)> Workshop()
    {
        // All skill folders on the target are listed and scanned once. Catalog skills installed
        // here become the first list, and the remaining folders the second.
        var t = CurrentTarget;
        var names = await t.List();
        var trees = await t.Scan(names);
        var items = (Catalog?.Items ?? []).Where(i => i.Kind == "claude-skill" && !string.IsNullOrEmpty(i.Target) && InstalledHere(i)).ToList();
        var ours = items.Select(i =>
        {
            var inst = State.Installed[i.Id];
            var tree = trees.GetValueOrDefault(i.Target!);
            // Edited entries can name files that are absent from the tree, so the file list is the
            // union of both, with SKILL.md first.
            var edited = _installer.EditedOf(i.Id, inst, tree?.Files ?? new Dictionary<string, string>()).ToDictionary(e => e.Path);
            var files = (tree?.Files.Keys ?? Enumerable.Empty<string>()).Concat(edited.Keys).Distinct().OrderBy(FileOrder)
                .Select(rel =>
                {
                    edited.TryGetValue(rel, out var e);
                    return new WsFile(rel, Installer.IsText(rel), e != null && !e.Missing, e?.Missing ?? false, e?.Note,
                        File.Exists(Installer.OriginalPath(i.Id, rel)));
                }).ToList();
            // A link recorded at install time takes precedence over the one seen on the target.
            return new WsSkill(i.Id, i.Target!, i.LocalTitle, inst.Rev, inst.LinkTo ?? tree?.LinkTo, files);
        }).OrderBy(s => s.Title).ToList();
        var taken = items.Select(i => i.Target!).ToHashSet();
        var others = names.Where(n => !taken.Contains(n)).Select(n =>
        {
            var tree = trees.GetValueOrDefault(n);
            return new WsSkill(null, n, n, 0, tree?.LinkTo,
                (tree?.Files.Keys ?? Enumerable.Empty<string>()).OrderBy(FileOrder)
                    .Select(rel => new WsFile(rel, Installer.IsText(rel), false, false, null, false)).ToList());
        }).ToList();
        return (ours, others);
    }

    /// <summary>
    /// An empty key sorts before any other name, so SKILL.md comes first.
    /// </summary>
    static string FileOrder(string rel) => rel == "SKILL.md" ? "" : rel;
    /// <summary>
    /// The name must be one segment not starting with a dot. The rel must be a relative
    /// forward-slash path with no empty, "." or ".." segments, so "refs/a.md" passes and "a/../b"
    /// or "/a" throws.
    /// </summary>
    static void CheckRel(string name, string rel)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name.Contains('\\') || name.StartsWith('.') || string.IsNullOrWhiteSpace(rel) || rel.StartsWith('/')
            || rel.Contains('\\') || rel.Split('/').Any(p => p is "" or "." or ".."))
            throw new IOException(L.T("ws.badPath"));
    }

    public async Task<string> ReadSkillFile(string name, string rel)
    {
        CheckRel(name, rel);
        if (!Installer.IsText(rel)) throw new IOException(L.T("ws.notText"));
        var t = CurrentTarget;
        var text = await t.Read(name, rel);
        if (text == null) throw new IOException(L.T("ws.noFile"));
        // The cap is 1,000,000 characters of the text that was read.
        if (text.Length > 1_000_000) throw new IOException(L.T("ws.tooBig"));
        return text;
    }

    public async Task SaveSkillFile(string name, string rel, string text)
    {
        CheckRel(name, rel);
        if (!Installer.IsText(rel)) throw new IOException(L.T("ws.notText"));
        var t = CurrentTarget;
        var old = await t.Read(name, rel);
        // Редактор отдаёт LF; если файл был с CRLF, возвращаем CRLF.
        text = text.Replace("\r\n", "\n");
        // Normalizing to LF first keeps CRLF text from becoming "\r\r\n". Example: the old file
        // has CRLF and the editor returns "a\nb", so "a\r\nb" is written.
        if (old != null && old.Contains("\r\n")) text = text.Replace("\n", "\r\n");
        await t.WriteText(name, rel, text);
        Log.Write("мастерская: сохранён " + name + "/" + rel);
    }

    public async Task NewSkill(string name, string? description)
    {
        name = (name ?? "").Trim().ToLowerInvariant();
        // After lowercasing, "My-Skill" passes; the pattern allows 2 to 63 characters, so a single
        // letter is rejected.
        if (!Regex.IsMatch(name, "^[a-z0-9][a-z0-9-]{1,62}$")) throw new IOException(L.T("ws.badName"));
        var t = CurrentTarget;
        if ((await t.List()).Contains(name)) throw new IOException(L.T("ws.exists", name));
        // Line breaks (LF, CRLF or CR) are flattened to spaces, because the description sits on a
        // single YAML front-matter line.
        var desc = string.IsNullOrWhiteSpace(description) ? L.T("ws.descStub") : Regex.Replace(description.Trim(), "\r\n?|\n", " ");
        // Only SKILL.md is written; its front matter holds the name and the one-line description.
        await t.WriteText(name, "SKILL.md", $"---\nname: {name}\ndescription: {desc}\n---\n\n# {name}\n\n{L.T("ws.bodyStub")}\n");
        Log.Write("мастерская: новый навык " + name);
    }

    public Task<List<Installer.EditedFile>> Edited(string id) => _installer.Edited(id);
    public Task<Dictionary<string, List<Installer.EditedFile>>> EditedMany(IEnumerable<string> ids) => _installer.EditedMany(ids);
    public Task<(string, string)> ReadPair(string id, string rel) => _installer.ReadPair(id, rel);

    /// <summary>
    /// A null path means the original was restored without a backup; otherwise the directory of the
    /// returned path is reported as the backup.
    /// </summary>
    public async Task RestoreOriginal(string id, string rel)
    {
        var written = await _installer.RestoreOriginal(id, rel);
        Notify?.Invoke(Item(id)?.LocalTitle ?? id,
            written == null ? L.T("n.restored")
            : L.T("n.restored_backup", Env.DisplayPath(Path.GetDirectoryName(written)!)), false);
        Changed?.Invoke();
    }

    public void DismissNote(string id, string rel) { _installer.DismissNote(id, rel); Changed?.Invoke(); }

    /// <summary>
    /// A remote entry is removed asynchronously. A local removal that throws IOException records
    /// the error and skips the orphan cleanup; Changed fires either way.
    /// </summary>
    public void Remove(string id)
    {
        if (State.Installed.TryGetValue(id, out var j) && SkillTarget.IsRemote(j.Where))
        { _ = RemoveRemote(id); return; }
        try
        {
            var res = _installer.Remove(id);
            ItemErrors.Remove(id);
            var name = Item(id)?.LocalTitle ?? id;
            var text = L.T("n.removed");
            if (res.KeptForeign > 0) text += L.T("n.kept", res.KeptForeign);
            if (res.BackedUp > 0) text += L.T("n.removed_backup", Env.DisplayPath(res.BackupDir!));
            Notify?.Invoke(name, text, false);
            // Скрытые зависимости, больше никому не нужные, уходят следом.
            RemoveOrphanedHidden();
        }
        catch (IOException e) { ItemErrors[id] = e.Message; Notify?.Invoke(Item(id)?.LocalTitle ?? id, e.Message, true); }
        Changed?.Invoke();
    }

    async Task RemoveRemote(string id)
    {
        var name = Item(id)?.LocalTitle ?? id;
        try
        {
            var res = await _installer.RemoveRemote(id);
            ItemErrors.Remove(id);
            var text = L.T("n.removed");
            if (res.KeptForeign > 0) text += L.T("n.kept", res.KeptForeign);
            Notify?.Invoke(name, text, false);
            RemoveOrphanedHidden();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        { ItemErrors[id] = e.Message; Notify?.Invoke(name, e.Message, true); }
        Changed?.Invoke();
    }

    /// Скрытые позиции, которые больше никому не нужны, удаляются.
    void RemoveOrphanedHidden()
    {
        // One removal can leave its own hidden dependencies unrequired, so passes repeat until a
        // pass removes nothing locally. Example: hidden A requires hidden B, and B comes first in
        // the snapshot; B is skipped while A still requires it, and the next pass removes it.
        var again = true;
        while (again)
        {
            again = false;
            foreach (var h in State.Installed.Keys.ToList())
            {
                if (Item(h) is { Hidden: true } hi && RequiredBy(h).Count == 0)
                {
                    // A remote one takes RemoveRemote, as in Remove and RemoveRetired. A local one is
                    // removed directly, not through Remove(id), so removing it raises no notice.
                    if (SkillTarget.IsRemote(State.Installed[h].Where)) { _ = RemoveRemote(h); continue; }
                    try { _installer.Remove(h); again = true; }
                    catch (IOException e) { ItemErrors[h] = e.Message; }
                }
            }
        }
    }

    /// Идёт обновление лаунчера.
    public bool LauncherBusy { get; private set; }

    public async Task UpdateLauncher(bool silent)
    {
        // Snapshot, so a catalog refresh during the download does not change which version is
        // fetched.
        var u = LauncherUpdate;
        if (u == null || LauncherBusy) return;
        LauncherBusy = true; Changed?.Invoke();
        try
        {
            Directory.CreateDirectory(Env.DownloadsDir);
            // The file is named by version in the downloads folder, and its path is handed to
            // RestartRequested once the download is done.
            var path = Path.Combine(Env.DownloadsDir, "Stencil-" + u.Version + ".exe");
            await MakeApi().Download(u.File, u.Size, u.Sha256, path,
                new Progress<double>(p => ProgressChanged?.Invoke("@launcher", new("download", p))), _cts.Token);
            RestartRequested?.Invoke(path);
        }
        catch (Exception e) when (e is ApiException or IOException or UnauthorizedAccessException)
        {
            Log.Write("обновление лаунчера: " + e.Message);
            if (!silent) Notify?.Invoke(L.T("launcher.failed"), e.Message, true);
        }
        finally { LauncherBusy = false; Changed?.Invoke(); }
    }
}
