using System.Globalization;
using System.Text.Json;

namespace Stencil.Core;

/// <summary>Тексты программы на двух языках: strings.json внутри exe, ключ → [ru, en].</summary>
internal static class L
{
    static readonly Dictionary<string, string[]> Texts = Load();

    /// <summary>"ru" или "en".</summary>
    public static string Lang { get; private set; } = "ru";
    public static bool En => Lang == "en";

    /// <summary>auto — по языку Windows: русский для русского, иначе английский.</summary>
    public static void Apply(string? language) => Lang = language switch
    {
        "ru" or "en" => language,
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en",
    };

    /// <summary>Текст по ключу; нет текста — сам ключ.</summary>
    public static string T(string key, params object?[] args)
    {
        if (!Texts.TryGetValue(key, out var t)) return key;
        var text = t[En ? 1 : 0];
        return args.Length == 0 ? text : string.Format(text, args);
    }

    static Dictionary<string, string[]> Load()
    {
        using var s = typeof(L).Assembly.GetManifestResourceStream("strings.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(s)!;
    }
}
