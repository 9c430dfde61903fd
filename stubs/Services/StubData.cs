// Stand-in for the databases behind subs.ro and OpenSubtitles: the data folder of the stub services.
// Two JSON files, read again on every request (a test may edit them while the app runs); their fields are
// those of the records below, camelCase in subsro.json and snake_case in opensubtitles.json:
//   subsro.json        {"keys":[{"key":"k","quota":50}], "subtitles":[{"id":1,"imdbid":"tt0000001",...,"file":"a.zip"}]}
//   opensubtitles.json {"apiKeys":[{"key":"k","dailyDownloads":20}], "users":[{"username":"u","password":"p"}],
//                       "subtitles":[{"id":1,"file_id":2,"imdb_id":"0000001",...,"file":"a.srt"}]}
// "file" is relative to the folder; ids may be strings or numbers; any field but key, id and file may be
// left out. Daily counters live in memory, per key per UTC day.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rosub.Stubs.Services;

public sealed record SubsRoKey(string Key, int Quota);

public sealed record SubsRoEntry(int Id, string? Title, string? Description, int? Year, string? Imdbid, string? Tmdbid,
    string? Translator, string? Language, string? Type, DateTimeOffset? CreatedAt, DateTimeOffset? UpdatedAt, string? File);

public sealed record SubsRoData(List<SubsRoKey>? Keys, List<SubsRoEntry>? Subtitles);

public sealed record OsKey(string Key, [property: JsonPropertyName("dailyDownloads")] int DailyDownloads);

public sealed record OsUser(string Username, string Password);

public sealed record OsEntry(int Id, int FileId, string? Language, string? Release, string? ImdbId, string? TmdbId,
    string? ParentImdbId, string? ParentTmdbId, int? SeasonNumber, int? EpisodeNumber, string? Moviehash,
    bool HearingImpaired, bool AiTranslated, bool MachineTranslated, bool FromTrusted, int DownloadCount,
    string? Uploader, string? FeatureType, string? Title, int? Year, double? Fps, DateTimeOffset? UploadDate, string? File);

public sealed record OsData([property: JsonPropertyName("apiKeys")] List<OsKey>? ApiKeys, List<OsUser>? Users, List<OsEntry>? Subtitles);

public sealed class StubData(string folder)
{
    private static readonly JsonSerializerOptions SubsRoJson = Options(JsonNamingPolicy.CamelCase);
    private static readonly JsonSerializerOptions OsJson = Options(JsonNamingPolicy.SnakeCaseLower);
    private readonly ConcurrentDictionary<string, int> _counts = new();
    private readonly string _folder = Path.GetFullPath(folder);

    public SubsRoData SubsRo() => Read<SubsRoData>("subsro.json", SubsRoJson);

    public OsData Os() => Read<OsData>("opensubtitles.json", OsJson);

    /// <summary>Full path of a data file, or null when it is missing or outside the folder.</summary>
    public string? FilePath(string? relative)
    {
        var full = Path.GetFullPath(Path.Combine(_folder, relative ?? string.Empty));
        return full.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full) ? full : null;
    }

    public int Used(string counter) => _counts.GetValueOrDefault(counter + DateTime.UtcNow.ToString(":yyyy-MM-dd"));

    /// <summary>Takes one unit of today's budget; false (and nothing taken) once limit units are used.</summary>
    public bool TryTake(string counter, int limit, out int used)
    {
        lock (_counts)
        {
            used = Used(counter);
            if (used >= limit)
            {
                return false;
            }

            _counts[counter + DateTime.UtcNow.ToString(":yyyy-MM-dd")] = ++used;
            return true;
        }
    }

    /// <summary>Next UTC midnight, when every daily budget starts again.</summary>
    public static DateTimeOffset ResetAt => new(DateTime.UtcNow.Date.AddDays(1), TimeSpan.Zero);

    /// <summary>IMDb ids compared leniently: "tt0133093", "0133093" and "133093" are the same id.</summary>
    public static string Imdb(string? id) => (id ?? string.Empty).Trim().ToLowerInvariant().TrimStart('t').TrimStart('0');

    private T Read<T>(string name, JsonSerializerOptions options)
    {
        var path = Path.Combine(_folder, name);
        return JsonSerializer.Deserialize<T>(File.Exists(path) ? File.ReadAllText(path) : "{}", options)!;
    }

    private static JsonSerializerOptions Options(JsonNamingPolicy naming) => new()
    {
        PropertyNamingPolicy = naming,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new LooseString() },
    };

    /// <summary>Reads a string field written as a JSON number too (e.g. "imdb_id": 133093).</summary>
    private sealed class LooseString : JsonConverter<string>
    {
        public override string? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.Number ? System.Text.Encoding.UTF8.GetString(reader.ValueSpan) : reader.GetString();

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
    }
}
