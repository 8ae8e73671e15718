/*
 * Runs the tray-resident application context that owns the main window, the tray icon and menu, a
 * three-hour refresh timer, the agent pipe and the MCP registrations. Work from background threads
 * reaches the UI thread only through the hidden `_invoker` control's `BeginInvoke`, used by
 * `OnUi`, `ShowWindowFromAnyThread` and `QuitForUpdateFromAnyThread`. The `_exiting` flag is
 * shared by every shutdown path. It keeps form-closing, WebView-death and startup-check logic from
 * acting once an exit has begun. Every exit path ends in `ExitThread`, whose override hides and
 * disposes the tray and cancels the agent pipe.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Stencil.Core;

namespace Stencil;

internal class LabContext : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly TrayAppearance _trayAppearance;
    /// <summary>
    /// This field is volatile because the UI thread writes it and shortcut workers read it. It
    /// holds the latest variant requested, so an older worker sees the value has changed and does
    /// nothing.
    /// </summary>
    private volatile string _shortcutVariant;

    /// <summary>
    /// Three hours becomes 10,800,000 ms for the WinForms timer, which fits in an int.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(3);
    private readonly Controller _ctl = new();
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// This lock lets only one shortcut-icon worker call into the shell at a time.
    /// </summary>
    private readonly object _shortcutIconGate = new();
    private LabWindow _form;
    /// <summary>
    /// This flag is set once an exit or restart begins. After that, closing the form no longer
    /// hides it to the tray or calls `Exit` a second time.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// When true, `StartupCheck` never ends the process after a hidden start.
    /// </summary>
    private readonly bool _stayAlive;
    private AgentTools _tools;
    private readonly Control _invoker = new();          // на потоке формы; BeginInvoke из фонового
    private readonly CancellationTokenSource _agentCts = new();

    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll", EntryPoint = "ShowWindow")] private static extern bool ShowWindowNative(nint h, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);

    /// <summary>
    /// The order of steps matters here. The invoker handle is created before `TrayAppearance`, the
    /// agent pipe and the first `ShowWindow`, all of which may marshal through it.
    /// </summary>
    public LabContext(bool startHidden, bool stayAlive = false)
    {
        _stayAlive = stayAlive;
        _invoker.CreateControl(); // дескриптор сразу: BeginInvoke до показа формы

        _tray = new NotifyIcon { Text = "Stencil", ContextMenuStrip = BuildMenu() };
        _trayAppearance = new TrayAppearance(_tray, _invoker);
        _trayAppearance.WindowIconChanged += icon =>
        {
            // The taskbar icon is updated only on a live form, but the shortcut icon is refreshed
            // on every change.
            if (_form is not null && !_form.IsDisposed)
                _form.SetTaskbarIcon(icon, _trayAppearance.Variant);
            UpdateShortcutIcon();
        };
        UpdateShortcutIcon();
        _tray.Visible = true;
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowWindow();
        };
        _tray.BalloonTipClicked += (_, _) => ShowWindow();

        _ctl.Notify += OnNotify;
        _ctl.RestartRequested += OnRestart;

        // Autostart is re-applied from saved state only in installed runs that already have code.
        // When code arrives later, `CodeAccepted` does the same.
        if (SystemIntegration.RunningInstalled && _ctl.HasCode)
            SystemIntegration.SetAutostart(_ctl.State.Autostart);
        _ctl.CodeAccepted += () =>
        {
            if (SystemIntegration.RunningInstalled)
                SystemIntegration.SetAutostart(_ctl.State.Autostart);
        };

        _tools = new AgentTools(_ctl, id => ShowItem(id));
        // Pipe requests run on the UI thread through `OnUi`. Cancelling `_agentCts` in
        // `ExitThreadCore` ends the serving.
        AgentPipe.Serve((tool, a) => OnUi(() => _tools.Call(tool, a)), _agentCts.Token);

        // MCP должен подняться сам: агент подключается к сервису без запущенного окна.
        if (_ctl.HasCode)
            ApplyMcp();

        _timer = new System.Windows.Forms.Timer { Interval = (int)CheckEvery.TotalMilliseconds };
        // Ticks keep calling `Refresh` until an exit path stops the timer.
        _timer.Tick += async (_, _) => await _ctl.Refresh();
        _timer.Start();

        // startHidden — значит заведена автозагрузка и это вход в Windows; без неё это запуск вручную
        if (!startHidden || !_ctl.HasCode) ShowWindow();

        // Вход в Windows проверяет сам, даже когда фон выключен — иначе некого спрашивать
        // про обновление. Закончив, процесс выходит, торчать ему незачем:
        // ухо на MCP нужно только при включённом фоне или настоящем запуске окна.
        _ = StartupCheck(startHidden);
    }

    /// <summary>
    /// This method refreshes, then polls once a second until nothing is busy. For example, a login
    /// start with background off and the window never opened exits here. If the user opened the
    /// window meanwhile, the process stays.
    /// </summary>
    private async Task StartupCheck(bool startHidden)
    {
        await _ctl.Refresh();
        while (_ctl.AnyBusy) await Task.Delay(1000);
        if (startHidden && !_stayAlive && !_ctl.State.Background && _form?.Visible != true && !_exiting)
        {
            Log.Write("проверка при входе в Windows закончена, фон выключен — выхожу");
            Exit();
        }
    }

    private void UpdateShortcutIcon()
    {
        if (!SystemIntegration.RunningInstalled) return;
        var variant = _trayAppearance.Variant;
        // Это только кеш картинки для ярлыков. Трей и окно важнее: не заставлять их
        // ждать оболочку. Если она зависла, ниже останется единственный worker.
        if (_shortcutVariant == variant) return;
        // The variant is recorded before the thread starts, so repeated calls with the same
        // variant return early. A worker that gets the lock after a newer variant was recorded
        // returns without exporting, so only the latest variant is written. The worker runs in a
        // single-threaded apartment.
        _shortcutVariant = variant;
        var worker = new Thread(() =>
        {
            lock (_shortcutIconGate)
            {
                if (_shortcutVariant != variant) return;
                try { SystemIntegration.SetShortcutIcon(TaskbarIcon.ExportIcon(variant, Env.InstalledExe)); }
                catch (Exception e) { Log.Write("значок ярлыков: " + e.Message); }
            }
        }) { IsBackground = true };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        var open = menu.Items.Add("", null, (_, _) => ShowWindow());
        var check = menu.Items.Add("", null, async (_, _) => await _ctl.Refresh());
        menu.Items.Add(new ToolStripSeparator());
        var exit = menu.Items.Add("", null, (_, _) => Exit());
        // Item texts are filled in at each opening, so they follow the current language without
        // rebuilding the menu.
        menu.Opening += (_, _) =>
        {
            open.Text = L.T("tray.open");
            check.Text = L.T("tray.check");
            exit.Text = L.T("tray.exit");
        };
        return menu;
    }

    /// <summary>
    /// This can be called from any thread, even before any form exists, because the invoker handle
    /// is created in the constructor.
    /// </summary>
    public void ShowWindowFromAnyThread() => _invoker.BeginInvoke(ShowWindow);

    /// <summary>
    /// This works like `Exit` but asks nothing. It releases the single instance before
    /// `ExitThread`. The watchdog starts first, so a hung shutdown still ends after 15 seconds.
    /// </summary>
    public void QuitForUpdateFromAnyThread() =>
        _invoker.BeginInvoke(() =>
        {
            Log.Write("закрываюсь: запущена новая версия");
            ExitWatchdog();
            _exiting = true;
            _ctl.Shutdown();
            _timer.Stop();
            _tray.Visible = false;
            _form?.CloseWeb();
            _form?.Close();
            Program.ReleaseSingleInstance();
            ExitThread();
        });

    private void ShowWindow()
    {
        // WebView2 умер — форма испорчена: показывать её нельзя, пересоздаём
        if (_form?.WebDead == true) DropForm();
        // A new form is created when the old one is null, disposed or dropped for a dead WebView.
        // Handlers are attached only at creation, so they are never doubled.
        if (_form is null || _form.IsDisposed)
        {
            _form = new LabWindow(_ctl);
            _form.SetTaskbarIcon(_trayAppearance.WindowIcon ?? LabWindow.AppIcon, _trayAppearance.Variant);
            _form.FormClosing += OnFormClosing;
            _form.ExitRequested += Exit;
            _form.WebDied += OnWebDied;
            _form.McpSetRequested += (id, on) => SetMcp(id, on);
            _form.WhereChosen += w => ChooseWhere(w);
        }
        _form.Show();
        // если окно свёрнуто, Show ничего не делает — будим явно
        if (IsIconic(_form.Handle) || _form.WindowState == FormWindowState.Minimized)
            ShowWindowNative(_form.Handle, 9); // SW_RESTORE
        _form.Activate();
        // `Activate` alone may not bring the window in front of other applications, so the
        // foreground is also requested.
        SetForegroundWindow(_form.Handle);
    }

    // WebView2 погиб: форма испорчена — пересоздаём.
    private void OnWebDied()
    {
        // This acts only while the current form is the dead one. Visibility is captured before
        // disposal, so a hidden or minimised window is not brought back.
        if (_exiting || _form is null || !_form.WebDead) return;
        var shown = _form.Visible && !IsIconic(_form.Handle);
        DropForm();
        if (shown) ShowWindow();
    }

    private void DropForm()
    {
        var f = _form;
        // `_form` is cleared first, and `FormClosing` is unsubscribed before `Dispose`. Without
        // that, disposal would run the hide-to-tray or `Exit` logic.
        _form = null;
        if (f is null || f.IsDisposed) return;
        f.FormClosing -= OnFormClosing;
        f.WebDied -= OnWebDied;
        f.Dispose();
    }

    private void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        // During a Windows shutdown, or an exit already under way, the close goes ahead untouched.
        if (_exiting || e.CloseReason == CloseReason.WindowsShutDown) return;
        Log.Write("окно закрыто: " + e.CloseReason + (_ctl.State.Background ? ", ухожу в фон" : ""));
        if (!_ctl.State.Background)
        {
            // Фон выключен — закрытие окна выключает Stencil; Exit спрашивает один раз.
            Exit();
            e.Cancel = !_exiting; // «нет» — окно остаётся на месте
            return;
        }
        // Закрыт крестиком или Alt+F4 при включённом фоне — остаёмся в трее.
        e.Cancel = true;
        _form.Hide();
        // The hint is shown only once, and the flag is saved so it stays shown across runs.
        if (!_ctl.State.TrayHintShown)
        {
            _ctl.State.TrayHintShown = true;
            _ctl.State.Save();
            _tray.ShowBalloonTip(5000, L.T("tray.hint.title"), L.T("tray.hint.text"), ToolTipIcon.Info);
        }
    }

    // Спрашивает, только если прямо сейчас что-то выполняется.
    private bool ConfirmExit() => !_ctl.AnyBusy ||
        MessageBox.Show(L.T("exit.busy"), "Stencil", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// Steps run in this order: the watchdog, controller shutdown, timer stop, tray hidden, web
    /// closed, then the form closed. Because `_exiting` is already true, `OnFormClosing` lets that
    /// close through.
    /// </summary>
    private void Exit()
    {
        if (_exiting || !ConfirmExit()) return;
        _exiting = true;
        ExitWatchdog();
        _ctl.Shutdown();
        _timer.Stop();
        _tray.Visible = false;
        _form?.CloseWeb();
        _form?.Close();
        ExitThread();
    }

    /// <summary>
    /// This background thread sleeps 15 seconds, then releases the single instance and forces exit
    /// code 0. Being a background thread, it does not keep the process alive if a normal exit
    /// finishes first.
    /// </summary>
    private static void ExitWatchdog()
        => new Thread(() => { Thread.Sleep(15_000); Log.Write("выход затянулся — завершаю принудительно");
                               Program.ReleaseSingleInstance(); Environment.Exit(0); })
        { IsBackground = true }.Start();

    /// <summary>
    /// This runs on every `ExitThread`, so all exit paths dispose the tray and stop the agent pipe.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _tray.Visible = false;
        _trayAppearance.Dispose();
        _tray.Dispose();
        _agentCts.Cancel();
        base.ExitThreadCore();
    }

    // BeginInvoke на форме-«ручке» — в чужом потоке Invoke рискует зависнуть при закрытии
    private Task<AgentResult> OnUi(Func<Task<AgentResult>> f)
    {
        // Continuations run asynchronously, so the pipe caller never resumes inline on the UI
        // thread. Exceptions from `f`, and an `InvalidOperationException` from `BeginInvoke`
        // itself, become an `AgentResult` with the message and true instead of a faulted task.
        var tcs = new TaskCompletionSource<AgentResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _invoker.BeginInvoke(async () =>
            {
                try { tcs.SetResult(await f()); }
                catch (Exception e) { tcs.SetResult(new AgentResult(e.Message, true)); }
            });
        }
        catch (InvalidOperationException e) { tcs.SetResult(new AgentResult(e.Message, true)); }
        return tcs.Task;
    }

    private void ShowItem(string id)
    {
        ShowWindow();
        if (!string.IsNullOrEmpty(id)) _form?.OpenItem(id);
    }

    // В первый раз список берётся из уже подключённых клиентов; дальше он хранится,
    // и выключенное само не вернётся.
    private void ApplyMcp()
    {
        var st = _ctl.State;
        // Null means the list was never taken. An empty list is kept as it is, so the snapshot of
        // connected clients happens only once.
        if (st.McpClients == null)
        {
            st.McpClients = ClaudeConnect.LocalClients(Env.InstalledExe)
                .Where(c => c.Connected).Select(c => c.Id).ToList();
            st.Save();
            Log.Write("подключения MCP: " + (st.McpClients.Count > 0 ? string.Join(", ", st.McpClients) : "нет"));
        }
        if (SystemIntegration.RunningInstalled)
        {
            // Ids without the `server:` prefix are re-registered on a thread-pool thread, so the
            // UI thread does not wait on them.
            var enabled = st.McpClients.Where(c => !c.StartsWith("server:")).ToList();
            _ = Task.Run(() => { foreach (var c in enabled) ClaudeConnect.Set(c, true, Env.InstalledExe); });
        }
        // The HTTP server runs only while at least one `server:` id is enabled.
        if (st.McpClients.Any(c => c.StartsWith("server:")))
            McpHttp.Start((tool, a) => OnUi(() => _tools.Call(tool, a)));
        else
            McpHttp.Stop();
    }

    // Transport=local и SSH — две разные регистрации; переход SSH→local не должен оставлять SSH
    // «запланированно включённым» вопреки новому выбору.
    private async Task ChooseWhere(string where)
    {
        // `old` is read before `SetClaudeWhere`. A previous target's registration is turned off
        // only when the choice really changed and that target was enabled.
        var old = _ctl.State.ClaudeWhere;
        _ctl.SetClaudeWhere(where);
        where = _ctl.State.ClaudeWhere; // после нормализации
        var enabled = _ctl.State.McpClients ?? [];
        if (old != null && old != where)
        {
            if (SkillTarget.IsRemote(old) && enabled.Contains(ClaudeConnect.ServerClient(old[4..])))
                await SetMcp(ClaudeConnect.ServerClient(old[4..]), false);
            if (old == "local" && enabled.Contains("claude-code"))
                await SetMcp("claude-code", false);
        }
        // The new target is then switched on. For this machine, that happens only if `claude-code`
        // is reported available.
        if (SkillTarget.IsRemote(where))
            await SetMcp(ClaudeConnect.ServerClient(where[4..]), true);
        // выбрана эта машина: если Claude Code доступен — подключаем его
        else if (ClaudeConnect.LocalClients(Env.InstalledExe).Any(c => c.Id == "claude-code" && c.Available))
            await SetMcp("claude-code", true);
    }

    private async Task SetMcp(string id, bool on)
    {
        var st = _ctl.State;
        st.McpClients ??= [];
        string err = null;
        // For server ids, HTTP is started before connecting. All failures end up as an error
        // string rather than an exception.
        if (id.StartsWith("server:"))
        {
            var name = id["server:".Length..];
            if (on)
            {
                McpHttp.Start((tool, a) => OnUi(() => _tools.Call(tool, a)));
                err = await McpHttp.ConnectServer(name);
            }
            else err = await McpHttp.DisconnectServer(name);
        }
        else if (!SystemIntegration.RunningInstalled)
            err = L.T("mcp.notInstalled");
        else if (!await Task.Run(() => ClaudeConnect.Set(id, on, Env.InstalledExe)))
            err = L.T("mcp.setFailed");
        if (err == null)
        {
            // The list changes only on success. Removing before adding keeps each id at most once,
            // and a failure leaves the list unchanged.
            st.McpClients.Remove(id);
            if (on) st.McpClients.Add(id);
            st.Save();
            // `slot` stays 0 for non-server ids. When turning on with a positive slot, the message
            // shows ports derived from the lowest and highest forwarded ports.
            var slot = id.StartsWith("server:") ? ServerSlots.Known(id["server:".Length..]) : 0;
            var remote = McpHttp.ForwardedPorts.ToList();
            OnNotify(L.T(on ? "mcp.on" : "mcp.off"),
                on && slot > 0 ? L.T("mcp.serverOnSlot", ServerSlots.McpName(slot), ServerSlots.RemotePort(remote.Min(), slot), ServerSlots.RemotePort(remote.Max(), slot))
                : L.T(id.StartsWith("server:") ? on ? "mcp.serverOn" : "mcp.serverOff" : "mcp.restart"), false);
        }
        else OnNotify(L.T("mcp.failTitle"), err, true);
        // On success or failure alike, HTTP stops once no `server:` id remains.
        if (!st.McpClients.Any(c => c.StartsWith("server:"))) McpHttp.Stop();
        _form?.RefreshMcp();
    }

    private void OnNotify(string title, string text, bool important)
    {
        // A visible form gets a toast. Otherwise a balloon appears only for important messages or
        // when background is on, and anything else is dropped.
        if (_form is { Visible: true } && !_form.IsDisposed) _form.Toast(title, text, important);
        else if (important || _ctl.State.Background)
            _tray.ShowBalloonTip(6000, title, text, important ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }

    private void OnRestart(string newExe)
    {
        try
        {
            // Worked out before the form is closed: the new copy starts in the background only when
            // no window is visible.
            var background = _form is not { Visible: true };
            // The flag is set before the replacement, so closes during the restart take the exit
            // path. If the replacement throws, the catch clears the flag, tells the user, and the
            // app keeps running.
            _exiting = true;
            SystemIntegration.ReplaceSelfAndRestart(newExe, background);
            ExitWatchdog();
            _exiting = true;
            _ctl.Shutdown();
            _tray.Visible = false;
            _form?.Close();
            ExitThread();
        }
        catch (Exception e)
        {
            Log.Write("не удалось заменить exe: " + e.Message);
            _exiting = false;
            OnNotify(L.T("launcher.failed"), e.Message, true);
        }
    }
}
