/*
 * Tests SshTarget and Diagnostics.AddForward without an ssh connection: SshTarget is given a run
 * delegate that returns canned output or records the script it would send, and AddForward edits an
 * ssh config inside a fresh test home.
 */
namespace Stencil.Tests;

/// <summary>Rules of the SSH target and the ssh config edits, without a host.</summary>
public class SshRuleTests
{
    [Fact]
    public async Task Scan_reads_links_folders_and_hashes()
    {
        var hash = new string('a', 64);
        // Tab-separated records: L gives a link target, D marks an existing folder, and F carries
        // a "hash  ./path" line; the line with hash "short" and the X record are extra input that
        // the assertions below do not look at.
        var target = new SshTarget("h", run: (_, _) => Task.FromResult((0,
            $"L\tlinked\t/srv/shared/linked\nD\tlinked\nD\tplain\nF\tplain\t{hash}  ./sub/a b.md\nF\tplain\tshort\nX\tother\n", "")));
        // "plain" is asked for twice, and "gone" never appears in the output, so it must come back
        // as not existing.
        var tree = await target.Scan(["linked", "plain", "gone", "plain"]);
        Assert.Equal(("/srv/shared/linked", true), (tree["linked"].LinkTo, tree["linked"].Exists));
        // The "./" prefix is stripped, and the space in "a b.md" survives in the key.
        Assert.Equal(hash, Assert.Single(tree["plain"].Files, f => f.Key == "sub/a b.md").Value);
        Assert.False(tree["gone"].Exists);
    }

    [Fact]
    public async Task Only_safe_skill_names_reach_the_host()
    {
        var scripts = new List<string>();
        var target = new SshTarget("h", run: (s, _) => { scripts.Add(s); return Task.FromResult((0, "", "")); });
        // Each bad name (a parent step, a leading dot, a slash, empty, 129 characters) must be
        // turned away before any script is run.
        foreach (var bad in new[] { "../x", ".hidden", "a/b", "", new string('a', 129) }) await target.ExposeSharedSkill(bad);
        Assert.Empty(scripts);
        await target.ExposeSharedSkill("good_name-1");
        Assert.Single(scripts);
    }

    [Fact]
    public void Forward_goes_into_the_hosts_own_block_with_one_backup()
    {
        TestHome.Use(TestHome.Fresh("fwd"));
        var config = Path.Combine(Env.Home, ".ssh", "config");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        var original = "Host box\n  HostName 10.0.0.1\n\nHost dev@box other\n  User dev\n";
        File.WriteAllText(config, original);
        // The line goes into the existing block whose Host line names dev@box, even though that
        // line also lists other.
        Assert.True(Diagnostics.AddForward("dev@box", 48884));
        Assert.True(Diagnostics.AddForward("dev@box", 48884));     // already there: unchanged
        // With two ports the remote side is 48985 and the local side 48885, as the asserted line
        // shows; new lines go right after the Host line, so the newest comes first.
        Assert.True(Diagnostics.AddForward("dev@box", 48885, 48985));
        var lines = File.ReadAllLines(config);
        Assert.Equal(["Host dev@box other", "  RemoteForward 48985 127.0.0.1:48885", "  RemoteForward 48884 127.0.0.1:48884"], lines.Skip(3).Take(3));
        Assert.Equal(2, lines.Count(l => l.Contains("RemoteForward")));
        // The backup holds the file as it was before the first change and is not rewritten by
        // later changes.
        Assert.Equal(original, File.ReadAllText(config + ".stencil-backup"));
        Assert.True(Diagnostics.AddForward("new-host", 48884));
        // An unknown host gets a new block at the end, after a blank line, indented by four
        // spaces.
        Assert.Equal(["Host new-host", "    RemoteForward 48884 127.0.0.1:48884"], File.ReadAllLines(config).Skip(lines.Length + 1));
        Assert.Equal(original, File.ReadAllText(config + ".stencil-backup"));
    }
}
