using System.Globalization;

namespace DynamicIsland.Services;

/// <summary>
/// Test stand-in for the program's Loc, which is bound to WPF: the Russian source text is the
/// text, as in the program when the language is Russian.
/// </summary>
public static class Loc
{
    public static string Lang => "ru";
    public static CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("ru-RU");
    public static string T(string ru) => ru;
    public static string F(string ru, params object?[] args) => string.Format(Culture, ru, args);
}
