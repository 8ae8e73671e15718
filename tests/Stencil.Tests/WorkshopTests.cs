/*
 * Exercises Controller's workshop on the local skills folder. Edited() builds the shared starting
 * point: writer revision 1 installed, its SKILL.md changed by hand, then updated to revision 2,
 * which keeps the user's text and records a note of what the catalog changed. The tests read,
 * save, create, compare, restore and dismiss through Controller, and the last test calls
 * Installer.EditedOf directly, with and without a remote scan. Refused inputs come back as
 * IOException whose Message is the localized text.
 */
namespace Stencil.Tests;

/// <summary>Workshop and my edits, through Controller on this computer.</summary>
public class WorkshopTests
{
    /// <summary>
    /// Path of a file inside a local skill, SKILL.md by default.
    /// </summary>
    static string Skills(string name, string rel = "SKILL.md") => Path.Combine(Env.SkillsDir, name, rel);

    /// <summary>An installed skill whose SKILL.md the user edited and whose update then left a note.</summary>
    static async Task<(Shop, Controller)> Edited()
    {
        var shop = new Shop();
        shop.Item("writer", 1, new() { ["SKILL.md"] = "# W\n## Use\nold\n", ["notes.txt"] = "n" });
        var ctl = await shop.SignedIn();
        await ctl.Install("writer");
        // The edit is made after install, so the update finds a local change to keep.
        File.WriteAllText(Skills("writer"), "# W\n## Use\nmine\n");
        shop.Item("writer", 2, new() { ["SKILL.md"] = "# W\n## Use\nnew\n", ["notes.txt"] = "n" });
        await ctl.Refresh(true);
        await ctl.UpdateAll();
        return (shop, ctl);
    }

    [Fact]
    public async Task Workshop_lists_catalog_skills_with_their_edits_and_the_other_skills()
    {
        var (shop, ctl) = await Edited();
        using var _ = shop;
        // Deleting a shipped file makes it show as missing.
        File.Delete(Skills("writer", "notes.txt"));
        Directory.CreateDirectory(Path.Combine(Env.SkillsDir, "own"));
        File.WriteAllText(Skills("own"), "# Own\n");
        var (ours, others) = await ctl.Workshop();
        var writer = Assert.Single(ours);
        Assert.Equal(("writer", 2), (writer.Name, writer.Rev));
        Assert.Equal(["SKILL.md", "notes.txt"], writer.Files.Select(f => f.Path));
        // SKILL.md is edited, present, has a note and still has the catalog original to compare
        // against.
        Assert.Equal((true, false, true, true), (writer.Files[0].Edited, writer.Files[0].Missing, writer.Files[0].Note != null, writer.Files[0].HasOriginal));
        Assert.True(writer.Files[1].Missing);
        // own has no catalog item, so it is listed among the others.
        Assert.Equal(["own"], others.Select(s => s.Name));
    }

    [Fact]
    public async Task A_skill_file_is_opened_and_saved_keeping_its_line_ends()
    {
        TestHome.Use(TestHome.Fresh("ws"));
        var ctl = new Controller();
        Directory.CreateDirectory(Path.Combine(Env.SkillsDir, "own"));
        // A file with CRLF line ends.
        File.WriteAllText(Skills("own"), "# Own\r\nold\r\n");
        Assert.Equal("# Own\r\nold\r\n", await ctl.ReadSkillFile("own", "SKILL.md"));
        await ctl.SaveSkillFile("own", "SKILL.md", "# Own\nnew\n");
        // Text saved with LF is written back with the file's CRLF line ends.
        Assert.Equal("# Own\r\nnew\r\n", File.ReadAllText(Skills("own")));
        // A new file in a new subfolder is written exactly as given, LF included.
        await ctl.SaveSkillFile("own", "docs/more.md", "a\nb");
        Assert.Equal("a\nb", File.ReadAllText(Skills("own", "docs/more.md")));

        // 1,000,001 characters must be refused as too big to read.
        File.WriteAllText(Skills("own", "big.md"), new string('x', 1_000_001));
        // A parent step, an empty segment, a leading slash or a backslash is a bad path; .png is
        // refused as not text; a missing file and the big file each get their own message.
        foreach (var (rel, key) in new[] { ("../x.md", "ws.badPath"), ("a//b.md", "ws.badPath"), ("/etc/x.md", "ws.badPath"), ("a\\b.md", "ws.badPath"),
                                           ("image.png", "ws.notText"), ("none.md", "ws.noFile"), ("big.md", "ws.tooBig") })
            Assert.Equal(L.T(key), (await Assert.ThrowsAsync<IOException>(() => ctl.ReadSkillFile("own", rel))).Message);
        // Skill names are checked on save as well.
        foreach (var name in new[] { ".hidden", "a/b", "" })
            Assert.Equal(L.T("ws.badPath"), (await Assert.ThrowsAsync<IOException>(() => ctl.SaveSkillFile(name, "SKILL.md", ""))).Message);
    }

    [Fact]
    public async Task New_skill_gets_a_checked_name_and_a_one_line_description()
    {
        TestHome.Use(TestHome.Fresh("ws"));
        var ctl = new Controller();
        // The name is trimmed and lowercased, and the description is joined into one line, the
        // newline becoming a space.
        await ctl.NewSkill(" My-Skill2 ", "Does\nthings");
        Assert.Equal("---\nname: my-skill2\ndescription: Does things\n---\n\n# my-skill2\n\n" + L.T("ws.bodyStub") + "\n", File.ReadAllText(Skills("my-skill2")));
        Assert.Equal(L.T("ws.exists", "my-skill2"), (await Assert.ThrowsAsync<IOException>(() => ctl.NewSkill("my-skill2", null))).Message);
        // Refused: a single character, a leading hyphen, an underscore, a dot and 64 characters;
        // "ab" below shows that two characters are enough.
        foreach (var bad in new[] { "a", "-ab", "a_b", "ab.c", new string('a', 64) })
            Assert.Equal(L.T("ws.badName"), (await Assert.ThrowsAsync<IOException>(() => ctl.NewSkill(bad, null))).Message);
        await ctl.NewSkill("ab", " ");
        // A blank description is replaced by the stub text.
        Assert.Contains("description: " + L.T("ws.descStub") + "\n", File.ReadAllText(Skills("ab")));
    }

    [Fact]
    public async Task My_edits_are_listed_compared_restored_with_a_backup_and_dismissed()
    {
        var (shop, ctl) = await Edited();
        using var _ = shop;
        var edit = Assert.Single(await ctl.Edited("writer"));
        // The note runs from revision 1, which the user edited, to revision 2.
        Assert.Equal(("SKILL.md", 1, 2), (edit.Path, edit.Note.FromRev, edit.Note.ToRev));
        var section = Assert.Single(edit.Note.Sections);
        Assert.Equal(("## Use\nold\n\n", "## Use\nnew\n\n"), (section.Old, section.New));   // the last section keeps the final line end
        // Duplicate and unknown names are passed in; only writer, which has edits, comes back, and
        // only once.
        Assert.Equal(["writer"], (await ctl.EditedMany(["writer", "writer", "nothing"])).Keys);
        // ReadPair gives the user's current text and the catalog's new text.
        Assert.Equal(("# W\n## Use\nmine\n", "# W\n## Use\nnew\n"), await ctl.ReadPair("writer", "SKILL.md"));

        ctl.DismissNote("writer", "SKILL.md");
        Assert.Null(Assert.Single(await ctl.Edited("writer")).Note);     // still edited, the note is gone
        var notices = new List<string>();
        ctl.Notify += (_, text, _) => notices.Add(text);
        await ctl.RestoreOriginal("writer", "SKILL.md");
        Assert.Equal("# W\n## Use\nnew\n", File.ReadAllText(Skills("writer")));
        Assert.Empty(await ctl.Edited("writer"));
        // The backup of the user's text lies under the skill's backups folder, in a path that
        // contains "mine_".
        var backup = Directory.GetFiles(Path.Combine(Env.BackupsDir, "writer"), "SKILL.md", SearchOption.AllDirectories).Single(f => f.Contains("mine_"));
        Assert.Equal("# W\n## Use\nmine\n", File.ReadAllText(backup));
        // The single notice names the backup folder in its display form.
        Assert.Equal(L.T("n.restored_backup", Env.DisplayPath(Path.GetDirectoryName(backup)!)), Assert.Single(notices));
    }

    [Fact]
    public async Task A_note_keeps_the_revision_the_user_first_diverged_from()
    {
        var (shop, ctl) = await Edited();
        using var _ = shop;
        // Revision 3 changes Use again and adds an Add section.
        shop.Item("writer", 3, new() { ["SKILL.md"] = "# W\n## Use\nnewer\n## Add\nmore\n", ["notes.txt"] = "n" });
        await ctl.Refresh(true);
        await ctl.UpdateAll();
        var note = ctl.State.Installed["writer"].Notes["SKILL.md"];
        // FromRev stays at 1, where the user's text first diverged, while ToRev moves to 3.
        Assert.Equal((1, 3), (note.FromRev, note.ToRev));
        // The sections cover everything changed since revision 1, and only the last one keeps the
        // extra final line end.
        Assert.Equal([("Use", "## Use\nnewer\n"), ("Add", "## Add\nmore\n\n")], note.Sections.Select(s => (s.Title, s.New)));
    }

    [Fact]
    public void Edited_files_come_from_a_remote_scan_when_there_is_one()
    {
        TestHome.Use(TestHome.Fresh("ws"));
        // Path points at a fresh folder that does not contain the listed files.
        var inst = new InstalledItem { Path = TestHome.Fresh("nowhere"), Files = new() { ["a.md"] = "h1", ["b.md"] = "h2", ["c.bin"] = "h3" } };
        var installer = new Installer(new AppState());
        // With no scan, the local folder is checked: a.md and b.md are reported as missing, and
        // c.bin is not reported.
        Assert.Equal([("a.md", true), ("b.md", true)], installer.EditedOf("x", inst, null!).Select(e => (e.Path, e.Missing)));
        // With a scan, its hashes are compared with the installed ones: a.md matches, b.md differs
        // and is present, and c.bin is not reported although its hash changed.
        Assert.Equal([("b.md", false)], installer.EditedOf("x", inst, new() { ["a.md"] = "h1", ["b.md"] = "changed", ["c.bin"] = "changed" }).Select(e => (e.Path, e.Missing)));
    }
}
