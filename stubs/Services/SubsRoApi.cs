// Stand-in for the subs.ro API v1.0 (api.subs.ro), as SubsRoClient calls it.
namespace Rosub.Stubs.Services;

/// <summary>
/// Every call needs a known X-Subs-Api-Key (401). Search and download spend one request of the key's
/// daily quota (429 with Retry-After once it is used up); the quota call spends none.
/// </summary>
public static class SubsRoApi
{
    public static void MapSubsRo(this WebApplication app, StubData data)
    {
        var api = app.MapGroup("/v1.0");

        api.MapGet("/quota", (HttpRequest request) =>
        {
            if (Key(request, data) is not { } key)
            {
                return Error(401, "Invalid or missing API key");
            }

            var used = data.Used("subsro:" + key.Key);
            var remaining = Math.Max(0, key.Quota - used);
            return Results.Json(new { status = 200, quota = new { total = key.Quota, used, remaining } });
        });

        api.MapGet("/search/{field}/{value}", (HttpRequest request, string field, string value, string? language) =>
        {
            if (Spend(request, data) is { } refused)
            {
                return refused;
            }

            if (field is not ("imdbid" or "tmdbid"))
            {
                return Error(400, "Unknown search field: " + field);
            }

            var wanted = field == "imdbid" ? StubData.Imdb(value) : value.Trim();
            var link = $"{request.Scheme}://{request.Host}/v1.0/subtitle/";
            var items = (data.SubsRo().Subtitles ?? [])
                .Where(e => field == "imdbid"
                    ? wanted.Length > 0 && StubData.Imdb(e.Imdbid) == wanted
                    : string.Equals(e.Tmdbid?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                .Where(e => string.IsNullOrEmpty(language) || string.Equals(e.Language, language, StringComparison.OrdinalIgnoreCase))
                .Select(e => new
                {
                    id = e.Id, title = e.Title, description = e.Description, year = e.Year, imdbid = e.Imdbid,
                    tmdbid = e.Tmdbid, translator = e.Translator, language = e.Language, type = e.Type,
                    link = link + e.Id + "/download", createdAt = e.CreatedAt, updatedAt = e.UpdatedAt,
                })
                .ToList();
            return Results.Json(new { status = 200, message = "OK", count = items.Count, items });
        });

        api.MapGet("/subtitle/{id}/download", (HttpRequest request, string id) =>
        {
            if (Spend(request, data) is { } refused)
            {
                return refused;
            }

            var entry = (data.SubsRo().Subtitles ?? []).FirstOrDefault(e => e.Id.ToString() == id);
            return data.FilePath(entry?.File) is { } path
                ? Results.File(path, "application/octet-stream", Path.GetFileName(path))
                : Error(404, "Subtitle not found");
        });
    }

    private static SubsRoKey? Key(HttpRequest request, StubData data)
    {
        var sent = request.Headers["X-Subs-Api-Key"].ToString();
        return (data.SubsRo().Keys ?? []).FirstOrDefault(k => sent.Length > 0 && k.Key == sent);
    }

    /// <summary>Checks the key and spends one request of its quota; the refusal, or null.</summary>
    private static IResult? Spend(HttpRequest request, StubData data)
    {
        if (Key(request, data) is not { } key)
        {
            return Error(401, "Invalid or missing API key");
        }

        if (data.TryTake("subsro:" + key.Key, key.Quota, out _))
        {
            return null;
        }

        request.HttpContext.Response.Headers.RetryAfter = ((int)Math.Ceiling((StubData.ResetAt - DateTimeOffset.UtcNow).TotalSeconds)).ToString();
        return Error(429, "Daily quota exceeded");
    }

    private static IResult Error(int status, string message) => Results.Json(new { status, message }, statusCode: status);
}
