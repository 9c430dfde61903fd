/*
 * Answers Jellyfin's subtitle lookups from subs.ro in two steps. Search checks the licence,
 * settings, API key and a Romanian language, builds an IMDb/TMDb query, then filters and ranks the
 * returned archives. Each result id carries the archive id together with the hex-encoded media
 * path. GetSubtitles unpacks that id, downloads the archive, ranks its files against the video's
 * release info and episode, and returns the chosen file. Both steps depend on the static
 * RosubEngine.Instance and on the plugin settings.
 */
namespace Rosub.Provider;

using System.Security.Cryptography;
using System.Text;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Providers;
using Microsoft.Extensions.Logging;
using Rosub.Archive;
using Rosub.Core;
using Rosub.Localization;
using Rosub.Matching;
using Rosub.OpenSubtitles;

/// <summary>
/// Intrarea REAL-TIME in Jellyfin: cand pui play, cautarea e facuta de server-ul
/// Jellyfin prin acest provider, ca pentru orice subtitrare (OpenSubtitles & co).
///
/// Search: cauta pe subs.ro dupa id-urile IMDb/TMDb (la episoade, ale serialului).
/// GetSubtitles: descarca arhiva si alege din ea fisierul potrivit pentru video.
/// </summary>
public sealed class RosubSubtitleProvider : ISubtitleProvider
{
    private readonly ILibraryManager _library;
    private readonly ILogger _logger;

    public RosubSubtitleProvider(ILibraryManager library, ILoggerFactory loggerFactory)
    {
        _library = library;
        _logger = loggerFactory.CreateLogger("Rosub");
    }

    public string Name => "Rosub (subs.ro)";

    public IEnumerable<MediaBrowser.Controller.Providers.VideoContentType> SupportedMediaTypes
        => new[] { MediaBrowser.Controller.Providers.VideoContentType.Movie, MediaBrowser.Controller.Providers.VideoContentType.Episode };

    /// <summary>
    /// Falls back to a freshly built default configuration when no plugin instance exists, so the
    /// setting reads below never hit null.
    /// </summary>
    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    public async Task<IEnumerable<RemoteSubtitleInfo>> Search(SubtitleSearchRequest request, CancellationToken cancellationToken)
    {
        if (!Licensing.LicenseGate.AllowsFull)
        {
            return Array.Empty<RemoteSubtitleInfo>();
        }

        var engine = RosubEngine.Instance;
        // Any of these returns no results: a missing engine, the provider switched off, an empty
        // API key, or neither language field naming Romanian.
        if (engine is null || !Settings.SubtitleProviderEnabled || string.IsNullOrWhiteSpace(Plugin.Secret(nameof(PluginConfiguration.ApiKey)))
            || (!IsRomanian(request.Language) && !IsRomanian(request.TwoLetterISOLanguageName)))
        {
            return Array.Empty<RemoteSubtitleInfo>();
        }

        // Cheia: id-urile IMDb/TMDb; la episoade, cele ale SERIALULUI (nu ale
        // episodului). Calea fisierului se pastreaza prin id, ca sa aiba
        // GetSubtitles ce potrivi.
        var query = new List<(string, string)>();
        // For episodes the ids come from the library item found at MediaPath and its series; a
        // null path or a non-episode item leaves ids null, so Search returns nothing. Movies use
        // the request's own ProviderIds.
        Dictionary<string, string>? ids = request.ContentType == MediaBrowser.Controller.Providers.VideoContentType.Episode
            ? (request.MediaPath is not null
                ? (_library.FindByPath(request.MediaPath, false) as MediaBrowser.Controller.Entities.TV.Episode)?.Series?.ProviderIds
                : null)
            : request.ProviderIds;

        if (ids != null)
        {
            if (ids.TryGetValue("Imdb", out var imdb) && !string.IsNullOrWhiteSpace(imdb))
            {
                query.Add(("imdbid", imdb));
            }

            if (ids.TryGetValue("Tmdb", out var tmdb) && !string.IsNullOrWhiteSpace(tmdb))
            {
                query.Add(("tmdbid", tmdb));
            }
        }

        // Without an IMDb or TMDb id there is nothing to query.
        if (query.Count == 0)
        {
            return Array.Empty<RemoteSubtitleInfo>();
        }

        // Alegerea fisierului din arhiva se face abia la descarcare (GetSubtitles).
        List<Rosub.SubsRo.SubsRoItem> items;
        // Cancellation is rethrown to Jellyfin, while any other search failure is logged and
        // treated as zero results.
        try
        {
            items = await engine.SearchAsync(query, false, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogInformation("Cautare manuala fara rezultate: {0}", e.Message);
            return Array.Empty<RemoteSubtitleInfo>();
        }

        // Parsed release details of the video feed ArchivePriority, which orders the archives and
        // sets their hash-match flag.
        var release = ReleaseInfo.Parse((request.MediaPath ?? request.Name) ?? string.Empty);

        // Filtrul sezon/episod e doar pentru seriale, cel de an (±1) doar pentru
        // filme; daca anul lipseste de o parte, rezultatul ramane. Ordinea o da
        // prioritatea arhivei.
        var season = request.ParentIndexNumber;
        var episode = request.IndexNumber;

        // Limba raspunsului: cea ceruta de Jellyfin; rum implicit.
        var language = string.IsNullOrEmpty(request.Language) ? "rum" : request.Language;

        // A movie from 2019 against a request year of 2021 is dropped, since the difference is 2.
        // The last filter keeps only hash-match results when the request asks for a perfect match.
        return items
            .Where(r => request.ContentType != MediaBrowser.Controller.Providers.VideoContentType.Episode
                || !season.HasValue || !episode.HasValue
                || SubtitleMatcher.ArchiveMayContainEpisode(r.Title, r.Description, season.Value, episode.Value))
            .Where(r => request.ContentType == MediaBrowser.Controller.Providers.VideoContentType.Episode
                || r.Year is null || request.ProductionYear is null || Math.Abs(r.Year.Value - request.ProductionYear.Value) <= 1)
            .OrderByDescending(r => SubtitleMatcher.ArchivePriority(release, r.Title, r.Description, r.UpdatedAt))
            .Select(r =>
            {
                // Computed again here for the hash-match threshold, because the ordering step does
                // not pass its value along.
                var priority = SubtitleMatcher.ArchivePriority(release, r.Title, r.Description, r.UpdatedAt);
                var displayName = r.Title ?? "subs.ro #" + r.Id;
                // The year is appended only if the title text does not already contain it, which
                // avoids "Film 2020 (2020)".
                if (r.Year is not null && !displayName.Contains(r.Year.Value.ToString(), StringComparison.Ordinal))
                {
                    displayName += $" ({r.Year})";
                }

                if (!string.IsNullOrWhiteSpace(r.Description))
                {
                    displayName += " — " + r.Description.Trim();
                }

                // Priority 50 or higher sets IsHashMatch, so these results alone survive a
                // perfect-match request.
                return new RemoteSubtitleInfo
                {
                    Id = EncodeId(r.Id, request.MediaPath ?? string.Empty),
                    Name = displayName,
                    Author = r.Translator,
                    Comment = r.Description,
                    Format = "srt",
                    ProviderName = Name,
                    ThreeLetterISOLanguageName = language,
                    DateCreated = (r.UpdatedAt ?? r.CreatedAt)?.UtcDateTime,

                    // Prioritate mare: marcat ca potrivire sigura.
                    IsHashMatch = priority >= 50
                };
            })
            .Where(r => !request.IsPerfectMatch || r.IsHashMatch == true)
            .ToList();
    }

    public async Task<SubtitleResponse> GetSubtitles(string id, CancellationToken cancellationToken)
    {
        // id = id-ul subs.ro + calea fisierului video (vezi EncodeId).
        Licensing.LicenseGate.Require();

        var engine = RosubEngine.Instance
            ?? throw new InvalidOperationException(L.T("Rosub nu e pornit.", "Rosub is not running."));

        // The media path may come back empty when the id has no dash, in which case FindItem
        // returns null and no episode is targeted.
        var (subtitleId, mediaPath) = DecodeId(id);
        var data = await engine.GetArchiveAsync(Plugin.Secret(nameof(PluginConfiguration.ApiKey)), subtitleId, cancellationToken)
            .ConfigureAwait(false);

        var entries = SubtitleArchive.List(data);
        if (entries.Count == 0)
        {
            throw new InvalidOperationException(L.T($"Arhiva subs.ro #{subtitleId} nu conține subtitrări.", $"subs.ro archive #{subtitleId} contains no subtitles."));
        }

        // The library item is looked up only to learn its season and episode numbers, which narrow
        // the ranking for series.
        var item = FindItem(mediaPath);
        var video = ReleaseInfo.Parse(mediaPath);
        // A null tuple means "not an episode", so RankEntries does not filter by season or
        // episode.
        var targetEpisode = item is MediaBrowser.Controller.Entities.TV.Episode episodeItem
            ? (episodeItem.ParentIndexNumber, episodeItem.IndexNumber)
            : ((int?, int?)?)null;

        // Fisierele din arhiva, ordonate dupa potrivirea cu video-ul (si cu
        // episodul, la seriale).
        List<ChosenSubtitle> chosen = RosubEngine.RankEntries(video, new Rosub.SubsRo.SubsRoItem { Id = subtitleId }, entries, targetEpisode);
        // The choice falls back in steps: first an entry accepted under MatchMode.Any, then the
        // first entry without a conflict, and finally the top-ranked entry.
        var best = chosen.FirstOrDefault(c => c.Match.Accepted(MatchMode.Any))
            ?? chosen.FirstOrDefault(c => c.Match.Level != MatchLevel.Conflict) ?? chosen[0];
        _logger.LogInformation("Descarcare manuala #{0}, ales {1}: {2}", subtitleId, best.Entry.FileName, best.Match);
        var raw = best.Entry.Read();

        // Cu ConvertToUtf8 textul decodat se rescrie in UTF-8 (optional cu
        // diacriticele normalizate); altfel se trimite fisierul brut.
        var text = SubtitleText.Decode(raw, out _);
        // Decoding always runs, but its text is used only when ConvertToUtf8 is on; otherwise the
        // raw archive bytes are returned unchanged.
        var output = Settings.ConvertToUtf8
            ? SubtitleText.EncodeUtf8(Settings.NormalizeDiacritics ? SubtitleText.NormalizeDiacritics(text) : text)
            : raw;

        // The language is always reported as "ro", whatever language the search request used.
        return new SubtitleResponse
        {
            Format = best.Entry.Extension,
            Language = "ro",
            Stream = new MemoryStream(output)
        };
    }

    /// <summary>
    /// Looks the item up by exact path and turns any lookup failure into null, so a missing item
    /// never stops the download.
    /// </summary>
    private MediaBrowser.Controller.Entities.BaseItem? FindItem(string mediaPath)
    {
        if (string.IsNullOrEmpty(mediaPath))
        {
            return null;
        }

        try
        {
            return _library.GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery { Path = mediaPath }).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Compares case-insensitively, so "RO", "Rum" and "ron" all count as Romanian.
    /// </summary>
    private static bool IsRomanian(string? language)
        => language is not null && language.ToLowerInvariant() is "ro" or "rum" or "ron";

    // Id-ul transporta si calea fisierului (Jellyfin ne trimite din nou la
    // GetSubtitles doar id-ul, nu si continutul cererii Search).
    internal static string EncodeId(int subtitleId, string mediaPath)
        => subtitleId + "-" + Convert.ToHexString(Encoding.UTF8.GetBytes(mediaPath));

    /// <summary>
    /// Splits at the first dash only; EncodeId(123, "/a") gives "123-2F61", which decodes back to
    /// (123, "/a"). A non-numeric prefix throws ArgumentException.
    /// </summary>
    internal static (int SubtitleId, string MediaPath) DecodeId(string id)
    {
        var dash = id.IndexOf('-');
        if (!int.TryParse(dash < 0 ? id : id[..dash], out var subtitleId))
        {
            throw new ArgumentException("Id Rosub invalid: " + id);
        }

        // The hex tail holds only 0-9 and A-F, so dashes inside the path cannot upset the split.
        var path = dash < 0 ? string.Empty : Encoding.UTF8.GetString(Convert.FromHexString(id[(dash + 1)..]));
        return (subtitleId, path);
    }
}
