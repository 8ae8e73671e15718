/*
 * Drives Controller end to end against a served catalog folder: each test builds items with Shop,
 * signs in, and checks the saved AppState, the files under Env.SkillsDir and the copies left in
 * Env.BackupsDir. The key tests rest on the server's device binding, where a move request rebinds
 * a key to whichever device sends it. Tests that start a real Stencil.exe run it in a fresh home
 * and call TestHome.Kill for that home in finally.
 */
using System.Text.Json.Nodes;

namespace Stencil.Tests;

/// <summary>Access key, catalog, install, update, remove, save — through Controller against the catalog stand-in.</summary>
public class CatalogTests
{
    /// <summary>
    /// Path of a file in an installed item's folder under Env.SkillsDir, SKILL.md unless rel names
    /// another.
    /// </summary>
    static string Skills(string name, string rel = "SKILL.md") => Path.Combine(Env.SkillsDir, name, rel);

    [Fact]
    public async Task Wrong_key_is_refused_right_key_is_kept_logout_forgets_it()
    {
        using var shop = new Shop();
        var ctl = shop.Open();
        // A refused key sets both the error kind and its localized text and leaves no key stored.
        Assert.False(await ctl.SetCode("NOT-A-KEY"));
        Assert.Equal("code_invalid", ctl.ErrorKind);
        Assert.Equal(L.T("api.code_invalid"), ctl.Error);
        Assert.False(ctl.HasCode);
        // The padded lowercase form is accepted and saved equal to Shop.Code, so the key is
        // expected to be trimmed and normalised before it is stored.
        Assert.True(await ctl.SetCode(" test-key-1 "));
        Assert.True(ctl.Online);
        Assert.Equal(Shop.Code, AppState.Load().Code);
        ctl.Logout();
        Assert.Equal("", AppState.Load().Code);
    }

    [Fact]
    public async Task Key_taken_by_another_computer_is_moved_back()
    {
        using var shop = new Shop();
        var ctl = await shop.SignedIn();
        // Posting a move as other-computer rebinds the key to that device, so the controller's
        // next forced refresh is refused with device_limit.
        Assert.True(shop.Send(HttpMethod.Post, "/api/device/move", "other-computer").IsSuccessStatusCode);
        await ctl.Refresh(true);
        Assert.Equal("device_limit", ctl.ErrorKind);
        // MoveDevice binds the key back to this computer, after which the error kind clears and
        // the controller is online again.
        await ctl.MoveDevice();
        Assert.Null(ctl.ErrorKind);
        Assert.True(ctl.Online);
    }

    [Fact]
    public async Task Refresh_follows_a_server_move_and_a_later_start_offline_shows_the_cache()
    {
        using var shop = new Shop();
        shop.Item("alpha", 1, new() { ["SKILL.md"] = "# Alpha\n" });
        // A second server on a free port serves the same folder and key; the catalog's moveTo
        // entry points clients at it.
        using var moved = new Stencil.Stubs.CatalogServer(shop.Folder, Shop.FreePort(), [Shop.Code]);
        shop.Catalog["moveTo"] = moved.Url;
        shop.Save();
        var ctl = await shop.SignedIn();
        // Signing in follows moveTo and saves the new URL, so the later Controller talks to the
        // moved server.
        Assert.Equal(moved.Url, AppState.Load().Server);
        Assert.NotNull(ctl.Item("alpha"));
        // With that server gone, a fresh Controller still lists alpha from its cached catalog, and
        // refreshing it fails with the offline kind.
        moved.Dispose();
        var offline = new Controller();
        Assert.NotNull(offline.Item("alpha"));          // the cached catalog, before any network
        await offline.Refresh();
        Assert.False(offline.Online);
        Assert.Equal("offline", offline.ErrorKind);
    }

    [Fact]
    public async Task Refresh_syncs_pult_data_and_offers_a_newer_launcher()
    {
        using var shop = new Shop();
        File.WriteAllText(Path.Combine(shop.Folder, "pult.json"), """{"skills":{}}""");
        shop.Catalog["pult"] = new JsonObject { ["file"] = "pult.json" };
        // The launcher entry reuses pult.json as its file; the test checks only that version
        // 99.0.0 is offered.
        shop.Catalog["launcher"] = new JsonObject { ["version"] = "99.0.0", ["file"] = "pult.json" };
        shop.Save();
        var ctl = await shop.SignedIn();
        Assert.Equal("99.0.0", ctl.LauncherUpdate?.Version);
        // The pult data arrives after sign-in returns, so the test waits for PultSha before
        // reading Env.PultFile.
        Assert.True(TestHome.Wait(() => ctl.PultSha != null, 10));
        Assert.Equal("""{"skills":{}}""", File.ReadAllText(Env.PultFile));
    }

    [Fact]
    public async Task Install_brings_requirements_first_and_an_update_keeps_the_users_edits()
    {
        using var shop = new Shop();
        // helper is hidden and required by skill, so installing skill must bring it too; the
        // bridge-settings setup step is expected to write scripts/local_settings.json.
        shop.Item("helper", 1, new() { ["SKILL.md"] = "# Helper\n" }, hidden: true);
        var skill = shop.Item("skill", 1, new() { ["SKILL.md"] = "# Skill\n## Use\nold use\n## Keep\nsame\n", ["data.bin"] = "v1" }, requires: ["helper"]);
        skill["setup"] = new JsonArray("bridge-settings");
        shop.Save();
        var ctl = await shop.SignedIn();
        var stages = new List<string>();
        // Events are gathered under a lock because they may still arrive while the test reads the
        // list; skill:done can come after Install returns, hence the wait below.
        ctl.ProgressChanged += (id, p) => { lock (stages) stages.Add(id + ":" + p.Stage); };
        await ctl.Install("skill");
        Assert.Equal(["helper", "skill"], ctl.State.Installed.Keys.OrderBy(k => k));
        Assert.True(File.Exists(Skills("skill", "scripts/local_settings.json")));  // its setup step ran
        Assert.True(File.Exists(Path.Combine(Env.Home, ".agents", "skills", "skill", "SKILL.md")));   // shared with other agents
        Assert.True(TestHome.Wait(() => { lock (stages) return stages.Contains("skill:done"); }, 5));

        // The user edits the Use section and data.bin; rev 2 changes only the Use section and
        // data.bin, leaving Keep the same.
        File.WriteAllText(Skills("skill"), "# Skill\n## Use\nmy use\n## Keep\nsame\n");
        File.WriteAllText(Skills("skill", "data.bin"), "mine");
        shop.Item("skill", 2, new() { ["SKILL.md"] = "# Skill\n## Use\nnew use\n## Keep\nsame\n", ["data.bin"] = "v2" }, requires: ["helper"]);
        await ctl.Refresh(true);
        Assert.Equal(["SKILL"], await ctl.UpdateAll());
        Assert.Contains("my use", File.ReadAllText(Skills("skill")));          // the user's text stays
        // The merge note for SKILL.md records rev 1 to 2 and lists only Use, the one changed
        // section, while the user's text in it stays.
        var note = ctl.State.Installed["skill"].Notes["SKILL.md"];
        Assert.Equal((1, 2), (note.FromRev, note.ToRev));
        Assert.Equal("Use", Assert.Single(note.Sections).Title);
        // Other files take the new content, and the user's data.bin goes to a single copy under
        // the skill's backup folder.
        Assert.Equal("v2", File.ReadAllText(Skills("skill", "data.bin")));      // other files are replaced…
        Assert.Equal("mine", File.ReadAllText(Directory.GetFiles(Path.Combine(Env.BackupsDir, "skill"), "data.bin", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public async Task Cancel_of_a_queued_install_leaves_it_out_without_an_error()
    {
        using var shop = new Shop();
        shop.Item("a", 1, new() { ["SKILL.md"] = "# A\n" });
        shop.Item("b", 1, new() { ["SKILL.md"] = "# B\n" });
        var ctl = await shop.SignedIn();
        // InstallMany is not awaited, so b is still queued when Cancel reaches it; the cancel must
        // leave no item error and nothing busy.
        var run = ctl.InstallMany(["a", "b"]);
        ctl.Cancel("b");
        await run;
        Assert.True(ctl.State.Installed.ContainsKey("a"));
        Assert.False(ctl.State.Installed.ContainsKey("b"));
        Assert.Empty(ctl.ItemErrors);
        Assert.Empty(ctl.Busy);
    }

    [Fact]
    public async Task Only_a_background_refresh_updates_by_itself()
    {
        using var shop = new Shop();
        shop.Item("a", 1, new() { ["SKILL.md"] = "# A\n" });
        var ctl = await shop.SignedIn(autoUpdate: true);
        await ctl.Install("a");
        shop.Item("a", 2, new() { ["SKILL.md"] = "# A2\n" });
        // Refresh(true) leaves rev 1 in place even with autoUpdate on; only the plain Refresh()
        // call installs rev 2.
        await ctl.Refresh(true);
        Assert.Equal(1, ctl.State.Installed["a"].Rev);
        await ctl.Refresh();
        Assert.Equal(2, ctl.State.Installed["a"].Rev);
    }

    [Fact]
    public async Task Remove_backs_up_edits_keeps_foreign_files_and_drops_orphaned_hidden_requirements()
    {
        using var shop = new Shop();
        shop.Item("helper", 1, new() { ["SKILL.md"] = "# Helper\n" }, hidden: true);
        shop.Item("skill", 1, new() { ["SKILL.md"] = "# Skill\n" }, requires: ["helper"]);
        var ctl = await shop.SignedIn();
        await ctl.Install("skill");
        File.WriteAllText(Skills("skill"), "# Skill\nmine\n");
        File.WriteAllText(Skills("skill", "notes.txt"), "foreign");
        // The edited SKILL.md goes but is backed up, notes.txt, never part of the package, stays,
        // and the hidden helper goes since nothing installed needs it.
        ctl.Remove("skill");
        Assert.Empty(ctl.State.Installed);
        Assert.False(File.Exists(Skills("skill")));
        Assert.True(File.Exists(Skills("skill", "notes.txt")));
        Assert.False(Directory.Exists(Path.Combine(Env.SkillsDir, "helper")));
        Assert.Contains("mine", File.ReadAllText(Directory.GetFiles(Path.Combine(Env.BackupsDir, "skill"), "SKILL.md", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public async Task Retired_item_is_removed_on_refresh()
    {
        using var shop = new Shop();
        shop.Item("old", 1, new() { ["SKILL.md"] = "# Old\n" });
        var ctl = await shop.SignedIn();
        await ctl.Install("old");
        // Emptying items and listing old under retired makes the next refresh remove it and raise
        // one Notify with the retired title.
        shop.Catalog["items"]!.AsArray().Clear();
        shop.Catalog["retired"] = new JsonArray(new JsonObject { ["id"] = "old", ["title"] = "Old" });
        shop.Save();
        var notices = new List<string>();
        ctl.Notify += (title, _, _) => notices.Add(title);
        await ctl.Refresh(true);
        Assert.Empty(ctl.State.Installed);
        Assert.False(File.Exists(Skills("old")));
        Assert.Equal(["Old"], notices);
    }

    [Fact]
    public async Task Save_item_writes_the_items_file_to_the_chosen_path()
    {
        using var shop = new Shop();
        shop.Item("a", 1, new() { ["SKILL.md"] = "# A\n" });
        var ctl = await shop.SignedIn();
        var dest = Path.Combine(TestHome.Fresh("save"), "a.zip");
        await ctl.SaveItem("a", dest);
        // The saved file must equal, byte for byte, the package Shop wrote for rev 1 at
        // files/a-1.zip.
        Assert.Equal(File.ReadAllBytes(Path.Combine(shop.Folder, "files/a-1.zip")), File.ReadAllBytes(dest));
    }

    [Fact]
    public void Launcher_update_replaces_the_running_exe_and_the_new_one_cleans_up()
    {
        using var shop = new Shop();
        Directory.CreateDirectory(Path.Combine(shop.Folder, "files"));
        // The served launcher is a copy of the test's own exe under version 99.0.0, so after the
        // update the installed exe has the same bytes as TestHome.Exe.
        File.Copy(TestHome.Exe, Path.Combine(shop.Folder, "files", "Stencil.exe"));
        shop.Catalog["launcher"] = new JsonObject { ["version"] = "99.0.0", ["file"] = "files/Stencil.exe" };
        shop.Save();
        var home = TestHome.Fresh("launcher");
        var dir = TestHome.Install(home, TestHome.Exe);
        File.WriteAllText(Path.Combine(dir, "state.json"), new JsonObject { ["server"] = shop.Url, ["code"] = Shop.Code }.ToJsonString());
        try
        {
            using var _ = TestHome.Start(Path.Combine(dir, "Stencil.exe"), home, "--background");
            var log = Path.Combine(dir, "log.txt");
            // After the restart line in log.txt, the test waits for the new process to clear the
            // downloaded Stencil-99.0.0.exe files and Stencil.exe.old.
            Assert.True(TestHome.Wait(() => File.Exists(log) && File.ReadAllText(log).Contains("лаунчер обновлён, перезапуск")));
            Assert.True(TestHome.Wait(() => Directory.GetFiles(Path.Combine(dir, "downloads"), "Stencil-99.0.0.exe*").Length == 0));
            Assert.True(TestHome.Wait(() => !File.Exists(Path.Combine(dir, "Stencil.exe.old"))));
            Assert.Equal(File.ReadAllBytes(TestHome.Exe), File.ReadAllBytes(Path.Combine(dir, "Stencil.exe")));
        }
        finally { TestHome.Kill(home); }
    }

    [Fact]
    public async Task Skills_found_in_the_user_folder_and_in_projects_are_listed_and_the_users_adopted()
    {
        using var shop = new Shop();
        shop.Item("found", 1, new() { ["SKILL.md"] = "# Found\n" });
        // The fresh home gets a user-folder copy of found with text unlike the catalog's, and
        // .claude.json lists one project holding its own copy.
        TestHome.Use(TestHome.Fresh("found"));
        var project = TestHome.Fresh("project");
        Directory.CreateDirectory(Path.Combine(project, ".claude", "skills", "found"));
        File.WriteAllText(Path.Combine(project, ".claude", "skills", "found", "SKILL.md"), "# Found\n");
        Directory.CreateDirectory(Path.GetDirectoryName(Skills("found"))!);
        File.WriteAllText(Skills("found"), "# Mine\n");
        File.WriteAllText(Path.Combine(Env.Home, ".claude.json"), new JsonObject { ["projects"] = new JsonObject { [project] = new JsonObject() } }.ToJsonString());
        new AppState { Server = shop.Url }.Save();
        var ctl = new Controller();
        Assert.True(await ctl.SetCode(Shop.Code));
        // Found fills in after sign-in; the user-folder entry is adoptable, the project one is
        // not.
        Assert.True(TestHome.Wait(() => ctl.Found.Count == 2, 10));
        Assert.Equal([(L.T("found.user"), true), (Path.GetFileName(project), false)], ctl.Found.Select(f => (f.Where, f.Adoptable)));
        // Adopting registers found as installed while keeping the user's "# Mine" text instead of
        // the catalog's.
        await ctl.Adopt(ctl.Found.Where(f => f.Adoptable).Select(f => f.Id));
        Assert.True(ctl.State.Installed.ContainsKey("found"));
        Assert.Equal("# Mine\n", File.ReadAllText(Skills("found")));
    }
}
