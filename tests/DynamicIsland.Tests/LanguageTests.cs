using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace DynamicIsland.Tests;

public class LanguageTests
{
    static string Root
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "DynamicIsland.slnx"))) d = d.Parent;
            return d!.FullName;
        }
    }

    /// <summary>Every string the program's sources write: C# literals and XAML attribute texts.</summary>
    static HashSet<string> SourceStrings(string root)
    {
        var found = new HashSet<string>();
        foreach (var dir in new[] { "SolbeZa", "Services", "Views" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, dir), "*.*", SearchOption.AllDirectories))
            {
                // The lookbehind skips verbatim @"..." literals, so a text written only that way
                // is never found.
                if (file.EndsWith(".cs"))
                    foreach (Match m in Regex.Matches(File.ReadAllText(file), @"(?<!@)""((?:[^""\\\r\n]|\\.)*)"""))
                        found.Add(Unescape(m.Groups[1].Value));
                else if (file.EndsWith(".xaml"))
                    foreach (Match m in Regex.Matches(File.ReadAllText(file), @"=""([^""]*)"""))
                        found.Add(m.Groups[1].Value);
            }
        return found;
    }

    /// <summary>A C# literal's text: \n, \", \\ and \uXXXX read as what they stand for.</summary>
    static string Unescape(string s) => Regex.Replace(s, @"\\(u[0-9a-fA-F]{4}|.)", m => m.Groups[1].Value switch
    {
        ['u', ..] u => ((char)Convert.ToInt32(u[1..], 16)).ToString(),
        "n" => "\n", "t" => "\t", "r" => "\r", "0" => "\0",
        var c => c
    });

    [Fact]
    public void Every_language_but_Russian_has_a_table_that_parses_and_holds_only_the_codes_strings()
    {
        var root = Root;
        var loc = File.ReadAllText(Path.Combine(root, "Services", "Loc.cs"));
        // The slice runs to the first "};" in Loc.cs, so the language list must close with it. If
        // that "};" comes before "Languages", the range throws.
        var list = loc[loc.IndexOf("Languages", StringComparison.Ordinal)..loc.IndexOf("};", StringComparison.Ordinal)];
        // Russian is left out because its source text is the key, so it has no table.
        var codes = Regex.Matches(list, @"\(""([\w-]+)"",").Select(m => m.Groups[1].Value).Where(c => c != "ru").ToList();
        Assert.NotEmpty(codes);
        var strings = SourceStrings(root);
        foreach (var code in codes)
        {
            var path = Path.Combine(root, "Assets", "lang", code + ".json");
            var table = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
            Assert.NotEmpty(table);
            Assert.All(table, p =>
            {
                // Each key must be a string found in the sources, so a key the code no longer
                // writes fails the test.
                Assert.True(strings.Contains(p.Key), $"{code}: \"{p.Key}\" is no string of the code");
                Assert.False(string.IsNullOrWhiteSpace(p.Value), $"{code}: \"{p.Key}\" has no translation");
            });
        }
    }
}
