/*
 * Checks single rules under the catalog jobs: resumed and rejected downloads and error kinds in
 * Api, Installer's section diff, and the order Controller gives requirements.
 */
using System.Text.Json.Nodes;

namespace Stencil.Tests;

/// <summary>The rules the catalog jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public async Task Download_resumes_a_partial_file_and_refuses_a_corrupt_one()
    {
        using var shop = new Shop();
        shop.Item("a", 1, new() { ["SKILL.md"] = new string('x', 5000) });
        var ctl = await shop.SignedIn();
        var item = ctl.Item("a")!;
        var api = new Api(shop.Url, Shop.Code);
        var bytes = File.ReadAllBytes(Path.Combine(shop.Folder, item.File!));
        var dest = Path.Combine(TestHome.Fresh("dl"), "a.zip");
        // A .part holding the first 100 bytes is resumed to the full file and then removed.
        File.WriteAllBytes(dest + ".part", bytes.Take(100).ToArray());
        await api.Download(item.File!, item.Size, item.Sha256!, dest, null, default);
        Assert.Equal(bytes, File.ReadAllBytes(dest));
        Assert.False(File.Exists(dest + ".part"));

        var whole = Path.Combine(TestHome.Fresh("dl"), "a.zip");
        File.WriteAllBytes(whole + ".part", bytes);                                 // left whole by a cancel during the hash check
        await api.Download(item.File!, item.Size, item.Sha256!, whole, null, default);
        Assert.Equal(bytes, File.ReadAllBytes(whole));

        var other = Path.Combine(TestHome.Fresh("dl"), "a.zip");
        // A .part that is not a prefix of the served file makes Download throw kind server and
        // delete both the part and the target.
        File.WriteAllBytes(other + ".part", Enumerable.Repeat((byte)7, 100).ToArray());   // not a prefix of the file
        var e = await Assert.ThrowsAsync<ApiException>(() => api.Download(item.File!, item.Size, item.Sha256!, other, null, default));
        Assert.Equal("server", e.Kind);
        Assert.False(File.Exists(other + ".part"));
        Assert.False(File.Exists(other));
    }

    [Fact]
    public async Task Server_errors_come_back_as_their_kinds()
    {
        using var shop = new Shop();
        var wrong = await Assert.ThrowsAsync<ApiException>(() => new Api(shop.Url, "WRONG").GetCatalog());
        Assert.Equal("code_invalid", wrong.Kind);
        // This GET lets other-computer claim the key, so this machine gets device_limit until
        // MoveDevice.
        shop.Send(HttpMethod.Get, "/api/catalog", "other-computer");
        var taken = await Assert.ThrowsAsync<ApiException>(() => new Api(shop.Url, Shop.Code).GetCatalog());
        Assert.Equal(("device_limit", L.T("api.device_limit")), (taken.Kind, taken.Message));
        await new Api(shop.Url, Shop.Code).MoveDevice();
        var missing = await Assert.ThrowsAsync<ApiException>(() => new Api(shop.Url, Shop.Code).Download("nothing.zip", 1, "", Path.Combine(TestHome.Fresh("dl"), "x"), null, default));
        Assert.Equal(("server", L.T("api.status", 404)), (missing.Kind, missing.Message));
        var url = shop.Url;
        shop.Dispose();
        Assert.Equal("offline", (await Assert.ThrowsAsync<ApiException>(() => new Api(url, Shop.Code).GetCatalog())).Kind);
    }

    [Fact]
    public void Sections_are_compared_by_heading()
    {
        // New changes A, drops B, keeps C and adds D; the fenced line starting with # is not a
        // heading, so C counts as unchanged.
        var change = Installer.DiffSections("intro\n# A\none\n# B\ntwo\n## C\n```\n# not a heading\n```\n",
                                            "intro\n# A\nONE\n## C\n```\n# not a heading\n```\n# D\nfour\n");
        // Changed and added sections come in the new text's order, then removed ones: A, D, B.
        Assert.Equal(["A", "D", "B"], change.Select(c => c.Title));
        Assert.Equal(("# A\none\n", "# A\nONE\n"), (change[0].Old, change[0].New));
        Assert.Null(change[1].Old);
        Assert.Null(change[2].New);
        Assert.Equal(L.T("edits.whole"), Assert.Single(Installer.DiffSections(null!, "# A\n")).Title);
    }

    [Fact]
    public async Task Requirements_come_before_the_item_once_even_in_a_cycle()
    {
        using var shop = new Shop();
        shop.Item("c", 1, new() { ["SKILL.md"] = "c" }, requires: ["a"]);
        shop.Item("b", 1, new() { ["SKILL.md"] = "b" }, requires: ["c"]);
        shop.Item("a", 1, new() { ["SKILL.md"] = "a" }, requires: ["b", "c"]);
        var ctl = await shop.SignedIn();
        // In the cycle a→b→c→a the walk from a meets a again through c and stops, so each item
        // comes once with requirements first: c, b, a.
        Assert.Equal(["c", "b", "a"], ctl.WithRequirements("a").Select(i => i.Id));
    }
}
