/*
 * Exercises the release matcher end to end: `ReleaseInfo.Parse` turns video and subtitle names
 * into title, year, season, episode, resolution, source and group. `SubtitleMatcher.Compare` then
 * grades a candidate against the video, optionally filling gaps from an archive folder name and a
 * description text. `MatchResult.Accepted` decides per mode. `RosubEngine.RankEntries` orders
 * archive entries by that grading, and `ArchiveMayContainEpisode` and `ArchivePriority` judge
 * whole archives before download. `SubtitleText` reads cue counts and last end times and checks
 * them against a video's length.
 */
using Rosub.Archive;
using Rosub.Core;
using Rosub.Matching;
using Rosub.SubsRo;
using Xunit;

namespace Rosub.Tests;

public class MatchingTests
{
    /// <summary>
    /// Every test compares against one of these two videos: an S01E02 1080p WEB-DL episode by NTb
    /// and a 2019 1080p BluRay movie by SPARKS.
    /// </summary>
    private const string Episode = "/tv/Show/Season 1/Show.S01E02.1080p.WEB-DL-NTb.mkv";
    private const string Movie = "/movies/Movie (2019)/Movie.2019.1080p.BluRay.x264-SPARKS.mkv";

    /// <summary>
    /// The folder is parsed only when given, while the text is passed raw, so a null folder and a
    /// null text each mean nothing to fill from.
    /// </summary>
    private static MatchResult Compare(string video, string candidate, string? folder = null, string? text = null) =>
        SubtitleMatcher.Compare(ReleaseInfo.Parse(video), ReleaseInfo.Parse(candidate),
            folder is null ? null : ReleaseInfo.Parse(folder), text);

    /// <summary>
    /// Entries carry a fixed size of 1000 and an empty content factory, because ranking here
    /// depends only on the file names.
    /// </summary>
    private static List<ArchiveEntry> Archive(params string[] paths) =>
        paths.Select(p => new ArchiveEntry(p, 1000, () => [])).ToList();

    [Fact]
    public void RankEntries_PutsTheReleaseFirstAndAnotherEpisodeLast()
    {
        var entries = Archive("Show.S01E01.1080p.WEB-DL-NTb.srt", "Show.S01E02.720p.HDTV-KILLERS.srt",
            "Show.S01E02.1080p.WEB-DL-NTb.srt", "Show.S01E02.WEB-DL-XYZ.srt");
        // With null numbering the target episode comes from the video name, S01E02. The
        // same-release file must lead. XYZ, which agrees on episode and source but not group, must
        // beat the 720p HDTV file, and the S01E01 file must fall to the end.
        var ranked = RosubEngine.RankEntries(ReleaseInfo.Parse(Episode), new SubsRoItem { Title = "Show" }, entries, null);
        Assert.Equal("Show.S01E02.1080p.WEB-DL-NTb.srt", ranked[0].Entry.FileName);
        Assert.Equal(MatchLevel.Perfect, ranked[0].Match.Level);
        Assert.Equal("Show.S01E02.WEB-DL-XYZ.srt", ranked[1].Entry.FileName);
        Assert.Equal("Show.S01E01.1080p.WEB-DL-NTb.srt", ranked[^1].Entry.FileName);
    }

    [Fact]
    public void RankEntries_FollowsTheJellyfinNumbering()
    {
        var entries = Archive("Show.S01E02.1080p.WEB-DL-NTb.srt", "Show.S01E03.1080p.WEB-DL-NTb.srt");
        // The `(1, 3)` numbering overrides the E02 in the video name, so the E03 subtitle is
        // judged Perfect and the E02 one drops behind it.
        var ranked = RosubEngine.RankEntries(ReleaseInfo.Parse(Episode), new SubsRoItem(), entries, (1, 3));
        Assert.Equal("Show.S01E03.1080p.WEB-DL-NTb.srt", ranked[0].Entry.FileName);
        Assert.Equal(MatchLevel.Perfect, ranked[0].Match.Level);
    }

    [Theory]
    [InlineData(Movie, "movie", 2019, null, null, "1080p", "bluray", "SPARKS")]
    [InlineData(Episode, "show", null, 1, 2, "1080p", "web", "NTb")]
    [InlineData("Show 1x05 720p HDTV-LOL.avi", "show", null, 1, 5, "720p", "hdtv", "LOL")]
    [InlineData("1917.2019.BRRip-GRP[rarbg].srt", "1917", 2019, null, null, null, "bluray", "GRP")]
    [InlineData("Spider-Man.srt", "spider man", null, null, null, null, null, null)]
    [InlineData("Show.S03E04.WEBRip", "show", null, 3, 4, null, "webrip", null)]
    public void Parse_ReadsTheRelease(string name, string title, int? year, int? season, int? episode,
        string? resolution, string? source, string? group)
    {
        var info = ReleaseInfo.Parse(name);
        // Comparing one tuple reports every mismatched field at once. The rows show `BRRip` read
        // as `bluray`, a bracketed tag dropped before the group, the `1x05` form, a hyphenated
        // title split into words and absent fields left null.
        Assert.Equal((title, year, season, episode, resolution, source, group),
            (info.Title, info.Year, info.Season, info.Episode, info.Resolution, info.Source, info.Group));
    }

    [Fact]
    public void Parse_BaseWithAnotherMarkerIsTheSameReleaseForAnotherEpisode()
    {
        var video = ReleaseInfo.Parse(Episode);
        // `Base` is the name with its SxxEyy marker removed, so appending another marker gives the
        // same release for another episode. When a name carries two markers, the last one wins, as
        // the 5 in S01E05 shows.
        Assert.Equal("Show.1080p.WEB-DL-NTb", video.Base);
        var other = ReleaseInfo.Parse(video.Base + ".S02E03");
        Assert.Equal((2, 3, "NTb", "web", "1080p"), (other.Season, other.Episode, other.Group, other.Source, other.Resolution));
        Assert.Equal(5, ReleaseInfo.Parse("Show.S01E04.720p.S01E05").Episode);
    }

    [Fact]
    public void Normalize_KeepsLowerCaseLettersAndDigitsOnly() =>
        Assert.Equal("show s01e02 sdh șt 2", ReleaseInfo.Normalize("  Show.S01E02 - [SDH]_ȘT..2 "));

    [Theory]
    [InlineData(MatchLevel.Strong, MatchMode.Strict, false, true)]
    [InlineData(MatchLevel.Likely, MatchMode.Strict, false, false)]
    [InlineData(MatchLevel.Likely, MatchMode.Relaxed, false, true)]
    [InlineData(MatchLevel.Weak, MatchMode.Relaxed, false, false)]
    [InlineData(MatchLevel.Weak, MatchMode.Any, false, true)]
    [InlineData(MatchLevel.Conflict, MatchMode.Any, false, false)]
    [InlineData(MatchLevel.Perfect, MatchMode.Any, true, false)]
    public void Accepted_NeedsTheModeLevelAndNoAmbiguity(MatchLevel level, MatchMode mode, bool ambiguous, bool expected) =>
        Assert.Equal(expected, new MatchResult(level, 0, "r", true, ambiguous).Accepted(mode));

    [Theory]
    [InlineData("RELAXED", MatchMode.Relaxed)]
    [InlineData("Any", MatchMode.Any)]
    [InlineData("strict", MatchMode.Strict)]
    [InlineData("loose", MatchMode.Strict)]
    [InlineData(null, MatchMode.Strict)]
    public void ParseMode_DefaultsToStrict(string? mode, MatchMode expected) =>
        Assert.Equal(expected, SubtitleMatcher.ParseMode(mode));

    [Theory]
    [InlineData(Movie, "Movie.2019.1080p.BluRay.x264-SPARKS.srt", MatchLevel.Perfect, true)]
    [InlineData(Movie, "Movie.2018.BluRay-sparks.srt", MatchLevel.Perfect, true)]
    [InlineData(Movie, "Movie.2019.720p.BluRay.x264-SPARKS.srt", MatchLevel.Strong, true)]
    [InlineData(Movie, "Movie.2019.1080p.BDRip.x264-GECKOS.srt", MatchLevel.Likely, true)]
    [InlineData(Movie, "Movie.2019.1080p-GECKOS.srt", MatchLevel.Weak, true)]
    [InlineData(Movie, "Movie.srt", MatchLevel.Weak, true)]
    [InlineData(Movie, "Movie.2019.1080p.WEB-DL-SPARKS.srt", MatchLevel.Conflict, true)]
    [InlineData(Movie, "Movie.2016.1080p.BluRay.x264-SPARKS.srt", MatchLevel.Conflict, false)]
    [InlineData(Episode, "Show.S01E03.1080p.WEB-DL-NTb.srt", MatchLevel.Conflict, false)]
    [InlineData(Episode, "Show.S02E02.1080p.WEB-DL-NTb.srt", MatchLevel.Conflict, false)]
    public void Compare_Levels(string video, string candidate, MatchLevel level, bool syncEligible)
    {
        // A year off by one (2018 against 2019) still counts as Perfect, while 2016 is a Conflict
        // that also blocks syncing. A source clash such as WEB-DL against BluRay is a Conflict
        // that stays sync-eligible, unlike a wrong season or episode.
        var match = Compare(video, candidate);
        Assert.Equal((level, syncEligible, false), (match.Level, match.SyncEligible, match.Ambiguous));
        Assert.Contains(match.Level.ToString(), match.ToString());
    }

    [Fact]
    public void Compare_ScoreRanksAgreementsWithinALevel()
    {
        var group = Compare(Movie, "Movie.2019-SPARKS.srt");
        var groupResolution = Compare(Movie, "Movie.1080p-SPARKS.srt");
        var groupSource = Compare(Movie, "Movie.BluRay-SPARKS.srt");
        var all = Compare(Movie, "Movie.1080p.BluRay-SPARKS.srt");
        Assert.All([group, groupResolution, groupSource, all], m => Assert.Equal(MatchLevel.Perfect, m.Level));
        // Within the Perfect level, each extra agreement raises the score. Year alone ranks
        // lowest, then resolution, then source, then resolution and source together.
        Assert.True(all.Score > groupSource.Score && groupSource.Score > groupResolution.Score && groupResolution.Score > group.Score);
        // Both candidates clash on source. The one sharing the group outscores the one sharing
        // only the resolution, so a group agreement weighs more than a resolution agreement.
        Assert.True(Compare(Movie, "Movie.720p.WEB-DL-SPARKS.srt").Score > Compare(Movie, "Movie.1080p.WEB-DL-NTb.srt").Score);
    }

    /// <summary>
    /// In the last two rows, a folder named `Subs` adds nothing, so the text's WEBRip-XYZ clashes.
    /// The episode a text names, S01E03, also clashes when the file name has none.
    /// </summary>
    [Theory]
    // dosarul din arhivă completează numele
    [InlineData("Show.S01E02.srt", "Show.S01.1080p.WEB-DL-NTb", null, MatchLevel.Perfect)]
    [InlineData("Show.S01E02.srt", null, null, MatchLevel.Weak)]
    // ce numește fișierul are întâietate față de dosar
    [InlineData("Show.S01E02.HDTV.srt", "Show.S01.1080p.WEB-DL-NTb", null, MatchLevel.Conflict)]
    // textul servește unde lipsesc amândouă; dintre release-urile numite, cel mai potrivit
    [InlineData("Show.S01E02.srt", null, "Show - Sezonul 1 | 720p HDTV-LOL, 1080p.WEB-DL-NTb", MatchLevel.Perfect)]
    [InlineData("Show.S01E02.srt", "Subs", "Show | WEBRip-XYZ", MatchLevel.Conflict)]
    [InlineData("Show.srt", null, "Show S01E03 | WEB-DL-NTb", MatchLevel.Conflict)]
    public void Compare_FillsFromFolderThenText(string candidate, string? folder, string? text, MatchLevel level) =>
        Assert.Equal(level, Compare(Episode, candidate, folder, text).Level);

    [Theory]
    [InlineData(null, "Show - Sezonul 1 | WEB-DL-NTb", true)]
    [InlineData("Show.S01E02.1080p.WEB-DL-NTb", null, false)]
    [InlineData(null, "Show S01E02 | WEB-DL-NTb", false)]
    [InlineData(null, "Show S01E01-E10 | WEB-DL-NTb", true)]
    public void Compare_AmbiguousWhenNothingTellsTheEpisode(string? folder, string? text, bool ambiguous)
    {
        // The candidate names no episode, so only the folder or text can pin it. A single full
        // name or S01E02 does, while a season or an E01-E10 range leaves it ambiguous, and Strict
        // then refuses a result that is still sync-eligible.
        var match = Compare(Episode, "Show.srt", folder, text);
        Assert.Equal((ambiguous, true), (match.Ambiguous, match.SyncEligible));
        Assert.Equal(!ambiguous, match.Accepted(MatchMode.Strict));
    }

    /// <summary>
    /// Archives are excluded only when their title or description names other seasons or episodes.
    /// Ranges include their ends, as E01-E10 holds 10 but not 11. An episode range for one season
    /// does not limit another season named whole, as `S02` after `S01E01-E10` shows.
    /// </summary>
    [Theory]
    [InlineData("Show", null, 2, 5, true)]
    [InlineData("Show - Sezonul 2", "1080p WEB-DL", 2, 5, true)]
    [InlineData("Show - Sezonul 1", "", 2, 5, false)]
    [InlineData("Show Season 3", null, 2, 5, false)]
    [InlineData("Show S01-S03", null, 2, 5, true)]
    [InlineData("Show - sezoanele 1-3", null, 4, 1, false)]
    [InlineData("Show S02 - 1080p", null, 2, 5, true)]
    [InlineData("Show", "S02E05", 2, 5, true)]
    [InlineData("Show", "S02E04", 2, 5, false)]
    [InlineData("Show", "S01E05", 2, 5, false)]
    [InlineData("Show S02", "E01-E10", 2, 10, true)]
    [InlineData("Show S02", "E01-E10", 2, 11, false)]
    [InlineData("Show", "episoadele 1-10", 1, 11, false)]
    [InlineData("Show", "episodul 5", 3, 5, true)]
    [InlineData("Show", "S01E01-E10, S02", 2, 11, true)]
    public void ArchiveMayContainEpisode_ExcludesOnlyNamedOthers(string title, string? description, int season, int episode, bool expected) =>
        Assert.Equal(expected, SubtitleMatcher.ArchiveMayContainEpisode(title, description, season, episode));

    /// <summary>
    /// A priority of 50 or more counts as sure. The group must appear as a whole word, so NTbX does
    /// not count and a description without the group does not either.
    /// </summary>
    [Theory]
    [InlineData("Show S01", "1080p.WEB-DL-NTb", true)]
    [InlineData("Show S01", "HDTV-NTb", true)]
    [InlineData("Show S01", "1080p WEB-DL", false)]
    [InlineData("Show S01", "WEB-DL-NTbX", false)]
    public void ArchivePriority_GroupAsAWordIsASureMatch(string title, string description, bool sure) =>
        Assert.Equal(sure, SubtitleMatcher.ArchivePriority(ReleaseInfo.Parse(Episode), title, description, null) >= 50);

    [Fact]
    public void ArchivePriority_SourceResolutionAndDate()
    {
        var video = ReleaseInfo.Parse(Episode);
        int Priority(string description, DateTimeOffset? updated = null) =>
            SubtitleMatcher.ArchivePriority(video, "Show", description, updated);
        // Resolution with a matching source outranks the source alone, which outranks a
        // description naming no release. A clashing source such as BluRay ranks below that.
        Assert.True(Priority("1080p WEB-DL") > Priority("WEB-DL"));
        Assert.True(Priority("WEB-DL") > Priority("toate episoadele"));
        Assert.True(Priority("toate episoadele") > Priority("BluRay"));
        // A recent update date lifts the priority by 1 to 5 points over one ten years old.
        var lift = Priority("", DateTimeOffset.UtcNow) - Priority("", DateTimeOffset.UtcNow.AddYears(-10));
        Assert.InRange(lift, 1, 5);
    }

    /// <summary>
    /// Cue i runs from minute i to 2.5 seconds later, with CRLF line ends, so six cues end at 6 min
    /// 2.5 s, or 362.5 s.
    /// </summary>
    private static string Srt(int cues) => string.Concat(Enumerable.Range(1, cues)
        .Select(i => $"{i}\r\n00:{i:D2}:00,000 --> 00:{i:D2}:02,500\r\nText\r\n\r\n"));

    [Fact]
    public void ReadTiming_SrtAssAndMicroDvd()
    {
        var srt = SubtitleText.ReadTiming(Srt(6), "srt", null);
        Assert.Equal((6, TimeSpan.FromSeconds(362.5)), (srt.Cues, srt.LastCueEnd));

        var ass = SubtitleText.ReadTiming("[Events]\nDialogue: 0,0:00:01.00,0:00:02.45,Default,,0,0,0,,Hi\n"
            + "Dialogue: 0,0:10:01.00,1:02:03.50,Default,,0,0,0,,Bye\nComment: 0,0:00:01.00,2:00:00.00,x", "ass", null);
        // Only `Dialogue` lines count, so the `Comment` line's two-hour end is ignored and the
        // last end is 1:02:03.50.
        Assert.Equal((2, new TimeSpan(0, 1, 2, 3, 500)), (ass.Cues, ass.LastCueEnd));

        var sub = SubtitleText.ReadTiming("{1}{1}25\n{100}{200}a\n{3000}{3600}b\n", "sub", 23.976);
        // The leading `{1}{1}25` line is not counted as a cue, and its 25 replaces the 23.976
        // passed in: 3600 frames / 25 = 144 s. Without it, the given 24 fps is used: 3600 / 24 =
        // 150 s.
        Assert.Equal((2, TimeSpan.FromSeconds(144)), (sub.Cues, sub.LastCueEnd));
        Assert.Equal(TimeSpan.FromSeconds(150), SubtitleText.ReadTiming("{100}{200}a\n{3000}{3600}b", "sub", 24).LastCueEnd);
    }

    [Fact]
    public void CheckDuration_FlagsFewLinesAndEndsOutsideTheVideo()
    {
        var timing = SubtitleText.ReadTiming(Srt(6), "srt", null);
        var tolerance = TimeSpan.FromSeconds(5);
        // Six cues ending at 362.5 s sit within an 8-minute video. Four cues are flagged even with
        // no video length. A 5-minute video ends before the last cue, and a 13-minute one leaves
        // the subtitle ending far too early.
        Assert.Null(SubtitleText.CheckDuration(timing, TimeSpan.FromMinutes(8), tolerance));
        Assert.Null(SubtitleText.CheckDuration(timing, null, tolerance));
        Assert.NotNull(SubtitleText.CheckDuration(SubtitleText.ReadTiming(Srt(4), "srt", null), null, tolerance));
        Assert.NotNull(SubtitleText.CheckDuration(timing, TimeSpan.FromMinutes(5), tolerance));
        Assert.NotNull(SubtitleText.CheckDuration(timing, TimeSpan.FromMinutes(13), tolerance));
    }
}
