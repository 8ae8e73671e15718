/*
 * Starts the built Stencil.exe as a separate process with its own test home, the way a user or
 * Claude would, and checks its stdio MCP mode and its first start: self-install, a single running
 * instance, and cleanup after an update. TestHome.Kill in the finally blocks stops any instance
 * left running, even when an assertion fails.
 */
namespace Stencil.Tests;

/// <summary>The starts of Stencil.exe, as a user or Claude starts them.</summary>
public class StartTests
{
    [Fact]
    public void Mcp_start_answers_initialize_and_tools_list_on_stdin()
    {
        var home = TestHome.Fresh("mcp");
        using var p = TestHome.Start(TestHome.Exe, home, "mcp", redirect: true);
        // Three newline-separated JSON-RPC messages; the notification carries no id, so only two
        // answers may come back.
        p.StandardInput.WriteLine("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""");
        p.StandardInput.WriteLine("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        p.StandardInput.WriteLine("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");
        // Closing stdin ends the input, which lets the mcp start finish and exit.
        p.StandardInput.Close();
        // Stdout is read to the end before waiting for exit, so a full pipe cannot block the
        // child.
        var lines = p.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Length > 0).ToList();
        Assert.True(p.WaitForExit(20000));
        Assert.Equal(2, lines.Count);
        // The server answers initialize with the protocol version the client asked for.
        Assert.Contains("\"protocolVersion\":\"2025-03-26\"", lines.Single(l => l.Contains("\"id\":1")));
        var tools = lines.Single(l => l.Contains("\"id\":2"));
        foreach (var t in new[] { "stencil_status", "stencil_catalog", "stencil_info", "stencil_install", "stencil_update", "stencil_open" })
            Assert.Contains($"\"name\":\"{t}\"", tools);
    }

    [Fact]
    public void First_start_installs_itself_and_runs_one_instance()
    {
        var home = TestHome.Fresh("start");
        var installed = TestHome.Installed(home);
        try
        {
            using (var first = TestHome.Start(TestHome.Exe, home, ""))
                Assert.True(first.WaitForExit(30000));          // copied itself, started the copy, left
            Assert.True(File.Exists(installed));
            // Waits until the installed copy's log contains the expected line, which shows that
            // the copy itself has started.
            Assert.True(TestHome.Wait(() => File.ReadAllText(installed.Replace("Stencil.exe", "log.txt")).Contains("значок трея")));
            using var second = TestHome.Start(installed, home, "");
            Assert.True(second.WaitForExit(20000));             // the running one is asked to show its window
            // An .old file beside the exe, which the --updated start is expected to delete.
            File.WriteAllText(installed + ".old", "old exe");
            // Stops the running copy before the --updated start.
            TestHome.Kill(home);
            using var updated = TestHome.Start(installed, home, "--updated");
            Assert.True(TestHome.Wait(() => !File.Exists(installed + ".old")));
        }
        finally { TestHome.Kill(home); }
    }
}
