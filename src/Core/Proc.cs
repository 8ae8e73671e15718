using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Stencil.Core;

/// <summary>Запуск консольной программы с ожиданием и её выводом.</summary>
internal static class Proc
{
    /// <summary>Код выхода, stdout, stderr. Программа не запустилась или не уложилась в срок — код -1.</summary>
    public static async Task<(int Code, string Out, string Err)> Run(string file, string[] args, TimeSpan timeout, Encoding encoding)
    {
        var psi = new ProcessStartInfo(file, string.Join(" ", args))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = encoding, StandardErrorEncoding = encoding,
        };
        try { return await SshTarget.RunProcess(psi, null, (int)timeout.TotalSeconds); }
        catch (Exception e) when (e is Win32Exception or IOException) { return (-1, "", e.Message); }
    }
}

/// <summary>Аргументы командной строки cmd.</summary>
internal static class Shell
{
    /// <summary>Аргумент в кавычках: пробелы и спецсимволы cmd внутри него безопасны.</summary>
    public static string A(string arg) => "\"" + arg.Replace("\"", "\"\"") + "\"";
}

internal static class I18n
{
    /// <summary>Кодировка вывода консольных программ: OEM-страница Windows, иначе UTF-8.</summary>
    public static Encoding ProbeOut => OperatingSystem.IsWindows()
        ? Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
        : Encoding.UTF8;
}
