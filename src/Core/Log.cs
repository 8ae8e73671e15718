/*
 * Appends timestamped lines to the app log under a lock so concurrent writers don't interleave;
 * all errors are swallowed.
 */
namespace Stencil.Core;

internal static class Log
{
    private static readonly object Gate = new();
    public static void Write(string msg)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Env.AppDir);
                var fi = new FileInfo(Env.LogFile);
                // Past 2,000,000 bytes the log restarts empty.
                if (fi.Exists && fi.Length > 2_000_000) fi.Delete();
                File.AppendAllText(Env.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
