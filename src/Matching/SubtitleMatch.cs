namespace Rosub.Matching;

/// <summary>
/// Declared from worst (Conflict) to best (Perfect), so ordinal comparisons rank match quality.
/// </summary>
public enum MatchLevel
{
    Conflict,
    Weak,
    Likely,
    Strong,
    Perfect,
}

/// <summary>
/// Declared from most to least restrictive.
/// </summary>
public enum MatchMode
{
    Strict,
    Relaxed,
    Any,
}

/// <summary>Cât de bine se potrivește o subtitrare cu fișierul video și de ce.</summary>
/// <param name="SyncEligible">Respinsă după nume, poate fi totuși acceptată de verificarea sincronizării.</param>
/// <param name="Ambiguous">Nu se știe ce episod conține: nu se acceptă după nume.</param>
public sealed record MatchResult(MatchLevel Level, int Score, string Reason, bool SyncEligible, bool Ambiguous)
{
    /// <summary>Acceptată după nume în modul dat: Strict cere Strong, Relaxed Likely, Any Weak.</summary>
    public bool Accepted(MatchMode mode)
    {
        var needed = mode switch
        {
            MatchMode.Any => MatchLevel.Weak,
            MatchMode.Relaxed => MatchLevel.Likely,
            _ => MatchLevel.Strong,
        };
        return !Ambiguous && Level >= needed;
    }

    public override string ToString() => $"{Level} ({Score}): {Reason}";
}

/// <summary>Un fișier din arhiva subs.ro, cu potrivirea lui.</summary>
public sealed record ChosenSubtitle(Rosub.SubsRo.SubsRoItem Item, Rosub.Archive.ArchiveEntry Entry, MatchResult Match);

/// <summary>Numărul de replici și sfârșitul ultimei replici dintr-o subtitrare.</summary>
public sealed class SubtitleTiming
{
    public int Cues { get; init; }

    public TimeSpan? LastCueEnd { get; init; }
}
