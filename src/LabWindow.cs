/*
 * A Windows Forms main window with catalog, Claude, workshop, diagnostics and settings tabs, all
 * built once in the constructor. Controller events can arrive on any thread and are marshalled
 * with BeginInvoke into Repaint. Repaint rebuilds lists and control values from controller state
 * while _painting is set, so change handlers skip writes that painting itself causes. Buttons run
 * their work through Do, which turns the expected exception types into a red toast and a
 * diagnostic report. Every localized control and column is registered with its text key, so a
 * language switch only reruns ApplyTexts, Repaint and RefreshMcp.
 */
using Stencil.Core;

namespace Stencil;

/// <summary>
/// Главное окно. Только показывает состояние Controller (перерисовка по Changed/ProgressChanged)
/// и зовёт его; выбор «где работает Claude» и MCP уходят в LabContext событиями.
/// </summary>
internal class LabWindow : Form
{
    /// <summary>
    /// Loaded once from the embedded resource and shared by every instance of the window.
    /// </summary>
    public static Icon AppIcon { get; } = new(typeof(LabWindow).Assembly.GetManifestResourceStream("tray/gray.ico")!);

    public event Action? ExitRequested;
    public event Action? WebDied;
    /// <summary>
    /// McpSetRequested carries a client id and the wanted checked state. WhereChosen carries
    /// "local" or "ssh:" plus a host name.
    /// </summary>
    public event Action<string, bool>? McpSetRequested;
    public event Action<string>? WhereChosen;
    /// <summary>Окно рисуется формами, без веб-вида: умирать в нём нечему.</summary>
    public bool WebDead => false;
    public void CloseWeb() { }

    readonly Controller _ctl;
    /// <summary>
    /// Each control passed through Named is stored here with its key and gets its Text from
    /// ApplyTexts.
    /// </summary>
    readonly List<(Control Control, string Key)> _texts = new();
    /// <summary>
    /// Column headers are created with empty text and named from these keys by ApplyTexts.
    /// </summary>
    readonly List<(ColumnHeader Column, string Key)> _columns = new();
    readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    readonly Label _toast = new() { Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Visible = false, Padding = new Padding(6) };
    /// <summary>
    /// Hides the toast 8 seconds after the latest Toast call.
    /// </summary>
    readonly System.Windows.Forms.Timer _toastTimer = new() { Interval = 8000 };
    /// <summary>
    /// True while the code itself sets control values. The handlers of _where, _mcp, _lang and the
    /// setting check boxes return early then, so painting never writes back to state or raises
    /// events.
    /// </summary>
    bool _painting;

    // каталог
    readonly FlowLayoutPanel _keyBar = Bar(DockStyle.Top);
    readonly TextBox _code = new() { Width = 220 };
    readonly Label _status = new() { AutoSize = true, Padding = new Padding(0, 6, 12, 0) };
    readonly LinkLabel _boosty = new() { AutoSize = true, Padding = new Padding(0, 6, 12, 0) };
    readonly Button _moveKey = new(), _launcher = new(), _logout = new();
    /// <summary>
    /// Rows are keyed by item id through ListViewItem.Name, which OpenItem and OnProgress use to
    /// find them.
    /// </summary>
    readonly ListView _items = List();
    readonly TextBox _details = Box(true);

    // Claude
    readonly ComboBox _where = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    readonly TextBox _newHost = new() { Width = 180 };
    readonly ListView _analysis = List(), _found = List();
    readonly CheckedListBox _mcp = new() { Dock = DockStyle.Bottom, Height = 90, CheckOnClick = true };

    // мастерская и мои правки
    readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false };
    readonly TextBox _editor = Box(false), _original = Box(true), _note = Box(true);
    readonly TextBox _skillName = new() { Width = 160 }, _skillDesc = new() { Width = 260 };
    /// <summary>
    /// Panel2, which holds the original text, stays collapsed except after Compare.
    /// </summary>
    readonly SplitContainer _compare = new() { Dock = DockStyle.Fill, Panel2Collapsed = true };

    // диагностика и настройки
    readonly ListView _checks = List();
    readonly ComboBox _hosts = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    readonly ComboBox _lang = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    readonly CheckBox _autoUpdate = new() { AutoSize = true }, _background = new() { AutoSize = true }, _autostart = new() { AutoSize = true };
    /// <summary>
    /// Host of the last host check shown in _checks, or null after a local run. Fix uses it to
    /// choose which check to rerun.
    /// </summary>
    Diagnostics.Host? _checkedHost;

    /// <summary>
    /// Every Build step runs before ApplyTexts so that all registered controls get their texts.
    /// Controller handlers are attached only once the controls exist. They are detached on
    /// Disposed, so a controller that outlives the window stops calling into it.
    /// </summary>
    public LabWindow(Controller ctl)
    {
        _ctl = ctl;
        Text = "Stencil";
        Size = new Size(1100, 680);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = AppIcon;
        Controls.Add(_tabs);
        Controls.Add(_toast);
        _toastTimer.Tick += (_, _) => { _toast.Visible = false; _toastTimer.Stop(); };
        BuildCatalog();
        BuildClaude();
        BuildWorkshop();
        BuildDiagnostics();
        BuildSettings();
        ApplyTexts();
        _ctl.Changed += OnChanged;
        _ctl.ProgressChanged += OnProgress;
        Disposed += (_, _) => { _ctl.Changed -= OnChanged; _ctl.ProgressChanged -= OnProgress; };
        Repaint();
        // FillHosts fills _where after the first Repaint and then repaints again, which lets
        // PaintClaude select the saved place.
        FillHosts();
        RefreshMcp();
    }

    public void SetTaskbarIcon(Icon icon, string? variant) => Icon = icon;

    /// <summary>
    /// Shows a 40-pixel strip across the bottom of the client area. Restarting the timer gives each
    /// new toast the full 8 seconds, even if an older one is still showing.
    /// </summary>
    public void Toast(string title, string text, bool important)
    {
        _toast.Text = title + (string.IsNullOrEmpty(text) ? "" : ": " + text);
        _toast.BackColor = important ? Color.MistyRose : Color.Honeydew;
        _toast.SetBounds(0, ClientSize.Height - 40, ClientSize.Width, 40);
        _toast.Visible = true;
        _toast.BringToFront();
        _toastTimer.Stop(); _toastTimer.Start();
    }

    /// <summary>
    /// Index 0 is the catalog page, which BuildCatalog adds first. Only the row named id stays
    /// selected, and an unknown id leaves nothing selected and scrolls nowhere.
    /// </summary>
    public void OpenItem(string id)
    {
        _tabs.SelectedIndex = 0;
        foreach (ListViewItem row in _items.Items) row.Selected = row.Name == id;
        _items.Items[id]?.EnsureVisible();
    }

    // --- постройка ---

    static FlowLayoutPanel Bar(DockStyle dock) => new() { Dock = dock, AutoSize = true, Padding = new Padding(4), WrapContents = true };
    /// <summary>
    /// Multi-select lets install, remove and cancel act on several rows at once.
    /// </summary>
    static ListView List() => new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true };
    /// <summary>
    /// Read-only boxes wrap their lines; editable ones do not, so edited text keeps its own line
    /// breaks.
    /// </summary>
    static TextBox Box(bool readOnly) => new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, ReadOnly = readOnly, WordWrap = readOnly };

    /// <summary>
    /// Registers the control for localization and returns it, so it can be built inline.
    /// </summary>
    T Named<T>(T c, string key) where T : Control { _texts.Add((c, key)); return c; }
    /// <summary>
    /// Clicks go through Do, so failures of the listed exception types become a toast.
    /// </summary>
    Button Btn(string key, Func<Task> click)
    {
        var b = Named(new Button { AutoSize = true }, key);
        b.Click += (_, _) => Do(click);
        return b;
    }
    void Columns(ListView list, params (string Key, int Width)[] cols)
    {
        foreach (var (key, width) in cols) _columns.Add((list.Columns.Add("", width), key));
    }
    TabPage Page(string key, params Control[] controls)
    {
        var page = Named(new TabPage(), key);
        // Fill-элемент добавляется первым: он раскладывается последним, и полосы сверху и снизу его не перекрывают.
        page.Controls.AddRange(controls);
        _tabs.TabPages.Add(page);
        return page;
    }

    /// <summary>
    /// The enter button clears the code box only when SetCode reports success, so a rejected code
    /// stays for correction. _keyBar is passed to Page after bar, so it docks first and sits above
    /// bar.
    /// </summary>
    void BuildCatalog()
    {
        _keyBar.Controls.AddRange([Named(new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, "w.key"), _code,
            Btn("w.enter", async () => { if (await _ctl.SetCode(_code.Text)) _code.Clear(); })]);
        var bar = Bar(DockStyle.Top);
        // These three are fields because PaintCatalog toggles their visibility. _launcher is not
        // registered with Named because its text carries the update version.
        _moveKey.Click += (_, _) => Do(_ctl.MoveDevice);
        _launcher.Click += (_, _) => Do(() => _ctl.UpdateLauncher(false));
        _logout.Click += (_, _) => _ctl.Logout();
        _moveKey.AutoSize = _launcher.AutoSize = _logout.AutoSize = true;
        // Opens, through the shell, whatever text PaintCatalog placed in the link.
        _boosty.LinkClicked += (_, _) => Do(() => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_boosty.Text) { UseShellExecute = true }); return Task.CompletedTask; });
        bar.Controls.AddRange([_status, _boosty, Btn("w.refresh", () => _ctl.Refresh(true)), Btn("w.updateAll", UpdateAll),
            Named(_logout, "w.logout"), Named(_moveKey, "w.moveKey"), _launcher]);
        Columns(_items, ("w.col.title", 200), ("w.col.kind", 130), ("w.col.installed", 70), ("w.col.latest", 70), ("w.col.state", 170));
        _items.SelectedIndexChanged += (_, _) => ShowDetails();
        var buttons = Bar(DockStyle.Bottom);
        buttons.Controls.AddRange([Btn("w.install", Install), Btn("w.remove", Remove), Btn("w.cancel", Cancel), Btn("w.save", SaveFile)]);
        // Size is set before SplitterDistance so that 660 fits within the container's width when
        // it is assigned.
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1080, 500), SplitterDistance = 660 };
        split.Panel1.Controls.Add(_items);
        split.Panel2.Controls.Add(_details);
        split.Panel2.Controls.Add(buttons);
        Page("w.tab.catalog", split, bar, _keyBar);
    }

    void BuildClaude()
    {
        var bar = Bar(DockStyle.Top);
        _where.SelectedIndexChanged += (_, _) =>
        {
            // Fires only for a user pick that differs from the saved place, with a null saved
            // place counting as "local".
            if (!_painting && _where.SelectedItem is Choice c && c.Value != (_ctl.State.ClaudeWhere ?? "local")) WhereChosen?.Invoke(c.Value);
        };
        // Adopting found items passes on only the selected rows whose Found tag is Adoptable; the
        // other selected rows are dropped.
        bar.Controls.AddRange([Named(new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, "w.where"), _where, _newHost,
            Btn("w.addHost", AddHost), Btn("w.analyze", _ctl.Analyze), Btn("w.adopt", () => _ctl.Adopt(Ids(_analysis))),
            Btn("w.adoptFound", () => _ctl.Adopt(_found.SelectedItems.Cast<ListViewItem>().Where(r => ((Discover.Found)r.Tag).Adoptable).Select(r => r.Name)))]);
        Columns(_analysis, ("w.col.title", 300), ("w.col.state", 160), ("w.col.detail", 300));
        Columns(_found, ("w.col.title", 300), ("w.col.where", 200), ("w.col.path", 300));
        // ItemCheck fires before the box changes, so the wanted state is read from e.NewValue, not
        // from the list.
        _mcp.ItemCheck += (_, e) =>
        {
            // После щелчка: список перечитывается, когда переключение уже закончено.
            if (!_painting && _mcp.Items[e.Index] is Choice c)
                BeginInvoke(new Action(() => McpSetRequested?.Invoke(c.Value, e.NewValue == CheckState.Checked)));
        };
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(_analysis);
        split.Panel2.Controls.Add(_found);
        Page("w.tab.claude", split, bar, _mcp);
    }

    void BuildWorkshop()
    {
        var bar = Bar(DockStyle.Top);
        bar.Controls.AddRange([Btn("w.ws.reload", LoadWorkshop), Named(new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, "w.ws.name"),
            _skillName, Named(new Label { AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, "w.ws.desc"), _skillDesc, Btn("w.ws.new", NewSkill)]);
        // Selecting a node loads it through Do, so a failed read becomes a toast.
        _tree.AfterSelect += (_, _) => Do(OpenFile);
        var buttons = Bar(DockStyle.Bottom);
        // Dismiss needs a catalog id from Edit. Afterwards the whole tree is reloaded, so the file
        // labels are rebuilt.
        buttons.Controls.AddRange([Btn("w.ws.save", SaveSkillFile), Btn("w.ws.compare", Compare),
            Btn("w.ws.restore", Restore), Btn("w.ws.dismiss", async () => { if (Edit() is { } e) { _ctl.DismissNote(e.Id, e.Rel); await LoadWorkshop(); } })]);
        _note.Dock = DockStyle.Bottom; _note.Height = 110;
        _compare.Panel1.Controls.Add(_editor);
        _compare.Panel2.Controls.Add(_original);
        var right = new Panel { Dock = DockStyle.Fill };
        // _compare fills the panel, while _note and buttons dock to the bottom; buttons is added
        // last and sits lowest.
        right.Controls.AddRange([_compare, _note, buttons]);
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(960, 500), SplitterDistance = 300 };
        split.Panel1.Controls.Add(_tree);
        split.Panel2.Controls.Add(right);
        Page("w.tab.workshop", split, bar);
    }

    void BuildDiagnostics()
    {
        var bar = Bar(DockStyle.Top);
        bar.Controls.AddRange([Btn("w.dg.run", RunChecks), _hosts, Btn("w.dg.check", CheckHost), Btn("w.dg.fix", Fix)]);
        Columns(_checks, ("w.col.state", 80), ("w.col.title", 320), ("w.col.detail", 520));
        Page("w.tab.diag", _checks, bar);
    }

    void BuildSettings()
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12) };
        _lang.Items.AddRange([new Choice("auto", "Auto"), new Choice("ru", "Русский"), new Choice("en", "English")]);
        // A new language is saved at once and the whole window is relabelled. RefreshMcp also
        // reruns because its item titles are built with L.T when the list is filled.
        _lang.SelectedIndexChanged += (_, _) =>
        {
            if (_painting || _lang.SelectedItem is not Choice c) return;
            _ctl.State.Language = c.Value; _ctl.State.Save();
            L.Apply(c.Value);
            ApplyTexts(); Repaint(); RefreshMcp();
        };
        _autoUpdate.CheckedChanged += (_, _) => Setting(() => _ctl.State.AutoUpdate = _autoUpdate.Checked);
        _background.CheckedChanged += (_, _) => Setting(() => _ctl.State.Background = _background.Checked);
        // The autostart choice is always saved, but the system autostart entry is changed only
        // when running as an installed copy.
        _autostart.CheckedChanged += (_, _) => Setting(() =>
        {
            _ctl.State.Autostart = _autostart.Checked;
            if (SystemIntegration.RunningInstalled) SystemIntegration.SetAutostart(_autostart.Checked);
        });
        var exit = Named(new Button { AutoSize = true }, "w.exit");
        exit.Click += (_, _) => ExitRequested?.Invoke();
        panel.Controls.AddRange([Named(new Label { AutoSize = true }, "w.lang"), _lang, Named(_autoUpdate, "w.autoUpdate"),
            Named(_background, "w.background"), Named(_autostart, "w.autostart"), exit]);
        Page("w.tab.settings", panel);
    }

    /// <summary>
    /// PaintSettings sets Checked, which raises CheckedChanged; skipping while painting keeps each
    /// repaint from saving state again.
    /// </summary>
    void Setting(Action set)
    {
        if (_painting) return;
        set();
        _ctl.State.Save();
    }

    void ApplyTexts()
    {
        foreach (var (c, key) in _texts) c.Text = L.T(key);
        foreach (var (c, key) in _columns) c.Text = L.T(key);
    }

    /// <summary>Сбой кнопки — уведомление в окне и отчёт на сервер.</summary>
    async void Do(Func<Task> action)
    {
        // Only the listed exception types are caught. The report starts with the type name, e.g.
        // "IOException: " followed by the message.
        try { await action(); }
        catch (Exception e) when (e is IOException or ApiException or InvalidOperationException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or ArgumentException)
        {
            Toast(L.T("w.failed"), e.Message, true);
            await _ctl.Diag(e.GetType().Name + ": " + e.Message);
        }
    }

    // --- перерисовка ---

    void OnChanged()
    {
        // May run on any thread. BeginInvoke cannot be used before the handle exists, and by then
        // the constructor's own Repaint has already shown the state.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(Repaint));
    }

    void OnProgress(string id, Progress p)
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() =>
        {
            // The percent is truncated: Pct 0.427 shows as 42%. A progress id with no catalog row
            // is shown in the status line instead.
            var text = L.T("stage." + p.Stage) + " " + (int)(p.Pct * 100) + "%";
            // Отчёт, пришедший после конца установки, не затирает «установлен» из перерисовки.
            if (_items.Items[id] is not { } row) _status.Text = text;
            else if (_ctl.Busy.ContainsKey(id)) row.SubItems[4].Text = text;
        }));
    }

    void Repaint()
    {
        if (IsDisposed) return;
        // The finally clears _painting even when a paint step throws, so handlers are not left
        // muted.
        _painting = true;
        try { PaintCatalog(); PaintClaude(); PaintSettings(); }
        finally { _painting = false; }
    }

    /// <summary>
    /// Checked in priority order: refreshing, error, missing code, launcher busy, then online with
    /// the catalog time in short local form, or cached. The move hint is added to an error unless
    /// its kind is move_too_soon.
    /// </summary>
    string StatusLine()
    {
        if (_ctl.Refreshing) return L.T("w.refreshing");
        if (_ctl.Error != null) return _ctl.Error + (_ctl.MoveAfter != null && _ctl.ErrorKind != "move_too_soon" ? " " + L.T("w.moveAfter", _ctl.MoveAfter) : "");
        if (!_ctl.HasCode) return L.T("w.noKey");
        if (_ctl.LauncherBusy) return L.T("w.launcherBusy");
        return _ctl.Online ? L.T("w.online", _ctl.CatalogAt.ToLocalTime().ToString("t")) : L.T("w.cached");
    }

    void PaintCatalog()
    {
        // The key bar is shown when there is no code or when the error kind marks the code invalid
        // or expired.
        _keyBar.Visible = !_ctl.HasCode || _ctl.ErrorKind is "code_invalid" or "code_expired";
        _status.Text = StatusLine();
        _boosty.Text = _ctl.Catalog?.Boosty;
        _boosty.Visible = !string.IsNullOrEmpty(_boosty.Text);
        _logout.Visible = _ctl.HasCode;
        _moveKey.Visible = _ctl.ErrorKind == "device_limit";
        _launcher.Visible = _ctl.LauncherUpdate != null;
        _launcher.Text = L.T("w.updateLauncher", _ctl.LauncherUpdate?.Version);
        // The selection is captured by id before the list is cleared, then restored on the rebuilt
        // rows.
        var selected = Ids(_items).ToHashSet();
        _items.BeginUpdate();
        _items.Items.Clear();
        _items.Groups.Clear();
        if (_ctl.Catalog is { } cat)
        {
            foreach (var g in cat.Groups) _items.Groups.Add(g.Id, g.LocalTitle);
            foreach (var i in cat.Items.Where(i => !i.Hidden))
            {
                _ctl.State.Installed.TryGetValue(i.Id!, out var inst);
                // Hidden items get no row. The installed column shows a revision only when
                // InstalledHere holds, and inst is read only in that case.
                var row = new ListViewItem([i.LocalTitle ?? i.Id, AgentTools.KindName(i.Kind), _ctl.InstalledHere(i) ? "r" + inst!.Rev : "", "r" + i.Rev, ItemState(i)])
                { Name = i.Id, Tag = i, Group = i.Group != null ? _items.Groups[i.Group] : null, Selected = selected.Contains(i.Id!) };
                _items.Items.Add(row);
            }
        }
        _items.EndUpdate();
        // Details are redrawn to match the restored selection.
        ShowDetails();
    }

    /// <summary>
    /// Priority: busy, then item error, then update available, then installed. A queued item shows
    /// only its stage; other stages add the truncated percent, so 0.5 gives 50%.
    /// </summary>
    string ItemState(CatalogItem i)
    {
        if (_ctl.Busy.TryGetValue(i.Id!, out var p)) return L.T("stage." + p.Stage) + (p.Stage == "queued" ? "" : " " + (int)(p.Pct * 100) + "%");
        if (_ctl.ItemErrors.TryGetValue(i.Id!, out var e)) return L.T("w.error", e);
        if (_ctl.NeedsUpdate(i)) return L.T("w.hasUpdate");
        return _ctl.InstalledHere(i) ? L.T("w.installed") : "";
    }

    void ShowDetails()
    {
        // Uses only the first selected row. Empty strings separate paragraphs, and null entries
        // join as empty lines.
        if (_items.SelectedItems.Count == 0 || _items.SelectedItems[0].Tag is not CatalogItem i) { _details.Text = ""; return; }
        var lines = new List<string?> { i.LocalTitle, i.LocalSubtitle, "", i.LocalSummary, "", i.LocalDetails, "" };
        // Dependency ids are shown by catalog title when known, otherwise as the raw id.
        if (i.Requires is { Count: > 0 }) lines.Add(L.T("w.requires", string.Join(", ", i.Requires.Select(r => _ctl.Item(r)?.LocalTitle ?? r))));
        var by = _ctl.RequiredBy(i.Id!);
        if (by.Count > 0) lines.Add(L.T("w.requiredBy", string.Join(", ", by.Select(r => _ctl.Item(r)?.LocalTitle ?? r))));
        if (_ctl.State.Installed.TryGetValue(i.Id!, out var inst))
            lines.Add(L.T("w.installedAt", inst.Rev, Env.DisplayPath(inst.Path!)));
        lines.Add(L.T("w.latest", i.Rev, i.Date, i.LocalNotes));
        if (_ctl.ItemErrors.TryGetValue(i.Id!, out var e)) lines.Add(L.T("w.error", e));
        _details.Text = string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The selection is copied into a list, so the ids are read once, at call time.
    /// </summary>
    static IEnumerable<string> Ids(ListView list) => list.SelectedItems.Cast<ListViewItem>().Select(r => r.Name).ToList();

    // --- действия каталога ---

    Task Install()
    {
        // One id goes to Install; any other count goes to InstallMany.
        var ids = Ids(_items).ToList();
        return ids.Count == 1 ? _ctl.Install(ids[0]) : _ctl.InstallMany(ids);
    }

    Task Remove()
    {
        // Only items recorded as installed are removed; other selected rows are skipped.
        foreach (var id in Ids(_items).Where(_ctl.State.Installed.ContainsKey)) _ctl.Remove(id);
        return Task.CompletedTask;
    }

    Task Cancel()
    {
        foreach (var id in Ids(_items)) _ctl.Cancel(id);
        return Task.CompletedTask;
    }

    async Task UpdateAll()
    {
        var done = await _ctl.UpdateAll();
        if (done.Count > 0) Toast(L.T("n.updated"), string.Join(", ", done), false);
    }

    async Task SaveFile()
    {
        // Needs a selected catalog item with a LangFile, whose file name the dialog proposes.
        if (_items.SelectedItems.Count == 0 || _items.SelectedItems[0].Tag is not CatalogItem i || i.LangFile == null) return;
        using var dialog = new SaveFileDialog { FileName = Path.GetFileName(i.LangFile) };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await _ctl.SaveItem(i.Id!, dialog.FileName);
        Repaint();
        Toast(i.LocalTitle ?? i.Id!, L.T("w.saved", dialog.FileName), false);
    }

    // --- Claude ---

    sealed class Choice(string value, string title)
    {
        /// <summary>
        /// Handlers compare and pass on Value. The combo boxes and the checked list display
        /// ToString, which is the title.
        /// </summary>
        public string Value => value;
        public override string ToString() => title;
    }

    /// <summary>
    /// Hosts are read once and fill both lists: _hosts shows each name with its user in
    /// parentheses, and _where lists "local" first, then "ssh:" plus each name. Painting is set so
    /// that refilling _where raises no WhereChosen, and the closing Repaint reselects the saved
    /// place.
    /// </summary>
    void FillHosts()
    {
        var hosts = Diagnostics.Hosts(_ctl.State);
        _painting = true;
        try
        {
            _hosts.Items.Clear();
            foreach (var h in hosts) _hosts.Items.Add(new Choice(h.Name, h.Name + (h.User != null ? " (" + h.User + ")" : "")));
            if (_hosts.Items.Count > 0) _hosts.SelectedIndex = 0;
            _where.Items.Clear();
            _where.Items.Add(new Choice("local", L.T("w.local")));
            foreach (var h in hosts) _where.Items.Add(new Choice("ssh:" + h.Name, h.Name));
        }
        finally { _painting = false; }
        Repaint();
    }

    Task AddHost()
    {
        // Whitespace is trimmed, so " box1 " becomes host box1 and the pick sent is "ssh:box1". A
        // host already listed is not stored twice, but it is still chosen.
        var host = _newHost.Text.Trim();
        if (host.Length == 0) return Task.CompletedTask;
        if (!_ctl.State.ManualHosts.Contains(host)) { _ctl.State.ManualHosts.Add(host); _ctl.State.Save(); }
        _newHost.Clear();
        FillHosts();
        WhereChosen?.Invoke("ssh:" + host);
        return Task.CompletedTask;
    }

    void PaintClaude()
    {
        var where = _ctl.State.ClaudeWhere ?? "local";
        // If the saved place is missing from _where, SelectedItem becomes null and nothing is
        // selected.
        _where.SelectedItem = _where.Items.Cast<Choice>().FirstOrDefault(c => c.Value == where);
        _analysis.BeginUpdate();
        _analysis.Items.Clear();
        // An analysis error takes the first row, above any results.
        if (_ctl.AnalysisError != null) _analysis.Items.Add(new ListViewItem(["", L.T("w.error", _ctl.AnalysisError), ""]));
        // The third column shows the link target; otherwise, for a differs status with a positive
        // count, it shows the localized count.
        foreach (var a in _ctl.Analysis ?? [])
            _analysis.Items.Add(new ListViewItem([_ctl.Item(a.Id)?.LocalTitle ?? a.Id, L.T("an." + a.Status),
                a.LinkTo ?? (a.Status == "differs" && a.Differs > 0 ? L.T("w.differs", a.Differs) : "")]) { Name = a.Id });
        _analysis.EndUpdate();
        _found.BeginUpdate();
        _found.Items.Clear();
        foreach (var f in _ctl.Found)
            _found.Items.Add(new ListViewItem([_ctl.Item(f.Id)?.LocalTitle ?? f.Id, f.Where, f.Path]) { Name = f.Id, Tag = f });
        _found.EndUpdate();
    }

    /// <summary>
    /// Lists only the available local clients, each checked when already connected or recorded in
    /// state. For a remote place such as "ssh:box1", [4..] strips the prefix to give box1, and that
    /// server's entry is checked only from state.
    /// </summary>
    public void RefreshMcp()
    {
        var clients = ClaudeConnect.LocalClients(Env.InstalledExe);
        var on = _ctl.State.McpClients ?? [];
        _painting = true;
        try
        {
            _mcp.Items.Clear();
            foreach (var c in clients.Where(c => c.Available))
                _mcp.SetItemChecked(_mcp.Items.Add(new Choice(c.Id, L.T("w.mcpFor", c.Name))), c.Connected || on.Contains(c.Id));
            if (SkillTarget.IsRemote(_ctl.State.ClaudeWhere))
            {
                var id = ClaudeConnect.ServerClient(_ctl.State.ClaudeWhere![4..]);
                _mcp.SetItemChecked(_mcp.Items.Add(new Choice(id, L.T("w.mcpFor", _ctl.State.ClaudeWhere[4..]))), on.Contains(id));
            }
        }
        finally { _painting = false; }
    }

    // --- мастерская и мои правки ---

    sealed record FileRef(string? Id, string Skill, string Rel, bool Text, FileNote? Note, bool IsSkill);
    /// <summary>
    /// Root and skill nodes carry no FileRef tag, so Selected gives null for them. Edit also needs
    /// a catalog id, so compare, restore and dismiss do nothing for files of skills that have none.
    /// </summary>
    FileRef? Selected() => _tree.SelectedNode?.Tag as FileRef;
    (string Id, string Rel)? Edit() => Selected() is { Id: { } id } f ? (id, f.Rel) : null;

    /// <summary>
    /// The editor, original and note are emptied before the awaits, and the tree is rebuilt with
    /// three roots: our skills, other skills and my edits.
    /// </summary>
    async Task LoadWorkshop()
    {
        _editor.Text = _original.Text = _note.Text = "";
        _compare.Panel2Collapsed = true;
        var (ours, others) = await _ctl.Workshop();
        var edited = await _ctl.EditedMany(_ctl.State.Installed.Keys.ToList());
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        void Skills(string key, List<Controller.WsSkill> skills)
        {
            var root = _tree.Nodes.Add(L.T(key));
            foreach (var s in skills)
            {
                // A skill label reads like "Title r3 → target". The revision appears only for
                // catalog skills, and the arrow only when there is a link.
                var node = root.Nodes.Add(s.Title + (s.Id != null ? " r" + s.Rev : "") + (s.LinkTo != null ? " → " + s.LinkTo : ""));
                foreach (var f in s.Files)
                    node.Nodes.Add(new TreeNode(f.Path + (f.Edited ? " " + L.T("w.ws.edited") : "") + (f.Missing ? " " + L.T("w.ws.missing") : "")
                        + (f.Note != null ? " " + L.T("w.ws.hasNote") : "")) { Tag = new FileRef(s.Id, s.Name, f.Path, f.Text, f.Note, true) });
            }
            root.Expand();
        }
        Skills("w.ws.ours", ours);
        Skills("w.ws.others", others);
        var mine = _tree.Nodes.Add(L.T("w.ws.edits"));
        // Items with an empty edited-file list get no node. Edit nodes have an empty skill name
        // and IsSkill false, and their text flag comes from Installer.IsText.
        foreach (var (id, files) in edited.Where(kv => kv.Value.Count > 0))
        {
            var node = mine.Nodes.Add(_ctl.Item(id)?.LocalTitle ?? id);
            foreach (var f in files)
                node.Nodes.Add(new TreeNode(f.Path + (f.Missing ? " " + L.T("w.ws.missing") : "")) { Tag = new FileRef(id, "", f.Path, Installer.IsText(f.Path), f.Note, false) });
        }
        mine.ExpandAll();
        _tree.EndUpdate();
    }

    async Task OpenFile()
    {
        _compare.Panel2Collapsed = true;
        _editor.Text = _note.Text = "";
        if (Selected() is not { } f) return;
        _note.Text = NoteText(f.Note);
        // Line endings are first reduced to \n and then widened to Environment.NewLine, so files
        // with mixed endings display uniformly. Non-text skill files leave the editor empty, and
        // edit nodes open as a comparison.
        if (f.IsSkill && f.Text) _editor.Text = (await _ctl.ReadSkillFile(f.Skill, f.Rel)).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        else if (!f.IsSkill) await Compare();
    }

    /// <summary>
    /// Builds a header with the from and to revisions, then gives each section its title and its
    /// old and new text, with — shown for null.
    /// </summary>
    static string NoteText(FileNote? note) => note == null ? "" : L.T("w.ws.note", note.FromRev, note.ToRev) + Environment.NewLine
        + string.Join(Environment.NewLine, note.Sections.Select(s => "§ " + s.Title + Environment.NewLine
            + L.T("w.ws.old") + " " + (s.Old ?? "—") + Environment.NewLine + L.T("w.ws.now") + " " + (s.New ?? "—")));

    async Task SaveSkillFile()
    {
        // Acts on skill files only and saves the editor text exactly as shown.
        if (Selected() is not { IsSkill: true } f) return;
        await _ctl.SaveSkillFile(f.Skill, f.Rel, _editor.Text);
        Toast(f.Skill, L.T("w.saved", f.Rel), false);
    }

    async Task Compare()
    {
        // The current text goes to the editable box and the original to the right-hand pane, which
        // is then shown.
        if (Edit() is not { } e) return;
        var (current, original) = await _ctl.ReadPair(e.Id, e.Rel);
        _editor.Text = current; _original.Text = original;
        _compare.Panel2Collapsed = false;
    }

    async Task Restore()
    {
        if (Edit() is not { } e) return;
        await _ctl.RestoreOriginal(e.Id, e.Rel);
        // Reloading rebuilds the tree labels from fresh data after the restore.
        await LoadWorkshop();
    }

    async Task NewSkill()
    {
        await _ctl.NewSkill(_skillName.Text, _skillDesc.Text);
        // The inputs are cleared only after NewSkill returns, because a failure leaves through Do
        // before these lines run.
        _skillName.Clear(); _skillDesc.Clear();
        await LoadWorkshop();
    }

    // --- диагностика ---

    void ShowChecks(IEnumerable<Diagnostics.Check> checks, string prefix = "")
    {
        // Tag keeps the check for Fix, and prefix marks rows that belong to a remote host.
        foreach (var c in checks)
            _checks.Items.Add(new ListViewItem([L.T("dg." + c.Status), prefix + c.Title, c.Detail]) { Tag = c });
    }

    async Task RunChecks()
    {
        // Local checks run off the UI thread, and the old rows stay until the results arrive.
        // _checkedHost is reset because the list now shows a local run.
        var checks = await Task.Run(() => Diagnostics.Local(_ctl.State));
        _checks.Items.Clear();
        _checkedHost = null;
        ShowChecks(checks);
    }

    async Task CheckHost()
    {
        if (_hosts.SelectedItem is not Choice c) return;
        // The host is looked up again by name. If it has gone, First throws
        // InvalidOperationException, which Do shows as a toast.
        var host = Diagnostics.Hosts(_ctl.State).First(h => h.Name == c.Value);
        var skills = (_ctl.Catalog?.Items ?? []).Where(i => i.Kind == "claude-skill" && !string.IsNullOrEmpty(i.Target)).Select(i => i.Target!).ToList();
        var r = await Diagnostics.CheckHost(host, skills);
        // RunChecks clears the list and resets _checkedHost, so it must run before the host rows
        // are added and the host is recorded.
        await RunChecks();
        _checkedHost = host;
        if (!r.Reachable) _checks.Items.Add(new ListViewItem([L.T("dg.fail"), host.Name, r.Error ?? ""]));
        ShowChecks(r.Checks, host.Name + ": ");
    }

    async Task Fix()
    {
        foreach (var c in _checks.SelectedItems.Cast<ListViewItem>().Select(r => r.Tag).OfType<Diagnostics.Check>())
        {
            // "installBridge" installs the stencil-bridge item, and "forward" acts only while a
            // host check is on screen. The same kind of check is then rerun to show the outcome.
            if (c.Fix == "installBridge") await _ctl.Install("stencil-bridge");
            else if (c.Fix == "forward" && _checkedHost != null) Diagnostics.AddForward(_checkedHost.Name);
        }
        if (_checkedHost != null) await CheckHost(); else await RunChecks();
    }

    // --- настройки ---

    void PaintSettings()
    {
        // A language value that is not in the list falls back to the first entry, Auto.
        _lang.SelectedItem = _lang.Items.Cast<Choice>().FirstOrDefault(c => c.Value == _ctl.State.Language) ?? _lang.Items[0];
        _autoUpdate.Checked = _ctl.State.AutoUpdate;
        _background.Checked = _ctl.State.Background;
        _autostart.Checked = _ctl.State.Autostart;
    }
}
