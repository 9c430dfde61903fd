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
