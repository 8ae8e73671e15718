/*
 * Entry point with three paths. With "mcp" it serves MCP over stdio and forwards each tool call
 * through AgentPipe, starting a hidden instance when none answers. With "--uninstall" it closes
 * the running copy and removes the app. Otherwise it runs update cleanup, migration and
 * self-install, takes the single-instance pipe and runs LabContext. A background thread answers
 * later launches over that pipe, and a named event lets another process ask for a quit.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Stencil.Core;

namespace Stencil;

internal static class Program
{
    /// <summary>Замок одного экземпляра — канал с единственным слушателем; второй запуск стучится в него.</summary>
    static NamedPipeServerStream? _instance;
    static readonly object Gate = new();
    static string InstanceName => AgentPipe.Name + ".Instance";

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Contains("mcp"))
        {
            // MCP stdio для Claude: каждый вызов уходит в работающий Stencil; нет его — запускаем.
            L.Apply(AppState.Load().Language);
            McpServer.Run(Console.OpenStandardInput(), Console.OpenStandardOutput(),
                (tool, a) => AgentPipe.Call(tool, a, StartHost)).GetAwaiter().GetResult();
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Contains("--uninstall")) { Uninstall(); return; }
        if (args.Contains("--updated")) SystemIntegration.CleanupAfterUpdate();
        SystemIntegration.MigrateLegacy();
        if (SystemIntegration.InstallSelfIfNeeded()) return;
        // A second launch hands "show" to the running copy and exits.
        if (!TakeSingleInstance("show")) return;

        var agent = args.Contains("--agent");
        // --agent starts hidden and keeps running; --background only starts hidden.
        var context = new LabContext(startHidden: agent || args.Contains("--background"), stayAlive: agent);
        using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, SystemIntegration.QuitEventName);
        // The auto-reset event is waited on with no timeout and only once, so it triggers at most
        // one quit.
        ThreadPool.RegisterWaitForSingleObject(quit, (_, _) => context.QuitForUpdateFromAnyThread(), null, -1, true);
        new Thread(() => Listen(context)) { IsBackground = true }.Start();
        Application.Run(context);
        ReleaseSingleInstance();
    }

    /// <summary>Stencil для вызовов агента: скрытый, не закрывается сам. Потоки клиента MCP ему не достаются,
    /// иначе клиент не дождётся их конца.</summary>
    static void StartHost()
    {
        // Disposing the Process object releases only the handle; the started instance keeps
        // running.
        using var host = Process.Start(new ProcessStartInfo(Env.ExePath!, "--agent")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
    }

    /// <summary>true — этот процесс теперь единственный; иначе работающему Stencil передано слово:
    /// show — показать окно, quit — закрыться.</summary>
    static bool TakeSingleInstance(string word)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            // A connection within 500 ms means another copy is listening: it gets the word, and
            // this call returns false.
            pipe.Connect(500);
            using var w = new StreamWriter(pipe);
            w.WriteLine(word);
            return false;
        }
        catch (Exception e) when (e is IOException or TimeoutException) { }
        // No listener answered, so this process tries to become the listener. maxInstances 1 makes
        // creation fail with IOException if another process got there first.
        try { _instance = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1); return true; }
        catch (IOException) { return false; }
    }

    public static void ReleaseSingleInstance()
    {
        // Disposing the pipe also ends Listen: its loop sees null, or its wait throws
        // ObjectDisposedException, which it catches.
        lock (Gate) { _instance?.Dispose(); _instance = null; }
    }

    static void Listen(LabContext context)
    {
        try
        {
            while (_instance is { } pipe)
            {
                pipe.WaitForConnection();
                // The reader is not disposed, since that would close the pipe the loop reuses.
                // Disconnecting before acting frees the pipe for the next caller, and unknown
                // words are ignored.
                var word = new StreamReader(pipe).ReadLine();
                pipe.Disconnect();
                if (word == "show") context.ShowWindowFromAnyThread();
                else if (word == "quit") context.QuitForUpdateFromAnyThread();
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    /// <summary>Удаление из «Приложений»: работающий Stencil закрывается, спрашиваем про установленное.</summary>
    static void Uninstall()
    {
        // Sends "quit" up to 40 times, 250 ms apart (about 10 seconds), until this process holds
        // the lock. It carries on even if the lock is never taken.
        for (var i = 0; i < 40 && !TakeSingleInstance("quit"); i++) Thread.Sleep(250);
        var state = AppState.Load();
        L.Apply(state.Language);
        var answer = MessageBox.Show(L.T("uninstall.ask"), "Stencil", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Cancel gives the lock back. Yes is passed on as true, and No as false.
        if (answer == DialogResult.Cancel) { ReleaseSingleInstance(); return; }
        ClaudeConnect.Disconnect();
        SystemIntegration.Uninstall(answer == DialogResult.Yes, new Installer(state), state);
        Log.Write("Stencil удалён");
    }
}
