/*
 * Copies the embedded tray icon for a variant, by default the system's, to Stencil-<variant>.ico
 * beside the exe and returns that path.
 */
using Stencil.Core;

namespace Stencil;

/// <summary>Значок для ярлыков и окна — файлом .ico рядом с exe.</summary>
internal static class TaskbarIcon
{
    public static string ExportIcon(string? variant, string exePath)
    {
        variant ??= TrayAppearance.SystemVariant();
        var path = Path.Combine(Path.GetDirectoryName(exePath)!, "Stencil-" + variant + ".ico");
        using var s = typeof(TaskbarIcon).Assembly.GetManifestResourceStream("tray/" + variant + ".ico")
            ?? throw new IOException("tray/" + variant + ".ico missing");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        // The file is written only when absent or different, so repeat calls leave a matching icon
        // alone.
        if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(ms.ToArray()))
            File.WriteAllBytes(path, ms.ToArray());
        return path;
    }
}
