using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;

namespace DynamicIsland.Services;

// Russian is the source of truth, every other language is a flat JSON table
// (russian text -> translation) applied to every element at load time.
// Newly added panels show Russian until their entries land in
// Assets/lang/*.json.
public static class Loc
{
    public static readonly (string Code, string Native)[] Languages =
    {
        ("en", "English"),
        ("ru", "Русский"),
        ("uk", "Українська"),
        ("es", "Español"),
        ("de", "Deutsch"),
        ("pt", "Português"),
        ("zh", "中文"),
    };

    public static string Lang { get; private set; } = "ru";
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("ru-RU");

    private static Dictionary<string, string> _table = new();

    public static string Resolve(string setting)
    {
        // A stored code that is not in the list falls back to the OS language and then to English.
        if (Languages.Any(l => l.Code == setting)) return setting;
        var os = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Belarusian systems get Russian
        if (os == "be") os = "ru";
        return Languages.Any(l => l.Code == os) ? os : "en";
    }

    public static void Init(string setting)
    {
        Lang = Resolve(setting);
        var culture = Lang switch
        {
            "en" => "en-US",
            "uk" => "uk-UA",
            "es" => "es-ES",
            "de" => "de-DE",
            "pt" => "pt-BR",
            "zh" => "zh-CN",
            _ => "ru-RU",
        };
        Culture = CultureInfo.GetCultureInfo(culture);
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        Thread.CurrentThread.CurrentCulture = Culture;
        Thread.CurrentThread.CurrentUICulture = Culture;
        try
        {
            // Overriding metadata throws if it is done a second time, so only the first Init sets
            // the default element language.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(Culture.IetfLanguageTag)));
        }
        catch { }

        _table = new();
        // Russian needs no table: T then returns its input unchanged.
        if (Lang == "ru") return;
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // The resource name is built from the default namespace and folder path; a missing
            // file leaves the table empty, so the text stays Russian.
            using var s = asm.GetManifestResourceStream($"DynamicIsland.Assets.lang.{Lang}.json");
            if (s != null)
                _table = JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new();
        }
        catch (Exception ex) { Log.Write("lang: " + ex.Message); }
    }

    public static string T(string ru)
    {
        // Empty keys and empty translations both fall back to the Russian text.
        if (ru.Length > 0 && _table.TryGetValue(ru, out var tr) && tr.Length > 0)
            return tr;
        return ru;
    }

    // translates then formats: {0} works whatever the language word order
    public static string F(string ru, params object?[] args) =>
        string.Format(Culture, T(ru), args);

    /// <summary>
    /// The range А..я covers the basic Russian letters; Ё and ё lie outside it and are checked
    /// separately.
    /// </summary>
    private static bool HasCyrillic(string s) =>
        s.Any(c => (c >= 'А' && c <= 'я') || c == 'Ё' || c == 'ё');

    // Walks the whole live control tree and localizes Cyrillic strings.
    // Every panel processes identically (no per-panel hand work). Call it
    // where the tree is complete, and again after additions that postdate
    // the run.
    public static void TranslateTree(DependencyObject root)
    {
        if (Lang == "ru") return;
        var seen = new HashSet<DependencyObject>();
        void Walk(DependencyObject d)
        {
            // Each node is visited once, which also stops a loop when a context menu is reached
            // from more than one place.
            if (!seen.Add(d)) return; // single pass (shared subtrees)
            switch (d)
            {
                // a TextBlock with a single run is translated through its Text
                case TextBlock tb:
                    // A TextBlock with several inlines, or with one hyperlink or bold span, is left
                    // alone here, because setting Text would replace its inlines and lose their
                    // formatting and clicks; those runs are translated below.
                    if (tb.Inlines.Count <= 1 && tb.Inlines.FirstInline is Run && HasCyrillic(tb.Text))
                        tb.Text = T(tb.Text);
                    break;
                case ContentControl cc when cc.Content is string cs && HasCyrillic(cs):
                    cc.Content = T(cs);
                    break;
                case HeaderedItemsControl hic when hic.Header is string hs && HasCyrillic(hs):
                    hic.Header = T(hs);
                    break;
            }
            // A group box, tab or expander has a header beside its content.
            if (d is HeaderedContentControl hcc && hcc.Header is string hh && HasCyrillic(hh))
                hcc.Header = T(hh);

            // ContextMenu / ToolTip live OUTSIDE the logical children walk:
            // the context menu is walked on its own, a string tooltip and
            // the text part of a Tag ("text|data") are translated in place.
            if (d is FrameworkElement fe)
            {
                if (fe.ContextMenu is not null) Walk(fe.ContextMenu);
                if (fe.ToolTip is string tts && HasCyrillic(tts))
                    fe.ToolTip = T(tts);
                if (fe.Tag is string tagStr && HasCyrillic(tagStr))
                {
                    int pipe = tagStr.IndexOf('|');
                    // Only the text before the first pipe is translated, and the pipe and data
                    // after it are kept as they are: "Открыть|42" becomes T("Открыть") + "|42".
                    fe.Tag = pipe < 0 ? T(tagStr) : T(tagStr[..pipe]) + tagStr[pipe..];
                }
            }

            // The runs of a TextBlock with several inlines, and those inside a hyperlink, bold or
            // other span, which the walk reaches as a child.
            var ils = d switch { TextBlock { Inlines.Count: > 1 } tlb => tlb.Inlines, Span span => span.Inlines, _ => null };
            if (ils != null)
                foreach (var run in ils.OfType<Run>())
                    if (HasCyrillic(run.Text))
                        run.Text = T(run.Text);

            foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
                Walk(child);
        }
        Walk(root);
    }
}
