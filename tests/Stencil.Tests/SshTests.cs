/*
 * Runs Controller, SshTarget, McpHttp, ServerSlots and Diagnostics against the shared SshHost
 * fixture, so every write lands as a real file under the test account's home and is checked there
 * directly. OnHost cleans the remote home, signs in to a fresh Shop, points Claude at "ssh:" plus
 * the host name and waits for the first analysis, which the later calls rely on. Because the
 * fixture is shared and the collection runs one test at a time, each test cleans the host before
 * it starts. Several tests also switch the local home with TestHome.Use, so local slot files and
 * ssh configs do not carry over between tests.
 */
using System.Text.Json.Nodes;

namespace Stencil.Tests;

/// <summary>Where Claude works: skills on an SSH host (a real sshd on 127.0.0.1), analysis, adoption, MCP on the server.</summary>
[Collection("ssh")]
public class SshTests(SshHost host)
{
    async Task<Controller> OnHost(Shop shop)
    {
        // Clears what earlier tests left in the shared remote home.
        host.Clean();
        var ctl = await shop.SignedIn();
        ctl.SetClaudeWhere("ssh:" + host.Name);
        // Waits, with a limit of 30, until analysis has stopped and produced a result; only then
        // do the tests call Install and the rest.
        Assert.True(TestHome.Wait(() => !ctl.Analyzing && ctl.Analysis != null, 30));
        return ctl;
    }

    [Fact]
    public async Task Skills_are_installed_updated_edited_and_removed_on_the_host()
    {
        using var shop = new Shop();
        shop.Item("helper", 1, new() { ["SKILL.md"] = "# Helper\n" }, hidden: true);
        // writer requires the hidden helper, so installing writer must also put helper on the
        // host.
        var item = shop.Item("writer", 1, new() { ["SKILL.md"] = "# W\n## Use\nold\n", ["data.bin"] = "1" }, requires: ["helper"]);
        // Adds server setup steps to the item; their results checked below are
        // scripts/local_settings.json and an .env with the illustrator token.
        item["setup"] = new JsonArray("bridge-settings", "illustrator-settings");
        shop.Save();
        var ctl = await OnHost(shop);
        await ctl.Install("writer");
        Assert.Equal("ssh:" + host.Name, ctl.State.Installed["writer"].Where);
        Assert.Equal("# W\n## Use\nold\n", File.ReadAllText(host.Remote(".claude/skills/writer/SKILL.md")));
        Assert.True(File.Exists(host.Remote(".claude/skills/writer/scripts/local_settings.json")));   // the server's setup steps
        // The token is read from this computer's roaming app data, so the .env on the host has to
        // carry the local token.
        var adobeToken = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "illustrator-ai", "token.txt"));
        Assert.Contains("ILLUSTRATOR_AI_TOKEN=" + adobeToken, File.ReadAllText(host.Remote(".claude/skills/writer/.env")));
        // The skill is also exposed under .agents/skills as a symlink to its .claude/skills
        // folder.
        Assert.Equal(host.Remote(".claude/skills/writer"), SshHost.Run("readlink", host.Remote(".agents/skills/writer")).Trim());

        await ctl.SaveSkillFile("writer", "SKILL.md", "# W\n## Use\nmine\n");
        Assert.Equal("# W\n## Use\nmine\n", await ctl.ReadSkillFile("writer", "SKILL.md"));
        // These bytes are not valid UTF-8, so the update cannot treat the edited data.bin as text;
        // it must keep a backup of it instead.
        byte[] binary = [0xFF, 0x00, 0xC3, 0x28];                                   // an edited file that is no text
        File.WriteAllBytes(host.Remote(".claude/skills/writer/data.bin"), binary);
        // Revision 2 changes both files: the edited SKILL.md keeps the user's text, while data.bin
        // is replaced and its edited bytes are found again in the backups folder.
        shop.Item("writer", 2, new() { ["SKILL.md"] = "# W\n## Use\nnew\n", ["data.bin"] = "2" }, requires: ["helper"]);
        await ctl.Refresh(true);
        await ctl.UpdateAll();
        Assert.Equal(2, ctl.State.Installed["writer"].Rev);
        Assert.Equal("# W\n## Use\nmine\n", File.ReadAllText(host.Remote(".claude/skills/writer/SKILL.md")));
        Assert.Equal("2", File.ReadAllText(host.Remote(".claude/skills/writer/data.bin")));
        Assert.Equal(binary, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Env.BackupsDir, "data.bin", SearchOption.AllDirectories))));
        // The kept edit gets a note with exactly one section, titled after its "## Use" heading.
        Assert.Equal("Use", Assert.Single(Assert.Single(await ctl.Edited("writer")).Note.Sections).Title);

        // A file the catalog never shipped, owned by the remote account.
        host.Write(".claude/skills/writer/mine.txt", "foreign");
        // Remove runs in the background, hence the wait; it deletes the shipped files and leaves
        // mine.txt in place.
        ctl.Remove("writer");
        Assert.True(TestHome.Wait(() => ctl.State.Installed.Count == 0, 30));       // the hidden helper goes with it, from the host
        Assert.False(File.Exists(host.Remote(".claude/skills/helper/SKILL.md")));
        Assert.False(File.Exists(host.Remote(".claude/skills/writer/data.bin")));
        Assert.True(File.Exists(host.Remote(".claude/skills/writer/mine.txt")));
    }

    [Fact]
    public async Task Analysis_sees_what_lies_on_the_host_and_adopts_it_once_a_key_is_there()
    {
        using var shop = new Shop();
        shop.Item("same", 1, new() { ["SKILL.md"] = "# Same\n" });
        shop.Item("differs", 1, new() { ["SKILL.md"] = "# Differs\n" });
        shop.Item("linked", 1, new() { ["SKILL.md"] = "# Linked\n" });
        // missing exists only in the catalog and never on the host.
        shop.Item("missing", 1, new() { ["SKILL.md"] = "# Missing\n" });
        host.Clean();
        host.Write(".claude/skills/same/SKILL.md", "# Same\n");
        host.Write(".claude/skills/differs/SKILL.md", "# Mine\n");
        host.Write(".agents/elsewhere/linked/SKILL.md", "# Linked\n");
        // linked is a symlink into another folder on the host, not a copy.
        SshHost.Run("ln", $"-s {host.Remote(".agents/elsewhere/linked")} {host.Remote(".claude/skills/linked")}");
        (await shop.SignedIn()).Logout();                  // the catalog stays cached, the key goes
        var ctl = new Controller();
        var notices = new List<string>();
        ctl.Notify += (_, text, _) => notices.Add(text);
        ctl.SetClaudeWhere("ssh:" + host.Name);
        // The result of the host scan must not win: the analysis seen next is the local one, where
        // nothing is present, so every item is missing.
        ctl.SetClaudeWhere("local");                       // switched back while the host is scanned
        Assert.True(TestHome.Wait(() => !ctl.Analyzing && ctl.Analysis != null, 30));
        Assert.All(ctl.Analysis!, a => Assert.Equal("missing", a.Status));
        ctl.SetClaudeWhere("ssh:" + host.Name);
        Assert.True(TestHome.Wait(() => !ctl.Analyzing && ctl.Analysis != null, 30));
        // Differs is 1 only for the host file whose text differs from the catalog; a symlinked
        // folder with matching content still counts as present.
        Assert.Equal(["differs:differs:1", "linked:linked:0", "missing:missing:0", "same:same:0"],
            ctl.Analysis!.Select(a => $"{a.Id}:{a.Status}:{a.Differs}").OrderBy(s => s));
        // Without a key nothing is adopted, even though three items are found.
        Assert.Empty(ctl.State.Installed);

        // Setting the key starts no adoption by itself; the Analyze call below does.
        Assert.True(await ctl.SetCode(Shop.Code));
        await ctl.Analyze();                               // the next analysis (a start, a target change, Check skills) adopts
        // Only same, differs and linked are adopted, since missing has nothing on the host to
        // adopt.
        Assert.True(TestHome.Wait(() => ctl.State.Installed.Count == 3 && ctl.Busy.Count == 0 && !ctl.Analyzing && notices.Count > 0, 30));
        Assert.Equal(["differs:stencil", "linked:stencil", "missing:missing", "same:stencil"], ctl.Analysis!.Select(a => a.Id + ":" + a.Status).OrderBy(s => s));
        // Adopting differs keeps the user's text on the host.
        Assert.Equal("# Mine\n", File.ReadAllText(host.Remote(".claude/skills/differs/SKILL.md")));
        // Only the first ten characters of the localized notice are compared, because its
        // arguments are not known here.
        Assert.StartsWith(L.T("n.adopted.edits", "", 1)[..10], notices[0]);
    }

    [Fact]
    public async Task Stencil_mcp_is_connected_to_claude_on_the_host_and_disconnected()
    {
        using var shop = new Shop();
        await OnHost(shop);
        // A free port for the local MCP endpoint, so it cannot clash with another listener.
        McpHttp.Port = Shop.FreePort();
        // A null result means the connect succeeded.
        Assert.Null(await McpHttp.ConnectServer(host.Name));
        var entry = JsonNode.Parse(File.ReadAllText(host.Remote(".claude.json")))!["mcpServers"]!["stencil"]!;
        Assert.Equal($"http://127.0.0.1:{McpHttp.Port}/mcp", (string)entry["url"]!);
        // Claude's config on the host gets a loopback URL and the bearer token; the RemoteForward
        // checked below carries that port on the host back to this computer.
        Assert.Equal("Bearer " + McpHttp.Token, (string)entry["headers"]!["Authorization"]!);
        var config = File.ReadAllText(Path.Combine(Env.Home, ".ssh", "config"));
        Assert.Contains($"Host {host.Name}", config);
        Assert.Contains($"RemoteForward {McpHttp.Port} 127.0.0.1:{McpHttp.Port}", config);
        Assert.Null(await McpHttp.DisconnectServer(host.Name));
        // Disconnect removes only the stencil entry, and .claude.json stays valid JSON.
        Assert.Null(JsonNode.Parse(File.ReadAllText(host.Remote(".claude.json")))!["mcpServers"]!["stencil"]);
    }

    [Fact]
    public async Task Slots_are_kept_per_computer_and_shift_the_ports()
    {
        // A fresh local home counts as one computer for ServerSlots.
        TestHome.Use(TestHome.Fresh("slots"));
        host.Clean();
        Assert.Equal((0, null), await ServerSlots.Acquire(host.Name, "token", 48885));
        // The same computer asking again keeps slot 0 instead of taking a new one.
        Assert.Equal((0, null), await ServerSlots.Acquire(host.Name, "token", 48885));   // the same computer again
        TestHome.Use(TestHome.Fresh("slots"));                                            // another computer
        // A different local home counts as another computer and gets the next slot, 1.
        Assert.Equal((1, null), await ServerSlots.Acquire(host.Name, "token", 48885));
        Assert.Equal(1, ServerSlots.Known(host.Name));
        // Slot 1 moves remote port 48885 to 48985, the same pair that AddForward writes when given
        // two ports.
        Assert.Equal(48985, ServerSlots.RemotePort(48885, 1));
        Assert.StartsWith("stencil-", ServerSlots.McpName(1));
    }

    [Fact]
    public async Task Names_with_quotes_and_spaces_stay_one_word_on_the_host()
    {
        host.Clean();
        // With no run delegate, SshTarget talks to the host through ssh.
        var target = new SshTarget(host.Name);
        // The quotes and spaces in both the skill name and the path must pass the remote shell as
        // single arguments.
        await target.WriteText("it's a skill", "notes/it's here.md", "text");
        Assert.Equal(["it's a skill"], await target.List());
        Assert.Equal("text", await target.Read("it's a skill", "notes/it's here.md"));
        var tree = (await target.Scan(["it's a skill", "none"]));
        // The scan's hash equals Shop.Sha of the content, so hashes from the host compare directly
        // with catalog hashes.
        Assert.Equal(Shop.Sha("text"), tree["it's a skill"].Files["notes/it's here.md"]);
        Assert.False(tree["none"].Exists);
    }

    [Fact]
    public async Task Workshop_and_my_edits_work_on_the_host()
    {
        using var shop = new Shop();
        shop.Item("writer", 1, new() { ["SKILL.md"] = "# W\n" });
        var ctl = await OnHost(shop);
        await ctl.Install("writer");
        // With Claude set to the host, NewSkill writes the new skill there.
        await ctl.NewSkill("remote-one", "On the host");
        Assert.Contains("description: On the host", File.ReadAllText(host.Remote(".claude/skills/remote-one/SKILL.md")));
        await ctl.SaveSkillFile("writer", "SKILL.md", "# Mine\n");
        var (ours, others) = await ctl.Workshop();
        // ours holds the catalog skill writer with its edited SKILL.md; others holds only the
        // hand-made remote-one.
        Assert.True(Assert.Single(ours).Files.Single(f => f.Path == "SKILL.md").Edited);
        Assert.Equal(["remote-one"], others.Select(s => s.Name));
        // ReadPair returns the current text first and the catalog original second.
        Assert.Equal(("# Mine\n", "# W\n"), await ctl.ReadPair("writer", "SKILL.md"));
        // RestoreOriginal writes the catalog text back on the host, after which no edits remain.
        await ctl.RestoreOriginal("writer", "SKILL.md");
        Assert.Equal("# W\n", File.ReadAllText(host.Remote(".claude/skills/writer/SKILL.md")));
        Assert.Empty(await ctl.Edited("writer"));
    }

    [Fact]
    public async Task Check_host_reports_claude_skills_and_the_forward_whose_fix_writes_it()
    {
        TestHome.Use(TestHome.Fresh("check"));
        host.Clean();
        host.Write(".claude/skills/writer/SKILL.md", "# W\n");
        // The host is this machine: slot 1 keeps the probe's tunnel off the local bridge port it forwards to.
        Directory.CreateDirectory(Env.AppDir);
        // The JSON maps this host's name to slot 1.
        File.WriteAllText(Path.Combine(Env.AppDir, "server-slots.json"), $"{{\"{host.Name}\":1}}");
        // The host is built by hand rather than read from an ssh config; the forward check below
        // must still offer the "forward" fix.
        var h = new Diagnostics.Host(host.Name, "127.0.0.1", SshHost.User, false);
        // "other" is not on the host, so only writer counts, and the skills check is titled with a
        // count of 1.
        var r = await Diagnostics.CheckHost(h, ["writer", "other"]);
        Assert.True(r.Reachable, r.Error);
        var checks = r.Checks.ToDictionary(c => c.Id);
        // The claude stub that the fixture copied into .local/bin is found on the remote account.
        Assert.Equal(("ok", host.Remote(".local/bin/claude")), (checks["rclaude"].Status, checks["rclaude"].Detail));
        Assert.Equal((L.T("dg.r.skills.ok", 1), "writer"), (checks["rskills"].Title, checks["rskills"].Detail));
        Assert.Equal("forward", checks["rforward"].Fix);
        Assert.True(Diagnostics.AddForward(h.Name));                // the window's fix for "forward"
        // After the fix, the host read back from the ssh config shows a forward.
        Assert.True(Diagnostics.Hosts().Single(x => x.Name == host.Name).Forward);
    }
}
