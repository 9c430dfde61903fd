using System.Text.RegularExpressions;
using Rosub.Localization;

namespace Rosub.Matching;

/// <summary>
/// Potrivirea unei subtitrări cu release-ul fișierului video, după nume, și ordinea arhivelor
/// subs.ro după ce numesc titlul și descrierea lor.
/// </summary>
public static class SubtitleMatcher
{
    // punctajul unei potriviri: grupul contează cel mai mult, apoi sursa, apoi rezoluția
    private const int GroupPoints = 50;
    private const int SourcePoints = 30;
    private const int ResolutionPoints = 20;

    // despărțitorii dintre release-urile numite într-un text („Titlu | Descriere”, liste)
    private static readonly char[] TextSeparators = ['|', ',', ';', '/', '\n', '\r'];

    // sezoane (S02, Sezonul 2, Season 2, S01-S03, sezoanele 1-3), eventual cu episoade (S02E05,
    // S02E01-E10), ori doar episoade (E05, episodul 5, E01-E10, episoadele 1-10)
    private static readonly Regex Numbering = new(
        @"(?<![a-z0-9])(?:(?:s(?=\d)|(?:sezoanele|sezonului|sezonul|sezon|seasons|season)\s*)(?<s1>\d{1,2})(?!\d)"
        + @"(?:\s*-\s*(?:s|sezonul|season)?\s*(?<s2>\d{1,2})(?![a-z0-9]))?"
        + @"(?:[ .]?e(?<e1>\d{1,3})(?!\d)(?:\s*-\s*(?:s\d{1,2})?e?(?<e2>\d{1,3})(?![a-z0-9]))?)?"
        + @"|(?:e(?=\d)|(?:episoadele|episodului|episodul|episodes|episode)\s*)(?<e1>\d{1,3})(?!\d)"
        + @"(?:\s*-\s*e?(?<e2>\d{1,3})(?![a-z0-9]))?)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>„strict”, „relaxed”, „any”, în orice scriere; orice altceva e Strict.</summary>
    public static MatchMode ParseMode(string? mode) => mode?.ToLowerInvariant() switch
    {
        "relaxed" => MatchMode.Relaxed,
        "any" => MatchMode.Any,
        _ => MatchMode.Strict,
    };

    /// <summary>
    /// Compară release-ul unei subtitrări cu cel al fișierului video. Ce lipsește din numele
    /// fișierului se ia din dosarul lui din arhivă, apoi din release-urile numite în text.
    /// </summary>
    public static MatchResult Compare(ReleaseInfo video, ReleaseInfo candidate, ReleaseInfo? folder, string? text)
    {
        var known = Fill(candidate, folder, numbers: true, release: true);
        var named = string.IsNullOrWhiteSpace(text)
            ? []
            : text.Split(TextSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(ReleaseInfo.Parse).ToList();

        // anul, sezonul și episodul: primul text care le numește
        foreach (var release in named)
        {
            known = Fill(known, release, numbers: true, release: false);
        }

        // grupul, sursa și rezoluția: dintre release-urile numite, cel care se potrivește cel mai bine
        return named.Where(r => r.Group is not null || r.Source is not null || r.Resolution is not null)
            .Select(r => Fill(known, r, numbers: false, release: true))
            .DefaultIfEmpty(known)
            .Select(k => Judge(video, k))
            .MaxBy(m => (m.Level, m.Score))!;
    }

    private static ReleaseInfo Fill(ReleaseInfo known, ReleaseInfo? other, bool numbers, bool release)
    {
        if (other is null)
        {
            return known;
        }

        return new ReleaseInfo
        {
            Title = known.Title,
            Base = known.Base,
            Year = known.Year ?? (numbers ? other.Year : null),
            Season = known.Season ?? (numbers ? other.Season : null),
            Episode = known.Episode ?? (numbers ? other.Episode : null),
            Resolution = known.Resolution ?? (release ? other.Resolution : null),
            Source = known.Source ?? (release ? other.Source : null),
            Group = known.Group ?? (release ? other.Group : null),
        };
    }

    private static MatchResult Judge(ReleaseInfo video, ReleaseInfo candidate)
    {
        var reasons = new List<string>();
        var otherSeason = Differ(video.Season, candidate.Season);
        var otherEpisode = Differ(video.Episode, candidate.Episode);
        var otherYear = video.Year is { } year && candidate.Year is { } candidateYear && Math.Abs(year - candidateYear) > 1;
        var otherSource = Differ(video.Source, candidate.Source);
        if (otherSeason)
        {
            reasons.Add(L.T($"alt sezon ({candidate.Season})", $"another season ({candidate.Season})"));
        }

        if (otherEpisode)
        {
            reasons.Add(L.T($"alt episod ({candidate.Episode})", $"another episode ({candidate.Episode})"));
        }

        if (otherYear)
        {
            reasons.Add(L.T($"alt an ({candidate.Year})", $"another year ({candidate.Year})"));
        }

        if (otherSource)
        {
            reasons.Add(L.T($"altă sursă ({candidate.Source}, nu {video.Source})", $"another source ({candidate.Source}, not {video.Source})"));
        }

        var sameGroup = Same(video.Group, candidate.Group);
        var sameSource = Same(video.Source, candidate.Source);
        var sameResolution = Same(video.Resolution, candidate.Resolution);
        if (sameGroup)
        {
            reasons.Add(L.T($"același grup {candidate.Group}", $"same group {candidate.Group}"));
        }
        else if (Differ(video.Group, candidate.Group))
        {
            reasons.Add(L.T($"alt grup ({candidate.Group})", $"another group ({candidate.Group})"));
        }

        if (sameSource)
        {
            reasons.Add(L.T($"aceeași sursă {candidate.Source}", $"same source {candidate.Source}"));
        }

        if (sameResolution)
        {
            reasons.Add(L.T($"aceeași rezoluție {candidate.Resolution}", $"same resolution {candidate.Resolution}"));
        }
        else if (Differ(video.Resolution, candidate.Resolution))
        {
            reasons.Add(L.T($"altă rezoluție ({candidate.Resolution})", $"another resolution ({candidate.Resolution})"));
        }

        // la episod, o subtitrare fără număr de episod poate fi pentru oricare din arhivă
        var ambiguous = video.Episode is not null && candidate.Episode is null;
        if (ambiguous)
        {
            reasons.Add(L.T("nu se știe ce episod este", "unknown which episode it is"));
        }

        if (reasons.Count == 0)
        {
            reasons.Add(L.T("nimic de comparat", "nothing to compare"));
        }

        var score = (sameGroup ? GroupPoints : 0) + (sameSource ? SourcePoints : 0) + (sameResolution ? ResolutionPoints : 0);
        var otherNumbers = otherSeason || otherEpisode || otherYear;
        var level = otherNumbers || otherSource ? MatchLevel.Conflict
            : sameGroup ? (Differ(video.Resolution, candidate.Resolution) ? MatchLevel.Strong : MatchLevel.Perfect)
            : sameSource ? MatchLevel.Likely
            : MatchLevel.Weak;

        // alt episod, sezon ori an: potrivirile de release nu mai contează, iar rezultatul rămâne
        // sub orice conflict doar de sursă (acela se poate dovedi prin sincronizare)
        return new MatchResult(level, otherNumbers ? -1 : score, string.Join(", ", reasons), !otherNumbers, ambiguous);
    }

    private static bool Same(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool Differ(string? a, string? b) =>
        a is not null && b is not null && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool Differ(int? a, int? b) => a is not null && b is not null && a != b;

    /// <summary>
    /// Cât de bine numesc titlul și descrierea unei arhive release-ul video: grupul lui, numit ca
    /// cuvânt, dă cel puțin 50 (potrivire sigură); aceeași sursă și rezoluție adaugă mai puțin;
    /// doar alte surse scad; o arhivă mai nouă urcă cu câteva puncte.
    /// </summary>
    public static int ArchivePriority(ReleaseInfo video, string? title, string? description, DateTimeOffset? updatedAt)
    {
        var text = title + " " + description;
        var words = " " + ReleaseInfo.Normalize(text) + " ";
        var priority = 0;
        if (video.Group is not null && words.Contains(" " + ReleaseInfo.Normalize(video.Group) + " ", StringComparison.Ordinal))
        {
            priority += 50;
        }

        var sources = ReleaseInfo.Sources(text).ToList();
        if (video.Source is not null && sources.Contains(video.Source))
        {
            priority += 10;
        }
        else if (video.Source is not null && sources.Count > 0 && priority < 50)
        {
            priority -= 10;
        }

        if (video.Resolution is not null && words.Contains(" " + video.Resolution + " ", StringComparison.Ordinal))
        {
            priority += 5;
        }

        if (updatedAt is { } updated)
        {
            // 3 puncte în primul an, apoi câte unul mai puțin pe an
            priority += Math.Clamp(3 - (int)((DateTimeOffset.UtcNow - updated).TotalDays / 365), 0, 3);
        }

        return priority;
    }

    /// <summary>
    /// Fals doar când textul numește sezoane și niciunul nu e acesta, ori numește episoade ale
    /// acestui sezon și niciunul nu e acesta. Episoadele fără sezon țin de ultimul sezon numit
    /// înaintea lor (ori de acesta, dacă nu e numit niciunul).
    /// </summary>
    public static bool ArchiveMayContainEpisode(string? title, string? description, int season, int episode)
    {
        bool seasonNamed = false, seasonFound = false, episodeNamed = false, episodeFound = false;
        (int From, int To)? current = null;
        foreach (Match match in Numbering.Matches(title + " " + description))
        {
            if (match.Groups["s1"].Success)
            {
                current = Range(match.Groups["s1"], match.Groups["s2"]);
                seasonNamed = true;
                seasonFound |= Within(current.Value, season);
            }

            if (match.Groups["e1"].Success && (current is null || Within(current.Value, season)))
            {
                episodeNamed = true;
                episodeFound |= Within(Range(match.Groups["e1"], match.Groups["e2"]), episode);
            }
        }

        return (!seasonNamed || seasonFound) && (!episodeNamed || episodeFound);
    }

    private static (int From, int To) Range(Group from, Group to) =>
        (int.Parse(from.Value), int.Parse(to.Success ? to.Value : from.Value));

    private static bool Within((int From, int To) range, int value) => range.From <= value && value <= range.To;
}
