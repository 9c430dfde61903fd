using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rosub.Archive;
using Rosub.Localization;

namespace Rosub.SubsRo;

/// <summary>
/// An entry of the subs.ro API (<c>items[]</c> of the search endpoints).
/// Fields missing from the JSON keep their default values.
/// </summary>
public sealed class SubsRoItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("year")]
    public int? Year { get; set; }

    [JsonPropertyName("imdbid")]
    public string? ImdbId { get; set; }

    [JsonPropertyName("translator")]
    public string? Translator { get; set; }

    [JsonPropertyName("language")]
    public string? Language { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("link")]
    public string? Link { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>Title and description joined into one text.</summary>
    [JsonIgnore]
    public string Text => (Title ?? string.Empty) + " | " + (Description ?? string.Empty);
}

/// <summary>The daily quota block of the API.</summary>
public sealed class SubsRoQuota
{
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("used")]
    public int Used { get; set; }

    [JsonPropertyName("remaining")]
    public int Remaining { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }
}

/// <summary>The daily quota is out (HTTP 429 from subs.ro).</summary>
public sealed class QuotaExceededException : Exception
{
    public QuotaExceededException(string message) : base(message)
    {
    }
}

/// <summary>
/// An error answered by subs.ro, or an empty or unreadable answer.
/// </summary>
public sealed class SubsRoApiException : Exception
{
    public SubsRoApiException(string message) : base(message)
    {
    }

    /// <summary>
    /// The HTTP code when this failure is an error response from subs.ro; null
    /// for errors with no associated HTTP status (empty or unreadable answer).
    /// </summary>
    public HttpStatusCode? StatusCode { get; init; }
}

/// <summary>
/// Thin client for the public subs.ro API v1.0. Every request sends the
/// X-Subs-Api-Key header; a search with no results returns an empty list.
/// </summary>
public sealed class SubsRoClient
{
    /// <summary>Observability: called before every network request.</summary>
    public Action<string>? BeforeRequest { get; set; }

    /// <summary>Called on 429 with the wait the server asked for, if any.</summary>
    public Action<TimeSpan?>? RateLimited { get; set; }

    public const string DefaultBaseUrl = "https://api.subs.ro/v1.0";

    /// <summary>Base URL in use.</summary>
    public static string BaseUrl { get; internal set; } = Environment.GetEnvironmentVariable("ROSUB_SUBSRO_URL") ?? DefaultBaseUrl;

    /// <summary>
    /// Numbers sent as strings are accepted, so "12" and 12 both read into integer fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private readonly HttpClient _http;

    public SubsRoClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // A caller-supplied client keeps its own User-Agent; the plugin one is added only when
        // none is set.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
        {
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Rosub", "1.0"));
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("(Jellyfin plugin)"));
        }
    }

    /// <summary>
    /// Searches by the given field. The value and the language are escaped
    /// into the URL.
    /// </summary>
    public async Task<List<SubsRoItem>> SearchAsync(
        string apiKey, string field, string value, string language, CancellationToken cancellationToken)
    {
        var url = $"{BaseUrl}/search/{field}/{Uri.EscapeDataString(value)}"
            + $"?language={Uri.EscapeDataString(language)}";
        var response = await GetJsonAsync<SearchResponse>(
            apiKey, url, "search " + field + " " + value, cancellationToken).ConfigureAwait(false);
        // A missing items array becomes an empty list, never null.
        return response.Items ?? new List<SubsRoItem>();
    }

    /// <summary>
    /// Current quota of the key.
    /// </summary>
    public async Task<SubsRoQuota> GetQuotaAsync(string apiKey, CancellationToken cancellationToken)
    {
        var response = await GetJsonAsync<QuotaResponse>(apiKey, BaseUrl + "/quota", "quota", cancellationToken).ConfigureAwait(false);
        // A successful response without a quota block is still reported as an API error, with the
        // server message when present.
        return response.Quota ?? throw new SubsRoApiException(L.T("Răspuns fără cotă: ", "Response without quota: ") + (response.Message ?? L.T("necunoscut", "unknown")));
    }

    /// <summary>
    /// Downloads the archive of a subtitle. The body is read with a 10 MB cap
    /// (<see cref="ReadCappedAsync" />); an oversized or empty archive is an error.
    /// </summary>
    public async Task<byte[]> DownloadAsync(string apiKey, int subtitleId, CancellationToken cancellationToken)
    {
        BeforeRequest?.Invoke("download " + subtitleId);
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/subtitle/{subtitleId}/download");
        request.Headers.Add("X-Subs-Api-Key", apiKey);
        // Only headers are awaited, so the body can be streamed through the size cap instead of
        // being buffered whole.
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var body = await ReadCappedAsync(response.Content, SubtitleArchive.MaxDownloadBytes, cancellationToken).ConfigureAwait(false);
        // Null from the capped reader means the archive exceeded 10 MB, either by its stated
        // length or while reading.
        if (body is null)
        {
            throw new SubsRoApiException(L.T($"Arhiva {subtitleId} depășește 10 MB.", $"Archive {subtitleId} is larger than 10 MB."));
        }

        if (body.Length == 0)
        {
            throw new SubsRoApiException(L.T($"Arhiva {subtitleId} e goală.", $"Archive {subtitleId} is empty."));
        }

        return body;
    }

    /// <summary>
    /// Body with a client-side limit: returns null at once if Content-Length
    /// already exceeds <paramref name="max"/>, and otherwise returns null as soon
    /// as the bytes read exceed it, so a body without a stated length cannot
    /// force unbounded memory either.
    /// </summary>
    public static async Task<byte[]?> ReadCappedAsync(
        HttpContent content, long max, CancellationToken cancellationToken)
    {
        // A stated length is checked first so an oversized body is rejected without reading it; a
        // missing length falls through to the counting loop.
        if (content.Headers.ContentLength is { } contentLength && contentLength > max)
        {
            return null;
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var memory = new MemoryStream();
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
            .ConfigureAwait(false)) > 0)
        {
            total += read;
            // The check runs before writing, so memory never holds more than max bytes; a body of
            // exactly max bytes is accepted.
            if (total > max)
            {
                return null;
            }

            memory.Write(buffer, 0, read);
        }

        return memory.ToArray();
    }

    private async Task<T> GetJsonAsync<T>(
        string apiKey, string url, string what, CancellationToken cancellationToken)
    {
        BeforeRequest?.Invoke(what);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-Subs-Api-Key", apiKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Unlike downloads, JSON answers are read whole without a cap.
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Literal JSON null deserialises to null and is reported as an empty response.
            return JsonSerializer.Deserialize<T>(body, Json)
                ?? throw new SubsRoApiException(L.T("Răspuns gol de la subs.ro.", "Empty response from subs.ro."));
        }
        catch (JsonException error)
        {
            // An unexpected envelope becomes an ordinary API error
            throw new SubsRoApiException(L.T("Răspuns neașteptat de la subs.ro: ", "Unexpected response from subs.ro: ") + error.Message);
        }
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Retry-After may be a delay or an absolute date; a date is turned into a delay from
            // now and can be negative if already past. Without the header the callback receives
            // null.
            TimeSpan? wait = response.Headers.RetryAfter?.Delta
                ?? (response.Headers.RetryAfter?.Date is { } date
                    ? date - DateTimeOffset.UtcNow
                    : null);
            // The callback runs before the throw, so observers learn the wait even though every
            // 429 is surfaced as an exhausted quota.
            RateLimited?.Invoke(wait);
            throw new QuotaExceededException(L.T("subs.ro a răspuns 429: cota zilnică e epuizată.", "subs.ro answered 429: the daily quota is exhausted."));
        }

        string message;
        // The error body may be missing or not JSON; any parse failure just drops the server
        // message.
        try
        {
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A "message" that is not a string makes GetString throw, which is also caught and
            // leaves the message empty.
            message = document.RootElement.TryGetProperty("message", out var element)
                ? element.GetString() ?? string.Empty
                : string.Empty;
        }
        catch
        {
            message = string.Empty;
        }

        var why = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => L.T("Cheia API subs.ro nu e acceptată", "The subs.ro API key is not accepted"),
            HttpStatusCode.NotFound => L.T("subs.ro: nu există", "subs.ro: not found"),
            _ => L.T("subs.ro a răspuns ", "subs.ro answered ") + (int)response.StatusCode,
        };
        // StatusCode is set only here; errors from empty or malformed bodies leave it null.
        throw new SubsRoApiException(
            (string.IsNullOrEmpty(message) ? why + "." : why + ": " + message)
            ) { StatusCode = response.StatusCode };
    }

    // Wire format of the envelopes

    private sealed class SearchResponse
    {
        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("count")]
        public int? Count { get; set; }

        [JsonPropertyName("items")]
        public List<SubsRoItem>? Items { get; set; }
    }

    private sealed class QuotaResponse
    {
        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("quota")]
        public SubsRoQuota? Quota { get; set; }
    }
}
