/*
 * Starts a private sshd on a free loopback port with freshly generated host and client keys, then
 * appends a Host block to the current user's ssh config so that ssh to Name logs in as the test
 * account without prompts. The constructor's order matters: keys and sshd_config come first, the
 * daemon must accept TCP before the config is edited, and the remote home is cleaned and given the
 * claude stub last. Dispose kills the daemon, puts the ssh config back as it was and cleans the
 * remote home again. SshCollection shares one instance across every test in the "ssh" collection.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace Stencil.Tests;

/// <summary>
/// A real sshd on 127.0.0.1 for the account stenciltest (build.sh creates it), reached by a Host alias that is
/// added to the ssh config of this account's passwd home (the one ssh reads) and removed again at the end.
/// </summary>
public sealed class SshHost : IDisposable
{
    public const string User = "stenciltest";
    public string Name { get; }
    public string RemoteHome { get; } = "/home/" + User;
    /// <summary>
    /// Scratch folder for the keys, authorized_keys, sshd_config and pid file; every path written
    /// into sshd_config points here.
    /// </summary>
    readonly string _dir = TestHome.Fresh("sshd");
    readonly string _config;
    /// <summary>
    /// Text of the ssh config before the Host block was appended, or null when the file did not
    /// exist; Dispose uses it to choose between restoring and deleting.
    /// </summary>
    readonly string? _configBefore;
    readonly Process _sshd;

    public SshHost()
    {
        var port = Shop.FreePort();
        Name = "stencil-ssh-" + port;
        // Both keys get an empty passphrase (-N ""), so neither sshd nor the ssh client asks for
        // one.
        foreach (var key in new[] { "host_key", "client_key" }) Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {_dir}/{key}");
        File.Copy($"{_dir}/client_key.pub", $"{_dir}/authorized_keys");
        // StrictModes no lets sshd use keys from a scratch folder whose ownership and modes it
        // would otherwise refuse, and AllowUsers limits logins to the test account.
        File.WriteAllText($"{_dir}/sshd_config",
            $"Port {port}\nListenAddress 127.0.0.1\nHostKey {_dir}/host_key\nAuthorizedKeysFile {_dir}/authorized_keys\n" +
            $"StrictModes no\nUsePAM no\nPidFile {_dir}/sshd.pid\nAllowUsers {User}\n");
        // sshd expects this directory to exist before it will start.
        Directory.CreateDirectory("/run/sshd");
        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {_dir}/sshd_config") { UseShellExecute = false, RedirectStandardError = true })!;
        // Stderr is redirected and drained by an empty handler, so the -e log output is read and
        // thrown away instead of filling the pipe.
        _sshd.ErrorDataReceived += (_, _) => { };
        _sshd.BeginErrorReadLine();
        // The constructor fails unless a TCP connect to the port succeeds within the wait, so no
        // test runs before sshd is listening.
        Assert.True(TestHome.Wait(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, 10));

        // The home comes from the passwd entry of the current uid, not from an environment
        // variable.
        var home = Run("sh", "-c \"getent passwd $(id -u) | cut -d: -f6\"").Trim();
        _config = Path.Combine(home, ".ssh", "config");
        Directory.CreateDirectory(Path.GetDirectoryName(_config)!);
        _configBefore = File.Exists(_config) ? File.ReadAllText(_config) : null;
        // The block starts with a newline so it never joins an unterminated last line; it pins the
        // generated client key and neither checks nor records host keys, because the host key is
        // new on every run.
        File.AppendAllText(_config, $"\nHost {Name}\n    HostName 127.0.0.1\n    Port {port}\n    User {User}\n    IdentityFile {_dir}/client_key\n" +
            "    IdentitiesOnly yes\n    StrictHostKeyChecking no\n    UserKnownHostsFile /dev/null\n    LogLevel ERROR\n");
        Clean();
        var bin = Path.Combine(RemoteHome, ".local", "bin");
        Directory.CreateDirectory(bin);
        // The stub lands in .local/bin/claude, which is where the host check in SshTests expects
        // to find claude.
        File.Copy(Path.Combine(Repo, "stubs", "claude", "claude"), Path.Combine(bin, "claude"), true);
        // Everything written here belongs to the test process, so the whole remote home is handed
        // to the account that sshd logs in as.
        Run("chown", $"-R {User}: {RemoteHome}");
        Run("chmod", $"+x {bin}/claude");
    }

    /// <summary>
    /// Five levels up from the test executable's folder, taken as the repository root that holds
    /// stubs/.
    /// </summary>
    static string Repo => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(TestHome.Exe)!, "..", "..", "..", "..", ".."));

    /// <summary>A file in the remote account's home.</summary>
    public string Remote(string rel) => Path.Combine(RemoteHome, rel);

    /// <summary>Empties what Stencil leaves in the remote account.</summary>
    public void Clean()
    {
        foreach (var dir in new[] { ".claude", ".agents", ".stencil" })
            if (Directory.Exists(Remote(dir))) Directory.Delete(Remote(dir), true);
        // File.Delete does nothing for a missing file, so Clean can run on a home that is already
        // clean.
        File.Delete(Remote(".claude.json"));
    }

    /// <summary>Writes a file in the remote account, owned by it.</summary>
    public void Write(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Remote(rel))!);
        File.WriteAllText(Remote(rel), text);
        // Chowns the whole remote home, which also covers any parent folders just created.
        Run("chown", $"-R {User}: {RemoteHome}");
    }

    /// <summary>
    /// Runs a program without a shell and returns its stdout after it exits; the exit code and
    /// stderr are ignored, so a failure shows only as missing output or a later failed assertion.
    /// </summary>
    public static string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the child.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored.
        try { _sshd.Kill(); } catch (InvalidOperationException) { }
        if (_configBefore == null) File.Delete(_config); else File.WriteAllText(_config, _configBefore);
        Clean();
    }
}

/// <summary>
/// Binds SshHost to the "ssh" collection, so xUnit creates it once for all classes in that
/// collection and runs their tests one after another.
/// </summary>
[CollectionDefinition("ssh")]
public class SshCollection : ICollectionFixture<SshHost> { }
