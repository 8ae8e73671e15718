using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Stencil.Tests
{

/// <summary>Every test runs with its own HOME, so Stencil's folders and the clients' configs are the test's.</summary>
static class TestHome
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "stencil-tests-" + Process.GetCurrentProcess().Id);

    [ModuleInitializer]
    internal static void Init() => Use(Fresh("home"));

    public static string Fresh(string name)
    {
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Mono reads HOME once per process, so in-process tests share the run's HOME (a temporary folder, see
    /// build.sh) and get fresh data and config folders; the user folders under HOME are cleared.
    /// </summary>
    public static void Use(string home)
    {
        // Without build.sh's temporary HOME the clearing below would delete the user's own folders.
        if (!Env.Home.StartsWith(Path.GetTempPath()))
        {
            Console.Error.WriteLine($"HOME {Env.Home} is not a temporary folder: run the tests with build.sh.");
            Environment.Exit(1);
        }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        foreach (var dir in new[] { ".claude", ".codex", ".agents", ".vscode", ".ssh", "Documents" })
            if (Directory.Exists(Path.Combine(Env.Home, dir))) Directory.Delete(Path.Combine(Env.Home, dir), true);
        File.Delete(Path.Combine(Env.Home, ".claude.json"));
    }

    /// <summary>Where Stencil installs itself under a HOME (Mono's local application data).</summary>
    public static string Installed(string home) => Path.Combine(home, ".local", "share", "Stencil", "Stencil.exe");

    /// <summary>Puts a file in place as the installed Stencil.exe of that HOME; returns its folder.</summary>
    public static string Install(string home, string file)
    {
        var exe = Installed(home);
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy(file, exe);
        return Path.GetDirectoryName(exe)!;
    }

    public static string Exe => Path.Combine(Path.GetDirectoryName(typeof(TestHome).Assembly.Location)!, "Stencil.exe");

    /// <summary>Stencil.exe under mono with the given HOME.</summary>
    public static Process Start(string exe, string home, string args, bool redirect = false)
    {
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
        {
            UseShellExecute = false, RedirectStandardInput = redirect, RedirectStandardOutput = redirect,
        };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        return Process.Start(psi)!;
    }

    /// <summary>Ends every Stencil started from this HOME and waits until they are gone, so none still holds the pipes.</summary>
    public static void Kill(string home)
    {
        Process.Start("pkill", $"-f \"{home}\"")!.WaitForExit();
        Wait(() => { using var p = Process.Start("pgrep", $"-f \"{home}\"")!; p.WaitForExit(); return p.ExitCode != 0; });
    }

    public static bool Wait(Func<bool> done, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10; i++) { if (done()) return true; Thread.Sleep(100); }
        return done();
    }
}
}
