/*
 * Installs the launcher into Windows as a per-user app: it copies the running exe to the permanent
 * app folder, makes desktop and Start menu shortcuts through the shell link COM object, and writes
 * the per-user Uninstall and Run registry values. InstallSelfIfNeeded is the first-run path: copy
 * if newer, register, refresh icons, then start the installed exe. An update spans two processes:
 * ReplaceSelfAndRestart renames the running exe to .old and starts the new one, and
 * CleanupAfterUpdate, run in the new process, deletes the leftovers and later restores missing
 * shortcuts on a background STA thread. MigrateLegacy moves settings out of the old program
 * folder, and Uninstall removes everything and leaves the folder to a cmd process that runs after
 * exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Stencil.Core;

/// <summary>Что лаунчер есть в системе: exe в постоянной папке, ярлыки, запись в «Приложения», автозапуск.</summary>
static class SystemIntegration
{
    /// <summary>
    /// Per-user Run key; a value named RunValue under it makes Windows start the launcher at
    /// sign-in.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Per-user uninstall entry that lists the launcher among installed apps; written by
    /// RegisterShortcutsAndUninstall and deleted by Uninstall.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Stencil";
    const string RunValue = "Stencil";
    /// <summary>
    /// Named event in the session's Local namespace; CopyOverRunning sets it when the installed exe
    /// is locked, to ask the running copy to exit.
    /// </summary>
    public const string QuitEventName = @"Local\Stencil.Quit";

    [DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    static string StartMenu => Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    static string ShortcutName => "Stencil.lnk";

    /// <summary>true, если этот exe и есть установленный (можно запускать интерфейс, проверять обновления).</summary>
    public static bool RunningInstalled =>
        string.Equals(Path.GetFullPath(Env.ExePath), Path.GetFullPath(Env.InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>Первый запуск: копируем себя в постоянную папку, ставим ярлыки и запускаем установленную копию. true — эту копию пора закрыть.</summary>
    public static bool InstallSelfIfNeeded()
    {
        // Already running from the installed path, so there is nothing to copy and false lets this
        // process go on normally.
        if (RunningInstalled) return false;
        try
        {
            Directory.CreateDirectory(Env.AppDir);
            // Example: installed FileVersion "1.4" parses with Build -1, which Math.Max turns into
            // 1.4.0; with AppVersion 1.5.0 the copy is replaced, with 1.4.0 it is kept. An
            // unparsable version also keeps the existing file.
            var freshCopy = !File.Exists(Env.InstalledExe)
                || Version.TryParse(FileVersionInfo.GetVersionInfo(Env.InstalledExe).FileVersion, out var v)
                   && new Version(v.Major, v.Minor, Math.Max(0, v.Build)) < Env.AppVersion;
            // The shortcuts point at InstalledExe and export their icon from it, so the copy has
            // to come before registration.
            if (freshCopy) CopyOverRunning();
            RegisterShortcutsAndUninstall();
            if (freshCopy) RefreshShellIcons();
            // Returning true right after this start tells the caller to close this copy, leaving
            // the installed one running.
            Process.Start(new ProcessStartInfo(Env.InstalledExe) { UseShellExecute = true });
            Log.Write($"установлен лаунчер {Env.AppVersion}{(freshCopy ? "" : " (уже был)")}");
            return true;
        }
        catch (Exception ex)
        {
            // Any failure leaves the launcher running from its current location instead of
            // aborting.
            Log.Write("самоустановка не удалась, работаю на месте: " + ex.Message);
            return false;
        }
    }

    static void CopyOverRunning()
    {
        // Retries while the target is locked: tries 0 to 39 each wait 250 ms (about 10 seconds);
        // the IOException at try 40 escapes the filter and reaches InstallSelfIfNeeded's catch.
        for (int tries = 0; ; tries++)
        {
            try { File.Copy(Env.ExePath, Env.InstalledExe, overwrite: true); break; }
            catch (IOException) when (tries < 40)
            {
                if (tries == 0)
                {
                    Log.Write("установленная версия запущена — прошу её закрыться");
                    // The quit request is sent only on the first failure; OpenExisting throws when
                    // no process owns the event, and the empty catch ignores that.
                    try { EventWaitHandle.OpenExisting(QuitEventName).Set(); } catch { }
                }
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>Ярлыки и запись в «Приложения» — чтобы и без Revit можно было открыть лаунчер или удалить всё (onlyMissing — только тот, которого ещё нет).</summary>
    public static void RegisterShortcutsAndUninstall(bool onlyMissing = false)
    {
        // By default both shortcuts are recreated over existing ones; CleanupAfterUpdate passes
        // onlyMissing to restore only deleted ones.
        foreach (var dir in new[] { Desktop, StartMenu })
        {
            var lnk = Path.Combine(dir, ShortcutName);
            if (onlyMissing && File.Exists(lnk)) continue;
            CreateShortcut(lnk);
        }
        // CreateSubKey opens or creates the key, so repeated calls just overwrite the same values.
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey);
        k.SetValue("DisplayName", RunValue);
        k.SetValue("DisplayVersion", Env.AppVersion.ToString());
        k.SetValue("Publisher", RunValue);
        k.SetValue("DisplayIcon", Env.InstalledExe);
        k.SetValue("InstallLocation", Env.AppDir);
        k.SetValue("UninstallString", $"\"{Env.InstalledExe}\" --uninstall");
        k.SetValue("NoModify", 1);
        k.SetValue("NoRepair", 1);
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLinkCoClass { }

    /// <summary>
    /// Calls go through vtable slots, so these members must stay in exactly this order even though
    /// only a few are used.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, nint fd, uint flags);
        void GetIDList(out nint ppidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string rel, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    static void CreateShortcut(string lnk)
    {
        try
        {
            // The coclass instance is cast to IShellLinkW for the settings and to IPersistFile to
            // write the .lnk file.
            var link = (IShellLinkW)new ShellLinkCoClass();
            link.SetPath(Env.InstalledExe);
            link.SetWorkingDirectory(Env.AppDir);
            // Icon index 0 of the file returned by TaskbarIcon.ExportIcon for the current system
            // tray variant.
            link.SetIconLocation(TaskbarIcon.ExportIcon(TrayAppearance.SystemVariant(), Env.InstalledExe), 0);
            link.SetDescription(L.T("shortcut"));
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
            // A failure anywhere above is only logged, so installation continues with that
            // shortcut missing.
            Marshal.ReleaseComObject(link);
        }
        catch (Exception ex) { Log.Write("ярлык не создан: " + ex.Message); }
    }

    /// <summary>Значок ярлыков поменялся. Перезаписываем только те, у которых значок другой, не трогая прочее (описание, папку, аргументы),
    /// и сообщаем шеллу лишь о перезаписанных.</summary>
    public static void SetShortcutIcon(string iconPath)
    {
        foreach (var dir in new[] { Desktop, StartMenu })
        {
            var lnk = Path.Combine(dir, ShortcutName);
            if (!File.Exists(lnk)) continue;

            // One COM object per shortcut, released in finally even when continue skips an
            // unchanged one.
            var link = (IShellLinkW)new ShellLinkCoClass();
            try
            {
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnk, 0);
                var sb = new StringBuilder(1024);
                link.GetIconLocation(sb, sb.Capacity, out int idx);
                // Only index 0 with the same path, ignoring case, counts as unchanged; anything
                // else is saved again.
                if (idx == 0 && sb.ToString().Equals(iconPath, StringComparison.OrdinalIgnoreCase)) continue;  // уже тот
                link.SetIconLocation(iconPath, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
                // The path goes to the shell as a wide string in unmanaged memory and is freed
                // right after the notification.
                var p = Marshal.StringToCoTaskMemUni(lnk);                                  // SHCNE_UPDATEITEM | SHCNF_PATHW
                try { SHChangeNotify(0x2000, 0x05, p, 0); } finally { Marshal.FreeCoTaskMem(p); }
            }
            finally { Marshal.ReleaseComObject(link); }
        }
        Log.Write("значок ярлыков: " + iconPath);
    }

    /// <summary>Запись в автозапуск (свернуть в трей при входе в Windows).</summary>
    public static void SetAutostart(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so spaces survive; turning off calls DeleteValue with false,
            // which does not throw when the value is absent.
            if (on) k.SetValue(RunValue, $"\"{Env.ExePath}\" --background");
            else k.DeleteValue(RunValue, false);
        }
        catch (Exception ex) { Log.Write("автозапуск: " + ex.Message); }
    }

    /// <summary>Подменяет уже работающий exe на скачанный и перезапускается (exe запущен и переименовать его на диске можно).</summary>
    public static void ReplaceSelfAndRestart(string newExe, bool background)
    {
        // Windows allows renaming a running exe but not overwriting it, hence the two moves
        // instead of a copy.
        var exe = Env.ExePath;
        var old = exe + ".old";
        try
        {
            if (File.Exists(old)) File.Delete(old);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { old = exe + ".old-" + DateTime.Now.Ticks.ToString(); }
        File.Move(exe, old);                                           // старый — под .old, остальное удалит очищалка после обновления
        // If the new exe cannot be moved in, the old one is put back and the error rethrown, so
        // the launcher file is never left missing.
        try { File.Move(newExe, exe); }
        catch { File.Move(old, exe); throw; }

        Log.Write("лаунчер обновлён, перезапуск");
        Program.ReleaseSingleInstance();
        Process.Start(new ProcessStartInfo(exe, background ? "--updated --background" : "--updated") { UseShellExecute = false });
    }

    /// <summary>Просит шелл перечитать связи файлов и значки.</summary>
    public static void RefreshShellIcons()
    {
        try
        {
            SHChangeNotify(0x08000000, 0, 0, 0);                             // SHCNE_ASSOCCHANGED
            // Both steps share one try, so if the notification throws, ie4uinit is not started.
            Process.Start(new ProcessStartInfo("ie4uinit.exe", "-show") { CreateNoWindow = true, UseShellExecute = false });
        }
        catch (Exception ex) { Log.Write("обновление иконок: " + ex.Message); }
    }

    /// <summary>Старый процесс лишь помечен Stencil.exe.old: после выхода удаляем его (и остатки прошлых обновлений). Потом чиним ярлыки и значки.</summary>
    public static void CleanupAfterUpdate()
    {
        var bak = Env.ExePath + ".old";
        // Up to 20 attempts 250 ms apart (about 5 seconds) while the old process finishes exiting;
        // stops as soon as the file is gone.
        for (int i = 0; i < 20 && File.Exists(bak); i++)
            try { File.Delete(bak); } catch { Thread.Sleep(250); }

        // Leftovers from earlier updates; a file that is still locked is skipped and tried again
        // after the next update.
        foreach (var stale in Directory.GetFiles(Path.GetDirectoryName(Env.ExePath)!, Path.GetFileName(Env.ExePath) + ".old-*"))
            try { File.Delete(stale); } catch { }

        // The 20-second delay runs on a background thread so startup is not held up and the thread
        // ends with the process.
        var thread = new Thread(() =>
        {
            Thread.Sleep(20000);                                   // дать проводнику и иконному кешу отпустить старые значки
            if (RunningInstalled)
                try { RegisterShortcutsAndUninstall(onlyMissing: true); } catch (Exception ex) { Log.Write("ярлыки: " + ex.Message); }
            RefreshShellIcons();
        }) { IsBackground = true };
        // STA apartment because RegisterShortcutsAndUninstall creates shell link COM objects on
        // this thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    static string LegacyDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIRevitLab");
    /// <summary>
    /// The separator is appended so a sibling folder whose name merely begins with the same text
    /// does not match.
    /// </summary>
    public static bool RunningFromLegacy =>                         // сам запущен из старой папки — разбирать её нельзя, перебросят только ярлыки
        Path.GetFullPath(Env.ExePath).StartsWith(LegacyDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Первый запуск после переименования программы (AI Revit Lab → Stencil): переносим настройки и отменяем всё от старой версии. Шаги независимы — не сработавший будет повторён при следующем запуске.</summary>
    public static void MigrateLegacy()
    {
        // Without the old folder there is nothing to migrate, so this check is cheap on every
        // start.
        if (!Directory.Exists(LegacyDir)) return;
        try
        {
            Directory.CreateDirectory(Env.AppDir);
            var old = Path.Combine(LegacyDir, "state.json");
            var keep = Path.Combine(Env.AppDir, "state.json");
            // An existing state.json in the new folder wins; the old one is copied only when none
            // is there yet.
            if (File.Exists(old) && !File.Exists(keep)) File.Copy(old, keep);
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.DeleteValue("AIRevitLab", false);                       // старый автозапуск
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AIRevitLab", false);   // и старая запись в «Приложениях»
            foreach (var dir in new[] { Desktop, StartMenu })                                                                    // старые ярлыки — остальные перебросит основная установка
                try { File.Delete(Path.Combine(dir, "AI Revit Lab.lnk")); } catch { }

            // The registry and shortcut cleanup above still run; only deleting the folder this exe
            // runs from is skipped.
            if (RunningFromLegacy) return;
            // Up to 10 attempts 300 ms apart; a folder still in use is reported and tried again on
            // the next start.
            for (int i = 0; i < 10 && Directory.Exists(LegacyDir); i++)
                try { Directory.Delete(LegacyDir, true); } catch { Thread.Sleep(300); }
            Log.Write("переезд со старой версии (AI Revit Lab) " + (Directory.Exists(LegacyDir) ? "— папка пока занята" : "закончен"));
        }
        catch (Exception ex) { Log.Write("переезд со старой версии: " + ex.Message); }
    }

    /// <summary>Полное удаление: запись реестра, ярлыки, автозапуск, установленные скиллы, папка программы. Папку удаляет отдельный процесс после выхода.</summary>
    public static void Uninstall(bool removeContent, Installer installer, AppState state)
    {
        // Keys are copied to a list first so the loop is not enumerating the live dictionary while
        // each removal runs; one failed skill does not stop the others.
        if (removeContent)
            foreach (var name in state.Installed.Keys.ToList())
                try { installer.Remove(name); } catch (Exception ex) { Log.Write("при удалении: " + ex.Message); }

        SetAutostart(false);
        foreach (var dir in new[] { Desktop, StartMenu })
            try { File.Delete(Path.Combine(dir, ShortcutName)); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }

        // сам exe удалить нельзя пока запущен — отдельный процесс после нашего выхода снесёт папку
        Program.ReleaseSingleInstance();
        // timeout gives this process two seconds to exit before rmdir; & runs rmdir whatever
        // timeout returns.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{Env.AppDir}\"")
        { CreateNoWindow = true, UseShellExecute = false });
    }
}
