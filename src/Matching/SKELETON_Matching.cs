// TEMPORARY SKELETON - replaced by the real files
using Rosub.Archive;
using Rosub.SubsRo;
namespace Rosub.Matching;
public sealed class SubtitleTiming { public int Cues { get; init; } public TimeSpan? LastCueEnd { get; init; } }
public sealed record ChosenSubtitle(SubsRoItem Item, ArchiveEntry Entry, MatchResult Match);
public sealed record MatchResult(MatchLevel Level, int Score, string Reason, bool SyncEligible, bool Ambiguous)
{
    public bool Accepted(MatchMode mode) => throw new NotImplementedException();
}
public sealed class ReleaseInfo
{
    public int? Year { get; init; } public int? Season { get; init; } public int? Episode { get; init; }
    public string Base { get; init; } = string.Empty;
    public static ReleaseInfo Parse(string nameOrPath) => throw new NotImplementedException();
    public static string Normalize(string text) => throw new NotImplementedException();
}
public static class SubtitleMatcher
{
    public static MatchMode ParseMode(string? mode) => throw new NotImplementedException();
    public static MatchResult Compare(ReleaseInfo video, ReleaseInfo candidate, ReleaseInfo? folder, string? text) => throw new NotImplementedException();
    public static int ArchivePriority(ReleaseInfo video, string? title, string? description, DateTimeOffset? updatedAt) => throw new NotImplementedException();
    public static bool ArchiveMayContainEpisode(string? title, string? description, int season, int episode) => throw new NotImplementedException();
}
