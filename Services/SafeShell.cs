/*
 * Accepts a string as a link only if it parses as an absolute http or https address, and opens
 * such links through the shell. A second check tells whether an https address is on one of the
 * given hosts or their subdomains.
 */
using System.Diagnostics;

namespace DynamicIsland.Services;

public static class SafeShell
{
    // Только https/http, без разбора строки как аргументов.
    public static bool IsWebUrl(string text, out Uri? uri)
    {
        uri = null;
        // Null or blank text fails without throwing, and surrounding whitespace is trimmed before
        // parsing.
        if (string.IsNullOrWhiteSpace(text)
            || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var parsed))
            return false;
        if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
            return false;
        uri = parsed;
        return true;
    }

    public static bool IsWebUrl(string text) =>
        IsWebUrl(text, out _);

    // Ссылка не заставляет браузер выполнить bat или exe с диска.
    public static bool OpenUrl(string text)
    {
        if (!IsWebUrl(text, out var uri)) return false;
        try
        {
            // AbsoluteUri is passed instead of the raw text, so the shell only gets the parsed
            // http(s) form; a failed launch returns false.
            Process.Start(new ProcessStartInfo(uri!.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    // Только https и наши хосты.
    public static bool IsOnHost(string? url, IEnumerable<string> hosts)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;
        // For host "site.org", both "site.org" and "a.site.org" match but "badsite.org" does not,
        // because the suffix check needs the leading dot.
        return hosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                              || u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));
    }
}
