using System.Text;
using System.Text.RegularExpressions;

namespace Rosub.Matching;

/// <summary>
/// Ce spune numele unui release: titlul, anul, sezonul și episodul, rezoluția, familia sursei
/// și grupul care l-a făcut.
/// </summary>
public sealed class ReleaseInfo
{
    private const RegexOptions Options = RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private static readonly char[] Separators = [' ', '.', '_', '-'];

    // doar extensiile de video și de subtitrare: „.x264-GRUP” dintr-un nume de release nu e extensie
    private static readonly Regex Extension = new(
        @"\.(?:srt|sub|ass|ssa|vtt|smi|txt|idx|mkv|mp4|m4v|avi|mov|wmv|mpe?g|m2ts|ts|webm)$", Options);

    // S01E02 ori 1x02, cu separatorii dinainte; începutul unui interval (S01E01-E10) nu e un episod
    private static readonly Regex EpisodeMarker = new(
        @"(?:^|[ ._-]+)(?:s(?<s>\d{1,2})[ ._-]?e(?<e>\d{1,3})|(?<s>\d{1,2})x(?<e>\d{2,3}))(?!\d)"
        + @"(?!\s*-\s*(?:s\d{1,2})?e?\d{1,3}(?![a-z0-9]))", Options);

    private static readonly Regex YearRx = new(@"(?<![a-z0-9])(?:19|20)\d\d(?![a-z0-9])", Options);

    private static readonly Regex ResolutionRx = new(@"(?<![a-z0-9])(?:480|576|720|1080|2160)p(?![a-z0-9])", Options);

    // familiile de surse; web-rip înaintea lui web, ca să nu fie luat drept web
    private static readonly Regex SourceRx = new(
        @"(?<![a-z0-9])(?:(?<bluray>blu[ ._-]?ray|bdrip|brrip|bd[ ._-]?remux|remux)|(?<webrip>web[ ._-]?rip)"
        + @"|(?<web>web[ ._-]?dl|web)|(?<hdtv>hdtv|pdtv)|(?<dvd>dvd[ ._-]?rip|dvd)|(?<hdrip>hdrip))(?![a-z0-9])", Options);

    private static readonly string[] Families = ["bluray", "webrip", "web", "hdtv", "dvd", "hdrip"];

    // grupul: după ultima cratimă, la sfârșitul numelui (eventual cu o etichetă [eztv] după el)
    private static readonly Regex GroupRx = new(@"-(?<g>[a-z0-9]+)(?:\[[^\]]*\])?$", Options);

    /// <summary>Cuvintele titlului, normalizate (vezi <see cref="Normalize"/>).</summary>
    public string Title { get; init; } = string.Empty;

    public int? Year { get; init; }

    public int? Season { get; init; }

    public int? Episode { get; init; }

    /// <summary>Ex. „1080p”.</summary>
    public string? Resolution { get; init; }

    /// <summary>Familia sursei: bluray, web, webrip, hdtv, dvd, hdrip.</summary>
    public string? Source { get; init; }

    public string? Group { get; init; }

    /// <summary>Numele fără extensie și fără marcajul de sezon/episod: <c>Parse(Base + ".S02E03")</c>
    /// e același release, pentru alt episod.</summary>
    public string Base { get; init; } = string.Empty;

    /// <summary>Citește release-ul din numele fișierului (dosarele și extensia nu contează).</summary>
    public static ReleaseInfo Parse(string nameOrPath)
    {
        var name = nameOrPath[(nameOrPath.LastIndexOfAny(['/', '\\']) + 1)..];
        name = Extension.Replace(name, string.Empty).Trim(Separators);

        // titlul se termină la primul marcaj: episod, an, rezoluție ori sursă
        int? season = null, episode = null;
        var cut = name.Length;
        // ultimul marcaj: cel adăugat la un release („...S01E05.S01E06”) îl înlocuiește pe al lui
        var markers = EpisodeMarker.Matches(name);
        var marker = markers.LastOrDefault();
        var baseName = name;
        if (marker is not null)
        {
            season = int.Parse(marker.Groups["s"].Value);
            episode = int.Parse(marker.Groups["e"].Value);
            cut = markers[0].Index;
            // la marcaj aflat la început, Trim mută restul, dar titlul e oricum gol
            baseName = name.Remove(marker.Index, marker.Length).Trim(Separators);
        }

        // anul: ultimul număr de an care nu e chiar începutul numelui („1917.2019...”)
        var year = YearRx.Matches(baseName).LastOrDefault(m => m.Index > 0);
        var resolution = ResolutionRx.Match(baseName);
        var sources = SourceRx.Matches(baseName);
        var source = sources.FirstOrDefault();
        foreach (var found in new[] { year, resolution.Success ? resolution : null, source })
        {
            if (found is not null)
            {
                cut = Math.Min(cut, found.Index);
            }
        }

        cut = Math.Min(cut, baseName.Length);

        // grupul vine după marcaje (nu „Spider-Man”) și nu e partea a doua a sursei („WEB-DL”)
        var group = GroupRx.Match(baseName);
        var hasGroup = group.Success && group.Index > cut
                       && !sources.Any(s => s.Index < group.Index && group.Index < s.Index + s.Length);

        return new ReleaseInfo
        {
            Title = Normalize(baseName[..cut]),
            Year = year is null ? null : int.Parse(year.Value),
            Season = season,
            Episode = episode,
            Resolution = resolution.Success ? resolution.Value.ToLowerInvariant() : null,
            Source = source is null ? null : Family(source),
            Group = hasGroup ? group.Groups["g"].Value : null,
            Base = baseName,
        };
    }

    /// <summary>Familiile de surse numite în text, în ordinea apariției.</summary>
    internal static IEnumerable<string> Sources(string text) =>
        SourceRx.Matches(text).Select(Family);

    private static string Family(Match match) => Families.First(f => match.Groups[f].Success);

    /// <summary>Litere mici; orice nu e literă ori cifră devine spațiu; spațiile se comasează.</summary>
    public static string Normalize(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
            else if (builder.Length > 0 && builder[^1] != ' ')
            {
                builder.Append(' ');
            }
        }

        return builder.ToString().TrimEnd();
    }
}
