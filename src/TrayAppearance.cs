/*
 * Chooses a white or gray icon variant from high-contrast colors or the registry light-theme
 * value. It sizes the icon to the small-icon metric at the taskbar's DPI and loads the nearest
 * image from an embedded ICO resource. Refresh runs at construction, on each timer tick, and on
 * system preference or display changes after being marshalled to the dispatcher control's thread.
 * It rebuilds only when the variant or size differs from the cached pair, then swaps the tray and
 * window icons, raises WindowIconChanged and disposes the replaced icons.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Stencil.Core;

namespace Stencil;

/// <summary>Keeps the tray icon matched to the system theme and the taskbar DPI.</summary>
internal sealed class TrayAppearance : IDisposable
{
    private readonly NotifyIcon _tray;
    private readonly Control _dispatcher;
    /// <summary>
    /// Polling interval in milliseconds; ticks that find nothing changed return at the cache check
    /// in Refresh.
    /// </summary>
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = 2_000 };
    private Icon? _icon;
    private string? _variant;
    private int _size;
    private bool _disposed;

    public Icon? WindowIcon { get; private set; }
    public event Action<Icon>? WindowIconChanged;
    public string? Variant => _variant;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]static extern nint FindWindow(string className, string? windowName);
    [DllImport("user32.dll")]static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll")]static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("user32.dll", SetLastError = true)]
    static extern nint CreateIconFromResourceEx(byte[] bits, uint length, bool icon,
        uint version, int width, int height, uint flags);
    [DllImport("user32.dll")]static extern bool DestroyIcon(nint icon);

    public TrayAppearance(NotifyIcon tray, Control dispatcher)
    {
        _tray = tray; _dispatcher = dispatcher;
        Refresh();
        SystemEvents.UserPreferenceChanged += OnPreferenceChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        _watch.Tick += (_, _) => Refresh();
        _watch.Start();
    }

    void OnDisplayChanged(object? sender, EventArgs e) => QueueRefresh();
    void OnPreferenceChanged(object sender, UserPreferenceChangedEventArgs e) => QueueRefresh();
    void QueueRefresh()
    {
        if (_disposed) return;
        // SystemEvents can fire on another thread. BeginInvoke throws InvalidOperationException
        // when the control has no window handle, and that change is then dropped.
        try { _dispatcher.BeginInvoke(Refresh); } catch (InvalidOperationException) { }
    }

    public void Refresh()
    {
        if (_disposed) return;
        try
        {
            var variant = SystemVariant();
            nint tray = FindWindow("Shell_TrayWnd", null);
            uint dpi = tray != 0 ? GetDpiForWindow(tray) : 0u;
            // Fallback when the taskbar window is missing or reports no DPI, never below 96.
            if (dpi == 0) dpi = (uint)Math.Max(96, _dispatcher.Dpi());
            int size = Math.Clamp(GetSystemMetricsForDpi(49 /* SM_CXSMICON */, dpi), 16, 256);
            if (_icon is not null && _variant == variant && _size == size) return;
            var trayIcon = LoadIcon(variant, size);
            // The window icon is twice the tray size, held within 32 to 256, so a 24 px tray icon
            // gives a 48 px window icon.
            var window = LoadIcon(variant, Math.Clamp(size * 2, 32, 256));
            var oldTrayIcon = _icon;
            var oldWindow = WindowIcon;
            _tray.Icon = trayIcon; _icon = trayIcon; WindowIcon = window;
            _variant = variant; _size = size;
            WindowIconChanged?.Invoke(window);
            // Old icons are disposed only after the tray and the listeners hold the new ones.
            oldTrayIcon?.Dispose(); oldWindow?.Dispose();
            Log.Write($"значок трея: {Variant}, {size} px, {dpi} dpi");
        }
        catch (Exception x) when (x is IOException or ArgumentException or InvalidOperationException
            or Win32Exception or UnauthorizedAccessException)
        {
            Log.Write("значок трея: " + x.Message);
            // An icon that is already shown is kept; only a failure before any icon has loaded
            // falls back to the application icon.
            if (_icon is null) _tray.Icon = LabWindow.AppIcon;
        }
    }

    internal static string SystemVariant()
    {
        if (SystemInformation.HighContrast)
            return SystemColors.Control.GetBrightness() < .5f ? "white" : "gray";
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // A value of 0 (dark theme) picks white; a missing key or a missing value picks gray.
        return key?.GetValue("SystemUsesLightTheme") is int v && v == 0 ? "white" : "gray";
    }

    /// <summary>Picks the ICO image closest to the requested size (preferring larger ones) and returns a managed copy of it.</summary>
    internal static Icon LoadIcon(string variant, int size)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("tray/" + variant + ".ico") ?? throw new IOException("tray/" + variant + ".ico missing");
        using var read = new BinaryReader(stream);
        if (read.ReadUInt16() != 0 || read.ReadUInt16() != 1) throw new InvalidDataException("Invalid tray ICO");
        int count = read.ReadUInt16();
        var entries = new List<(int Size, uint Length, uint Offset)>();
        for (int i = 0; i < count; i++)
        {
            // Reads the width byte (0 means 256), skips height, colour count, reserved, planes and
            // bit count, then reads the image's byte length and offset.
            int imageSize = read.ReadByte(); read.ReadBytes(7);
            entries.Add((imageSize == 0 ? 256 : imageSize, read.ReadUInt32(), read.ReadUInt32()));
        }
        // Sizes at or above the request sort first, then the nearest one wins. For a request of 24
        // with 16, 32 and 48 available, 32 wins; if every size is smaller, the largest one wins.
        var image = entries.OrderBy(f => f.Size < size ? 1 : 0).ThenBy(f => Math.Abs(f.Size - size)).First();
        stream.Position = image.Offset;
        byte[] bits = read.ReadBytes(checked((int)image.Length));
        nint icon = CreateIconFromResourceEx(bits, (uint)bits.Length, true, 0x0003_0000, size, size, 0);
        if (icon == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        // Icon.FromHandle does not own the handle, so the native icon is destroyed once the clone
        // exists.
        try { using var nativeIcon = Icon.FromHandle(icon); return (Icon)nativeIcon.Clone(); }
        finally { DestroyIcon(icon); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so refreshes already queued through BeginInvoke return early.
        _disposed = true;
        _watch.Stop(); _watch.Dispose();
        SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
        SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        _tray.Icon = null;
        _icon?.Dispose(); WindowIcon?.Dispose();
    }
}
