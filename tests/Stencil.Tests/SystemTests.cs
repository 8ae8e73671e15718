/*
 * Checks the system-facing parts against fresh test homes: the local Diagnostics checks, bridge
 * discovery and the host list, language and autostart settings, migration from the legacy folder,
 * uninstall, the pyrevit-routes setup step, display paths and the self-install version rule. The
 * registry tests write under HKEY_CURRENT_USER Run and Uninstall keys, so they read and change the
 * current user's real registry. Each test sets its own home, with TestHome.Use or a Shop, before
 * touching Env paths.
 */
using Microsoft.Win32;

namespace Stencil.Tests;

/// <summary>Diagnostics, settings, self-install, legacy migration and uninstall.</summary>
public class SystemTests
{
    /// <summary>
    /// Roaming application data, where the VS Code settings and the pyRevit folder are looked for.
    /// </summary>
    static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    [Fact]
    public async Task Local_checks_see_claude_pyrevit_and_the_bridge_and_install_the_missing_bridge()
    {
        using var shop = new Shop();
        // The bridge is a pyrevit-extension item whose startup.py registers a routes API.
        shop.Item("stencil-bridge", 1, new() { ["startup.py"] = "routes.API(\"stencil\")" }, kind: "pyrevit-extension");
        var ctl = await shop.SignedIn();
        var checks = Diagnostics.Local(ctl.State).ToDictionary(c => c.Id);
        // With no pyRevit config yet, pyrevit warns, and bridge warns with the installBridge fix.
        Assert.Equal(("warn", "warn", "installBridge"), (checks["pyrevit"].Status, checks["bridge"].Status, checks["bridge"].Fix));
        // Creating ~/.claude and a pyRevit config makes the claude and pyrevit checks pass.
        Directory.CreateDirectory(Path.Combine(Env.Home, ".claude"));
        Directory.CreateDirectory(Env.PyRevitDir);
        File.WriteAllText(Path.Combine(Env.PyRevitDir, "pyRevit_config.ini"), "[core]\n");
        await ctl.Install("stencil-bridge");                       // the window's fix for installBridge
        checks = Diagnostics.Local(ctl.State).ToDictionary(c => c.Id);
        // Once installed, the bridge has no fix and is titled with the idle text.
        Assert.Equal(("ok", "ok", L.T("dg.bridge.idle"), null), (checks["claude"].Status, checks["pyrevit"].Status, checks["bridge"].Title, checks["bridge"].Fix));
        // A pyrevit-extension item goes into PyRevitExtDir, not the skills folder.
        Assert.True(File.Exists(Path.Combine(Env.PyRevitExtDir, "stencil-bridge", "startup.py")));
    }

    [Fact]
    public void Other_bridges_are_found_in_pyrevit_extension_folders_but_not_our_own()
    {
        TestHome.Use(TestHome.Fresh("bridges"));
        var extra = TestHome.Fresh("ext");
        // Theirs sits in the default extension folder and the other three in a folder listed in
        // userextensions; Plain has no routes.API call and StencilBridge is taken as our own, so
        // only Listed and Theirs count.
        foreach (var (root, name, text) in new[] { (Env.PyRevitExtDir, "Theirs", "routes.API('x')"), (extra, "Listed", "api = routes.API('y')"),
                                                    (extra, "StencilBridge", "routes.API('s')"), (extra, "Plain", "print(1)") })
        {
            Directory.CreateDirectory(Path.Combine(root, name + ".extension"));
            File.WriteAllText(Path.Combine(root, name + ".extension", "startup.py"), text);
        }
        // userextensions in the core section holds a JSON-style list of extra folders.
        File.WriteAllText(Path.Combine(Env.PyRevitDir, "pyRevit_config.ini"), $"[core]\nuserextensions = [\"{extra}\"]\n");
        Assert.Equal(["Listed", "Theirs"], Diagnostics.OtherBridges().OrderBy(n => n));
    }

    [Fact]
    public void Hosts_merge_the_ssh_config_vs_code_and_manual_entries()
    {
        TestHome.Use(TestHome.Fresh("hosts"));
        Directory.CreateDirectory(Path.Combine(Env.Home, ".ssh"));
        File.WriteAllText(Path.Combine(Env.Home, ".ssh", "config"),
            "Host box alias\n  HostName 10.0.0.5\n  User me\n  RemoteForward 48884 127.0.0.1:48884\nHost *.wild\n  User x\nHost bare\n  HostName 10.0.0.6\n");
        var vscode = Path.Combine(Roaming, "Code", "User");
        Directory.CreateDirectory(vscode);
        File.WriteAllText(Path.Combine(vscode, "settings.json"), """{"remote.SSH.remotePlatform": {"box": "linux", "dev@bare": "linux", "new": "linux"}}""");
        var state = new AppState { ManualHosts = ["10.0.0.5", "manual@far"] };
        Assert.Equal(["box|10.0.0.5|me|True", "dev@bare|bare|dev|False", "new|new||False", "manual@far|far|manual|False"],
            Diagnostics.Hosts(state).Select(h => $"{h.Name}|{h.Address}|{h.User}|{h.Forward}"));
    }

    [Fact]
    public void Language_and_autostart_settings_take_effect()
    {
        TestHome.Use(TestHome.Fresh("settings"));
        L.Apply("ru");
        Assert.Equal(("ru", "Выход"), (L.Lang, L.T("tray.exit")));
        L.Apply("en");
        Assert.Equal(("en", "Exit"), (L.Lang, L.T("tray.exit")));
        // An unknown key comes back as the key itself, even when arguments are given.
        Assert.Equal("no.such.key", L.T("no.such.key", 1));
        SystemIntegration.SetAutostart(true);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            Assert.Equal($"\"{Env.ExePath}\" --background", run.GetValue("Stencil"));
        SystemIntegration.SetAutostart(false);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            Assert.Null(run.GetValue("Stencil"));
    }

    [Fact]
    public void Legacy_settings_move_over_and_the_old_folder_and_autostart_go()
    {
        TestHome.Use(TestHome.Fresh("legacy"));
        var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIRevitLab");
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "state.json"), """{"code":"OLD-KEY"}""");
        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) run.SetValue("AIRevitLab", "old.exe");
        // Migration carries the key over to the new state, then deletes the old folder and the old
        // Run value.
        SystemIntegration.MigrateLegacy();
        Assert.Equal("OLD-KEY", AppState.Load().Code);
        Assert.False(Directory.Exists(legacy));
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            Assert.Null(run.GetValue("AIRevitLab"));
    }

    [Fact]
    public async Task Uninstall_removes_items_entries_and_then_the_program_folder()
    {
        using var shop = new Shop();
        shop.Item("writer", 1, new() { ["SKILL.md"] = "# W\n" });
        var ctl = await shop.SignedIn();
        await ctl.Install("writer");
        SystemIntegration.RegisterShortcutsAndUninstall();
        SystemIntegration.SetAutostart(true);
        // Uninstall is given the Installer and the State; the asserts below check the installed
        // item, the registry entries and finally the program folder.
        SystemIntegration.Uninstall(true, ctl.Installer, ctl.State);
        Assert.False(File.Exists(Path.Combine(Env.SkillsDir, "writer", "SKILL.md")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Stencil"));
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!)
            Assert.Null(run.GetValue("Stencil"));
        // The program folder is removed last and not right away, hence the wait.
        Assert.True(TestHome.Wait(() => !Directory.Exists(Env.AppDir), 10));
    }

    [Fact]
    public void Pyrevit_routes_are_switched_on_once_with_a_backup()
    {
        TestHome.Use(TestHome.Fresh("routes"));
        var ini = Path.Combine(Env.PyRevitDir, "pyRevit_config.ini");
        Directory.CreateDirectory(Env.PyRevitDir);
        // Routes are off, with a port and a second section after them.
        File.WriteAllText(ini, "[routes]\nenabled = false\nport = 48884\n[core]\nx = 1\n");
        Setup.Run("pyrevit-routes", "");
        // Only the enabled value changes; the port and [core] stay as they were, and the backup
        // holds the text from before.
        Assert.Equal("[routes]\nenabled = true\nport = 48884\n[core]\nx = 1\n", File.ReadAllText(ini));
        Assert.Equal("[routes]\nenabled = false\nport = 48884\n[core]\nx = 1\n", File.ReadAllText(ini + ".stencil-backup"));
        // A config with no [routes] section at all.
        File.WriteAllText(ini, "[core]\nx = 1\n");
        Setup.Run("pyrevit-routes", "");
        // The step appends a new [routes] section after a blank line, with enabled only.
        Assert.Equal("[core]\nx = 1\n\n[routes]\nenabled = true\n", File.ReadAllText(ini));
    }

    [Fact]
    public void Display_paths_name_the_known_folders()
    {
        TestHome.Use(TestHome.Fresh("paths"));
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Known folders become environment variable names with / separators, and other paths pass
        // through unchanged.
        Assert.Equal("%LOCALAPPDATA%/Stencil", Env.DisplayPath(Path.Combine(local, "Stencil")));
        Assert.Equal("%APPDATA%/pyRevit", Env.DisplayPath(Path.Combine(Roaming, "pyRevit")));
        Assert.Equal("/srv/x", Env.DisplayPath("/srv/x"));
    }

    [Fact]
    public void A_newer_installed_exe_is_not_overwritten_by_a_start_from_elsewhere()
    {
        var newer = typeof(FactAttribute).Assembly.Location;            // file version 2.9.3, above Stencil's
        var home = TestHome.Fresh("newer");
        // Puts that file in place as the installed exe before the built Stencil.exe is started.
        var dir = TestHome.Install(home, newer);
        var installed = TestHome.Installed(home);
        try
        {
            using (var p = TestHome.Start(TestHome.Exe, home, "")) Assert.True(p.WaitForExit(30000));
            // The start from elsewhere leaves the installed file byte for byte as it was and logs
            // the expected line.
            Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(installed));
            Assert.Contains("(уже был)", File.ReadAllText(Path.Combine(dir, "log.txt")));
        }
        finally { TestHome.Kill(home); }
    }
}
