using System.Globalization;

namespace Rosub.Core;

/// <summary>
/// Codurile de limbă: ISO 639-1 (două litere), 639-2/T și 639-2/B, în orice scriere, aduse la
/// forma de două litere; variantele regionale (pt-br) rămân ca atare.
/// </summary>
public static class Langs
{
    /// <summary>Codurile 639-2/B care diferă de 639-2/T (pe acestea .NET nu le știe).</summary>
    private static readonly Dictionary<string, string> Bibliographic = new(StringComparer.Ordinal)
    {
        ["rum"] = "ro", ["fre"] = "fr", ["ger"] = "de", ["dut"] = "nl", ["cze"] = "cs",
        ["slo"] = "sk", ["gre"] = "el", ["chi"] = "zh", ["per"] = "fa", ["alb"] = "sq",
        ["arm"] = "hy", ["baq"] = "eu", ["bur"] = "my", ["geo"] = "ka", ["ice"] = "is",
        ["mac"] = "mk", ["mao"] = "mi", ["may"] = "ms", ["tib"] = "bo", ["wel"] = "cy",
    };

    /// <summary>Codurile regionale pe care OpenSubtitles le primește ca atare.</summary>
    private static readonly string[] OpenSubtitlesRegional = ["pt-PT", "pt-BR", "zh-CN", "zh-TW"];

    private static readonly Lazy<Dictionary<string, string>> Known = new(() =>
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
        {
            var two = culture.TwoLetterISOLanguageName;
            if (two.Length != 2)
            {
                continue;
            }

            map.TryAdd(two, two);
            map.TryAdd(culture.ThreeLetterISOLanguageName, two);
        }

        foreach (var (code, two) in Bibliographic)
        {
            map[code] = two;
        }

        return map;
    });

    /// <summary>Codul de două litere al limbii; null pentru cod gol ori necunoscut.</summary>
    public static string? ToTwo(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var value = code.Trim().ToLowerInvariant().Replace('_', '-');
        var dash = value.IndexOf('-');
        if (dash > 0)
        {
            // forma regională păstrează regiunea: "pt-BR" -> "pt-br"
            return ToTwo(value[..dash]) is { } language ? language + value[dash..] : null;
        }

        return Known.Value.TryGetValue(value, out var two) ? two : null;
    }

    /// <summary>Cele două coduri numesc aceeași limbă ("rum" și "ro").</summary>
    public static bool Same(string? a, string? b)
    {
        var first = ToTwo(a);
        return first is not null && first == ToTwo(b);
    }

    /// <summary>Codurile sub care poate fi marcată limba, cel de două litere întâi ("ro" -> ro, ron, rum).</summary>
    public static string[] Codes(string language)
    {
        var two = ToTwo(language);
        if (two is null)
        {
            return [language];
        }

        return new[] { two }
            .Concat(Known.Value.Where(kv => kv.Value == two && kv.Key != two).Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal))
            .ToArray();
    }

    /// <summary>Codul cerut de API-ul OpenSubtitles: două litere, ori forma regională (pt-PT, pt-BR, zh-CN, zh-TW).</summary>
    public static string OpenSubtitlesCode(string language)
    {
        var two = ToTwo(language) ?? language.Trim().ToLowerInvariant();
        return OpenSubtitlesRegional.FirstOrDefault(r => string.Equals(r, two, StringComparison.OrdinalIgnoreCase))
            ?? (two.Contains('-') ? two[..two.IndexOf('-')] : two);
    }
}
