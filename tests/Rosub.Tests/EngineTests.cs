/*
 * Runs RosubEngine end to end against replacement subs.ro and OpenSubtitles services whose data
 * each test writes as JSON, zip and text files into TestServices.DataFolder before starting the
 * host. SubsRo and OpenSubtitles write those JSON files, Archive adds a zip and returns its index
 * entry, and Configure changes the live plugin configuration and saves it through
 * UpdateConfiguration. A test writes service data, starts TestHost with library items and a
 * prepare step that makes the videos, sets keys, calls ProcessAsync, then inspects the returned
 * ItemRecord, the written file and engine state.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Rosub.Core;
using Rosub.Integration;
using Xunit;

namespace Rosub.Tests;

/// <summary>
/// Testing a subs.ro key and finding a subtitle for one item, end to end: the engine as the host
/// starts it, the library stand-in, and the replacements of subs.ro and OpenSubtitles.
/// </summary>
public class EngineTests
{
    /// <summary>
    /// Used as both the video name and the matching subtitle name, so release matching has an exact
    /// target.
    /// </summary>
    private const string Release = "Sample.Movie.2020.1080p.BluRay.x264-GRP";

    [Fact]
    public async Task TestKeyReturnsTheQuotaOfTheTypedOrStoredKey()
    {
        SubsRo([new { key = "quota-key", quota = 9 }]);
        await using var host = await TestHost.StartAsync();

        // An empty typed key with none stored is rejected with 400.
        var missing = await host.PostAsync("/Rosub/TestKey", new { ApiKey = "" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Equal("Cheia API lipsește.", await missing.Content.ReadAsStringAsync());
        var refused = await host.PostAsync("/Rosub/TestKey", new { ApiKey = "unknown-key" });
        Assert.StartsWith("Cheia API subs.ro nu e acceptată", await refused.Content.ReadAsStringAsync());

        // The spaces around the typed key are trimmed, since the replacement service only knows
        // "quota-key" and answers with its quota of 9.
        var typed = await (await host.PostAsync("/Rosub/TestKey", new { ApiKey = " quota-key " })).Content.ReadAsStringAsync();
        Assert.Equal(9, JsonDocument.Parse(typed).RootElement.GetProperty("total").GetInt32());
        // Status then reports that quota as ServerQuota.
        Assert.Equal(9, (await host.GetJsonAsync("/Rosub/Status")).GetProperty("ServerQuota").GetProperty("total").GetInt32());

        Configure(c => c.ApiKey = "quota-key");
        // With a key stored in the configuration, an empty typed key falls back to it and
        // succeeds.
        Assert.Equal(HttpStatusCode.OK, (await host.PostAsync("/Rosub/TestKey", new { ApiKey = "" })).StatusCode);
    }

    [Fact]
    public async Task MovieSubtitleFromSubsRoIsChosenByReleaseAndWrittenInUtf8WithCommaDiacritics()
    {
        // Registering the code-pages provider makes code page 1250 available on .NET, where it is
        // not built in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Cedilla letters ş and ţ in a legacy code page; the written file must hold the
        // comma-below forms ș and ț in UTF-8.
        var cedilla = Encoding.GetEncoding(1250).GetBytes(TestHost.Srt(10, 5, 5, "Aşa ţară"));
        // Archive 101 holds a different 720p release first and the exact release inside a folder,
        // so the choice has to come from the release name, not from order.
        SubsRo([new { key = "movie-key", quota = 20 }],
            Archive(101, "tt0000001", "movie.zip", ("Other.Release.2020.720p.WEB-DL.x264-OTHER.srt", Utf8(TestHost.Srt(10, 5, 5, "Alt"))), ($"{Release}/{Release}.srt", cedilla)));
        var movie = Guid.NewGuid();
        await using var host = await TestHost.StartAsync([TestHost.Movie(movie, Release + ".mkv")], prepare: f => TestHost.MakeVideo(Path.Combine(f, Release + ".mkv"), 60));
        Configure(c => c.ApiKey = "movie-key");
        var engine = RosubEngine.Instance!;

        // False makes an unforced request; the OpenSubtitles test below shows forced requests get
        // a reserved slot.
        var record = await engine.ProcessAsync(host.StandIns.Library.GetItemById(movie)!, false, CancellationToken.None);

        Assert.Equal("Downloaded", record.Status);
        Assert.Equal(101, record.SubtitleId);
        // The subtitle is written beside the video, under the video's name with .ro.srt.
        var written = File.ReadAllBytes(Path.Combine(host.Folder, Release + ".ro.srt"));
        // The output starts with the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], written[..3]);
        Assert.Contains("Așa țară 1", Encoding.UTF8.GetString(written));
        // Journal entries carry the item id in "N" form, 32 hex digits without dashes.
        Assert.Contains(engine.State.Journal, j => j.Kind == "downloaded" && j.ItemId == movie.ToString("N"));
        Assert.Contains(movie, host.StandIns.Refreshed);

        // Fetching archive 101 again must leave the used quota where it was.
        var used = (await engine.CheckQuotaAsync("movie-key", CancellationToken.None)).Used;
        await engine.GetArchiveAsync("movie-key", 101, CancellationToken.None);
        Assert.Equal(used, (await engine.CheckQuotaAsync("movie-key", CancellationToken.None)).Used);
    }

    [Fact]
    public async Task EpisodeIsTakenFromASeasonArchive()
    {
        // The two entries differ only in the episode tag, so the item's S01E02 decides which one
        // is taken.
        SubsRo([new { key = "show-key", quota = 20 }],
            Archive(103, "tt0000002", "season.zip",
                ("Sample.Show.S01E01.720p.HDTV.x264-GRP.srt", Utf8(TestHost.Srt(10, 5, 5, "Unu"))),
                ("Sample.Show.S01E02.720p.HDTV.x264-GRP.srt", Utf8(TestHost.Srt(10, 5, 5, "Doi")))));
        var (series, episode) = (Guid.NewGuid(), Guid.NewGuid());
        const string video = "Sample.Show.S01E02.720p.HDTV.x264-GRP.mkv";
        await using var host = await TestHost.StartAsync([TestHost.Series(series), TestHost.Episode(episode, series, 1, 2, video)],
            prepare: f => TestHost.MakeVideo(Path.Combine(f, video), 60));
        Configure(c => c.ApiKey = "show-key");

        var record = await RosubEngine.Instance!.ProcessAsync(host.StandIns.Library.GetItemById(episode)!, false, CancellationToken.None);

        Assert.Equal("Downloaded", record.Status);
        // "Doi" is the text of the S01E02 entry; the S01E01 entry has "Unu".
        Assert.Contains("Doi 1", File.ReadAllText(record.SubtitleFile!));
    }

    [Theory]
    [InlineData(105, "srt", "00:00:10,000 --> 00:00:11,500")]
    [InlineData(106, "vtt", "00:00:10.000 --> 00:00:11.500")]
    public async Task SyncCheckFindsAndCorrectsAnOffsetAgainstTheEmbeddedTrack(int id, string format, string corrected)
    {
        const string video = "Sync.Movie.2020.1080p.BluRay.x264-GRP";
        // the VTT form leaves out the hours, as that format allows: "00:12.000 --> 00:13.500"
        var text = format == "srt" ? TestHost.Srt(30, 12, 5) : "WEBVTT\n\n" + System.Text.RegularExpressions.Regex.Replace(TestHost.Srt(30, 12, 5), @"00:(\d\d:\d\d),", "$1.");
        SubsRo([new { key = "sync-key", quota = 20 }],
            Archive(id, "tt0000001", $"sync-{format}.zip", ($"{video}.{format}", Utf8(text))));
        var movie = Guid.NewGuid();
        await using var host = await TestHost.StartAsync([TestHost.Movie(movie, video + ".mkv")], prepare: f =>
        {
            // The embedded cues are built with 10 where the downloaded ones use 12; the expected
            // results show the downloaded text runs 2 s late.
            File.WriteAllText(Path.Combine(f, "embedded.srt"), TestHost.Srt(30, 10, 5));
            TestHost.MakeVideo(Path.Combine(f, video + ".mkv"), 170, Path.Combine(f, "embedded.srt"));
        });
        Configure(c => c.ApiKey = "sync-key");

        var record = await RosubEngine.Instance!.ProcessAsync(host.StandIns.Library.GetItemById(movie)!, false, CancellationToken.None);

        Assert.Equal("Downloaded", record.Status);
        // The engine reports -2.00 s and shifts the first cue from 12.000–13.500 to 10.000–11.500,
        // keeping the subtitle's own format.
        Assert.Contains("-2.00 s", record.Detail);
        Assert.Contains(corrected, File.ReadAllText(record.SubtitleFile!));
    }

    [Fact]
    public async Task EnglishIsFoundLoggedInAndDownloadedThroughOpenSubtitles()
    {
        // The service grants this API key 5 downloads a day, as set in OpenSubtitles below.
        OpenSubtitles("os-key-en", new { id = 7001, file_id = 8001, language = "en", release = Release, imdb_id = "tt0000001", file = Text("en.srt", TestHost.Srt(10, 5, 5, "Hello")) });
        var movie = Guid.NewGuid();
        await using var host = await TestHost.StartAsync([TestHost.Movie(movie, Release + ".mkv")], prepare: f => TestHost.MakeVideo(Path.Combine(f, Release + ".mkv"), 60));
        Configure(c =>
        {
            c.Languages = [new LanguageChoice { Code = "eng" }];
            c.OpenSubtitlesApiKey = "os-key-en";
            // These credentials match the one user the replacement service accepts, so login
            // yields a token.
            c.OpenSubtitlesUsername = "ana";
            c.OpenSubtitlesPassword = "ana-pass";
        });
        var engine = RosubEngine.Instance!;

        var record = await engine.ProcessAsync(host.StandIns.Library.GetItemById(movie)!, false, CancellationToken.None);

        Assert.Equal("Downloaded", record.Status);
        Assert.Equal("OpenSubtitles", record.Source);
        Assert.Contains("Hello 1", File.ReadAllText(Path.Combine(host.Folder, Release + ".en.srt")));
        Assert.NotNull(engine.State.OsToken);
        // 5 daily downloads minus the one just made leaves 4.
        Assert.Equal(4, engine.State.OsRemaining);

        // once the daily budget is spent, the slot kept for forced requests is still free
        File.Delete(Path.Combine(host.Folder, Release + ".en.srt"));
        Configure(c => c.OpenSubtitlesDailyBudget = 3);
        // State is shared with the engine, so the change goes through its lock.
        lock (engine.State.Lock)
        {
            engine.State.OsDownloadsToday = 2;
        }

        // With 2 of 3 downloads used, the unforced request finds no usable slot and ends NotFound,
        // while the forced one below uses the kept slot.
        Assert.Equal("NotFound", (await engine.ProcessAsync(host.StandIns.Library.GetItemById(movie)!, false, CancellationToken.None)).Status);
        Assert.Equal("Downloaded", (await engine.ProcessAsync(host.StandIns.Library.GetItemById(movie)!, true, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task SearchesThatFindNothingUsableAreRecordedAsSuch()
    {
        // spent-key has a quota of 0 and is used at the end of the test.
        SubsRo([new { key = "end-key", quota = 20 }, new { key = "spent-key", quota = 0 }],
            Archive(106, "tt0000003", "other.zip", ("Other.Movie.2020.720p.WEB-DL.x264-OTHER.srt", Utf8(TestHost.Srt(10, 5, 5)))));
        var (noIds, notFound, noMatch) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        await using var host = await TestHost.StartAsync(
            [
                TestHost.Movie(noIds, "A.2020.mkv", imdb: null),
                TestHost.Movie(notFound, "B.2020.mkv", imdb: "tt0000009"),
                TestHost.Movie(noMatch, "Other.Movie.2020.1080p.BluRay.x264-GRP.mkv", imdb: "tt0000003"),
            ],
            prepare: f => TestHost.MakeVideo(Path.Combine(f, "Other.Movie.2020.1080p.BluRay.x264-GRP.mkv"), 60));
        Configure(c => c.ApiKey = "end-key");
        var engine = RosubEngine.Instance!;
        var library = host.StandIns.Library;
        // Every call here is forced, which still does not get past the subs.ro daily request
        // budget tested below.
        Task<ItemRecord> Process(Guid id) => engine.ProcessAsync(library.GetItemById(id)!, true, CancellationToken.None);

        Assert.Equal("NoIds", (await Process(noIds)).Status);
        Assert.Equal("NotFound", (await Process(notFound)).Status);
        var mismatch = await Process(noMatch);
        Assert.Equal("NoMatch", mismatch.Status);
        Assert.Contains("Other.Movie.2020.720p.WEB-DL.x264-OTHER.srt", mismatch.Detail);

        // A budget of 0 defers the request instead of sending it.
        Configure(c => c.DailyRequestBudget = 0);
        var budget = await Process(notFound);
        Assert.Equal("Deferred", budget.Status);
        Assert.Contains("bugetul zilnic de 0 cereri", budget.Detail);

        // Switching to the zero-quota key defers the item and sets both the engine's
        // RateLimitedUntil and the item's NextAttempt.
        Configure(c => c.ApiKey = "spent-key");
        // The budget goes back to 250 so the deferral comes from the key, not the budget.
        Configure(c => c.DailyRequestBudget = 250);
        var limited = await Process(notFound);
        Assert.Equal("Deferred", limited.Status);
        Assert.NotNull(engine.State.RateLimitedUntil);
        Assert.NotNull(limited.NextAttempt);
    }

    [Fact]
    public async Task FailedLanguageIsAnnouncedAndASourceIsFetchedForTheConnectedAi()
    {
        // ai-key has no subtitle in the index, so the Romanian search fails.
        SubsRo([new { key = "ai-key", quota = 20 }]);
        OpenSubtitles("os-key-ai", new { id = 7002, file_id = 8002, language = "en", release = Release, imdb_id = "tt0000001", file = Text("ai.srt", TestHost.Srt(10, 5, 5, "Source")) });
        var movie = Guid.NewGuid();
        await using var host = await TestHost.StartAsync([TestHost.Movie(movie, Release + ".mkv")], prepare: f => TestHost.MakeVideo(Path.Combine(f, Release + ".mkv"), 60));
        Configure(c =>
        {
            c.ApiKey = "ai-key";
            c.OpenSubtitlesApiKey = "os-key-ai";
        });
        var heard = new List<(Guid, string)>();
        Action<Guid, string> listener = (id, language) => heard.Add((id, language));
        // SearchFailed is static; the listener is removed in finally so other tests do not add to
        // this list.
        RosubBridge.SearchFailed += listener;
        try
        {
            var engine = RosubEngine.Instance!;
            await engine.ProcessAsync(host.StandIns.Library.GetItemById(movie)!, false, CancellationToken.None);

            // Exactly one announcement, for the failed Romanian search.
            Assert.Equal([(movie, "ro")], heard);
            // The English subtitle is recorded under its own key for the movie and marked ForAi,
            // though English is not among the configured languages.
            var source = engine.State.Items[RosubEngine.RecordKey(movie, "en")];
            Assert.True(source.ForAi);
            Assert.Equal("Downloaded", source.Status);
            Assert.Equal("notfound", engine.Verdict(movie, "ro"));

            var provisional = Path.Combine(host.Folder, Release + ".ro.srt");
            File.WriteAllText(provisional, TestHost.Srt(10, 5, 5, "Tradus"));
            // A null result goes with acceptance: afterwards the verdict for Romanian turns from
            // "notfound" to "ai".
            Assert.Null(engine.RegisterProvisional(movie, "ro", provisional, "model"));
            Assert.Equal("ai", engine.Verdict(movie, "ro"));
        }
        finally
        {
            RosubBridge.SearchFailed -= listener;
        }
    }

    private static void Configure(Action<PluginConfiguration> change)
    {
        // The live configuration object is changed and passed back so the plugin saves it and acts
        // on the new values.
        var config = Plugin.Instance!.Configuration;
        change(config);
        Plugin.Instance.UpdateConfiguration(config);
    }

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Written before each host start, so each test sees only its own keys and subtitles.
    /// </summary>
    private static void SubsRo(object[] keys, params object[] subtitles) =>
        File.WriteAllText(Path.Combine(TestServices.DataFolder, "subsro.json"), JsonSerializer.Serialize(new { keys, subtitles }));

    private static void OpenSubtitles(string apiKey, params object[] subtitles) =>
        File.WriteAllText(Path.Combine(TestServices.DataFolder, "opensubtitles.json"), JsonSerializer.Serialize(new
        {
            apiKeys = new[] { new { key = apiKey, dailyDownloads = 5 } },
            users = new[] { new { username = "ana", password = "ana-pass" } },
            subtitles,
        }));

    /// <summary>A zip in the services' data folder and its subs.ro index entry.</summary>
    private static object Archive(int id, string imdb, string name, params (string Path, byte[] Data)[] files)
    {
        // The zip is created in the data folder under the name the index entry's file field points
        // to.
        using (var zip = ZipFile.Open(Path.Combine(TestServices.DataFolder, name), ZipArchiveMode.Create))
        {
            foreach (var (path, data) in files)
            {
                // Entry paths may contain folders, as the movie test's release folder does.
                using var entry = zip.CreateEntry(path).Open();
                entry.Write(data);
            }
        }

        return new { id, title = "Sample (2020)", description = string.Empty, year = 2020, imdbid = imdb, translator = "Om", language = "ro", file = name };
    }

    private static string Text(string name, string content)
    {
        // The text goes to a file whose name becomes the subtitle's file field.
        File.WriteAllText(Path.Combine(TestServices.DataFolder, name), content);
        return name;
    }
}
