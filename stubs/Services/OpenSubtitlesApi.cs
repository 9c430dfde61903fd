// Stand-in for the OpenSubtitles REST API v1 (api.opensubtitles.com/api/v1), as OpenSubtitlesClient calls it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rosub.Stubs.Services;

/// <summary>
/// Every call needs a known Api-Key (401); a Bearer token, when sent, must be one /login gives (401).
/// /download spends one of the key's daily downloads (406 past them) and links to a signed file URL.
/// </summary>
public static class OpenSubtitlesApi
{
    private static readonly (string Name, Func<OsEntry, string?> Field, bool Imdb)[] Filters =
    [
        ("imdb_id", e => e.ImdbId, true), ("parent_imdb_id", e => e.ParentImdbId, true),
        ("tmdb_id", e => e.TmdbId, false), ("parent_tmdb_id", e => e.ParentTmdbId, false),
        ("season_number", e => e.SeasonNumber?.ToString(), false), ("episode_number", e => e.EpisodeNumber?.ToString(), false),
    ];

    public static void MapOpenSubtitles(this WebApplication app, StubData data)
    {
        var api = app.MapGroup("/api/v1");
        var secret = RandomNumberGenerator.GetBytes(32);
        string Sign(int fileId) => Convert.ToHexStringLower(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(fileId.ToString())));

        api.MapPost("/login", async (HttpRequest request) =>
        {
            var os = data.Os();
            if (Refused(request, os, out _) is { } refused)
            {
                return refused;
            }

            var login = await Body(request);
            var name = login?.RootElement.TryGetProperty("username", out var u) == true ? u.ToString() : null;
            var password = login?.RootElement.TryGetProperty("password", out var p) == true ? p.ToString() : null;
            var user = (os.Users ?? []).FirstOrDefault(x => string.Equals(x.Username, name, StringComparison.OrdinalIgnoreCase) && x.Password == password);
            // No base_url: the client must stay on this app.
            return user is null ? Error(401, "Error, invalid username/password") : Results.Json(new { token = Token(user), status = 200 });
        });

        api.MapGet("/subtitles", (HttpRequest request) =>
        {
            var os = data.Os();
            if (Refused(request, os, out _) is { } refused)
            {
                return refused;
            }

            // Like the real service: parameters must come sorted by name, with lowercase values.
            var names = (request.QueryString.Value ?? "?")[1..].Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Uri.UnescapeDataString(p.Split('=')[0])).ToList();
            var pairs = request.Query.SelectMany(q => q.Value.Select(v => (q.Key, Value: v ?? string.Empty))).ToList();
            if (!names.SequenceEqual(names.Order(StringComparer.Ordinal)) || pairs.Any(p => p.Value != p.Value.ToLowerInvariant()))
            {
                var sorted = pairs.OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value.ToLowerInvariant()));
                return Results.Redirect("/api/v1/subtitles?" + string.Join("&", sorted), permanent: true);
            }

            string? Q(string name) => request.Query[name].FirstOrDefault() is { Length: > 0 } v ? v.Trim() : null;
            var languages = Q("languages")?.Split(',', StringSplitOptions.TrimEntries);
            var hash = Q("moviehash");
            var byId = Filters.Take(4).Any(f => Q(f.Name) is not null);
            bool HashMatch(OsEntry e) => hash is not null && string.Equals(e.Moviehash, hash, StringComparison.OrdinalIgnoreCase);
            // Only the ids, season, episode, languages and moviehash filter here, so query, type,
            // year and the real API's other search parameters change nothing.
            var found = (os.Subtitles ?? [])
                .Where(e => Filters.All(f => Fits(Q(f.Name), f.Field(e), f.Imdb))
                    && (languages is null || languages.Contains(e.Language?.ToLowerInvariant()))
                    // Without an id the hash alone selects; with one it only marks the matches.
                    && (byId || hash is null || HashMatch(e)))
                .OrderByDescending(HashMatch).ThenByDescending(e => e.DownloadCount)
                .Select(e => new
                {
                    id = e.Id.ToString(),
                    attributes = new
                    {
                        language = e.Language, download_count = e.DownloadCount,
                        hearing_impaired = e.HearingImpaired, fps = e.Fps, from_trusted = e.FromTrusted,
                        ai_translated = e.AiTranslated, machine_translated = e.MachineTranslated, upload_date = e.UploadDate,
                        release = e.Release, moviehash_match = HashMatch(e), uploader = new { name = e.Uploader },
                        feature_details = new
                        {
                            feature_type = e.FeatureType, title = e.Title, year = e.Year,
                            season_number = e.SeasonNumber, episode_number = e.EpisodeNumber,
                        },
                        files = new[] { new { file_id = e.FileId, file_name = Path.GetFileName(e.File) } },
                    },
                })
                .ToList();
            // All matches come in one response and any page parameter is ignored, with no page,
            // per_page or total_pages fields, unlike the real API, which pages its results.
            return Results.Json(new { total_count = found.Count, data = found });
        });

        api.MapPost("/download", async (HttpRequest request) =>
        {
            var os = data.Os();
            if (Refused(request, os, out var key) is { } refused)
            {
                return refused;
            }

            using var body = await Body(request);
            var fileId = body?.RootElement.TryGetProperty("file_id", out var f) == true && f.TryGetInt32(out var n) ? n : 0;
            var entry = (os.Subtitles ?? []).FirstOrDefault(e => e.FileId == fileId);
            if (data.FilePath(entry?.File) is not { } path)
            {
                return Error(404, "Invalid file_id");
            }

            var reset = StubData.ResetAt;
            var renewed = $"Your quota will be renewed in {(reset - DateTimeOffset.UtcNow):hh' hours and 'mm' minutes'}";
            // Downloads are counted per Api-Key and UTC day, whoever is logged in, whereas the
            // real service counts them per user.
            if (!data.TryTake("os:" + key!.Key, key.DailyDownloads, out var used))
            {
                var message = $"You have downloaded your allowed {key.DailyDownloads} subtitles for 24h. {renewed}";
                return Results.Json(new { requests = used, remaining = 0, message, reset_time_utc = reset }, statusCode: 406);
            }

            var name = Path.GetFileName(path);
            return Results.Json(new
            {
                link = $"{request.Scheme}://{request.Host}/api/v1/files/{fileId}/{Sign(fileId)}/{Uri.EscapeDataString(name)}",
                file_name = name, requests = used, remaining = key.DailyDownloads - used, message = renewed, reset_time_utc = reset,
            });
        });

        // The file link is pre-signed: no Api-Key or token, only the signature of the file id.
        api.MapGet("/files/{fileId:int}/{signature}/{name?}", (int fileId, string signature) =>
        {
            var entry = signature == Sign(fileId) ? data.Os().Subtitles?.FirstOrDefault(e => e.FileId == fileId) : null;
            return data.FilePath(entry?.File) is { } path ? Results.File(path, "application/x-subrip", Path.GetFileName(path)) : Results.NotFound();
        });
    }

    private static bool Fits(string? wanted, string? have, bool imdb)
        => wanted is null || (imdb
            ? StubData.Imdb(wanted).Length > 0 && StubData.Imdb(wanted) == StubData.Imdb(have)
            : string.Equals(wanted, have?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The token is fixed for a user and password and never expires, unlike the JWT the real
    /// service issues.
    /// </summary>
    private static string Token(OsUser user)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("token|" + user.Username.ToLowerInvariant() + "|" + user.Password)));

    private static async Task<JsonDocument?> Body(HttpRequest request)
    {
        try
        {
            return await JsonDocument.ParseAsync(request.Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The refusal for an unknown Api-Key or Bearer token, or null with the key.</summary>
    private static IResult? Refused(HttpRequest request, OsData os, out OsKey? key)
    {
        var sent = request.Headers["Api-Key"].ToString();
        key = (os.ApiKeys ?? []).FirstOrDefault(k => sent.Length > 0 && k.Key == sent);
        var auth = request.Headers.Authorization.ToString();
        var badToken = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && !(os.Users ?? []).Any(u => Token(u) == auth[7..].Trim());
        return key is null ? Error(401, "Invalid or missing Api-Key") : badToken ? Error(401, "Invalid token") : null;
    }

    private static IResult Error(int status, string message) => Results.Json(new { status, message }, statusCode: status);
}
