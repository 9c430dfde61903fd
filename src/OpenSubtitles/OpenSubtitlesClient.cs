/*
 * Talks to the OpenSubtitles REST API to search subtitles, log in for a bearer token and fetch
 * subtitle files. Search, login and the first download step all go through one private send
 * routine. It spaces requests at least 250 ms apart, adds the API key, the optional token and JSON
 * headers, and turns 429, 301/302 and other failure statuses into exceptions before the body is
 * deserialized into private response types. A successful login may move BaseUrl to a validated
 * host from its reply, so later calls in the same instance go there. A download asks the API for a
 * link, then fetches the file from that link without API headers, with a 10 MB limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Rosub.Localization;
using Rosub.SubsRo;

namespace Rosub.OpenSubtitles
{
    /// <summary>
    /// Client minim pentru OpenSubtitles REST API v1: căutare, login, descărcare.
    /// Cheia API merge în antetul „Api-Key”; după login se primește un token Bearer
    /// folosit la descărcarea subtitrărilor. Parametrii din query sunt trimiși sortați.
    /// </summary>
    public sealed class OpenSubtitlesClient
    {
        /// <summary>
        /// Used when the ROSUB_OPENSUBTITLES_URL environment variable is not set.
        /// </summary>
        public const string DefaultBaseUrl = "https://api.opensubtitles.com/api/v1";
        /// <summary>
        /// Sent on API calls and on the file fetch from the download link.
        /// </summary>
        private const string UserAgent = "Rosub v1.0";

        /// <summary>
        /// Shared by every request of this instance, including the file fetch, which skips
        /// SendAsync.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Time of the last API call, used for the 250 ms spacing; starting at MinValue means the
        /// first call never waits.
        /// </summary>
        private DateTimeOffset _lastRequest = DateTimeOffset.MinValue;

        /// <summary>
        /// Read once, when the instance is created; LoginAsync can overwrite it later.
        /// </summary>
        public string BaseUrl { get; set; } = Environment.GetEnvironmentVariable("ROSUB_OPENSUBTITLES_URL") ?? DefaultBaseUrl;

        /// <summary>
        /// Dacă „base_url” întors la login e folosit ca bază nouă (doar după validarea din SafeBaseUrl).
        /// </summary>
        public bool TrustLoginBaseUrl { get; set; } = true;

        /// <summary>
        /// Redirects are switched off only on the client built here; an HttpClient passed in keeps
        /// its own redirect and timeout settings.
        /// </summary>
        public OpenSubtitlesClient(HttpClient http = null)
        {
            // Fără AutoRedirect: redirect-urile sunt raportate ca eroare în SendAsync.
            _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };
        }
        /// <summary>
        /// Validează base_url-ul cerut de OpenSubtitles la login: https strict, pe portul implicit,
        /// fără user-info, cale sau query, și exact pe domeniul opensubtitles.com sau un subdomeniu.
        /// Întoarce baza canonică (https://&lt;host&gt;/api/v1). `null` dacă URL-ul nu e de încredere.
        /// </summary>
        public static string SafeBaseUrl(string baseUrl)
        {
            // Null, empty or blank input has nothing to validate and is rejected at once.
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;

            string input = baseUrl.Trim();
            // A bare host gets an https scheme, so a reply carrying only a host name can still
            // pass the checks below.
            if (!input.Contains("://", StringComparison.Ordinal)) input = "https://" + input;

            // Any path other than "/" is rejected, including one that already ends in /api/v1; the
            // canonical path is always rebuilt below.
            if (!Uri.TryCreate(input, UriKind.Absolute, out Uri uri)
                || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort
                || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath.Trim('/').Length > 0 || !string.IsNullOrEmpty(uri.Query)) return null;
            // Lowercased so the suffix check cannot be dodged with capital letters.
            string host = uri.Host.ToLowerInvariant();
            // The leading dot in the suffix matters: a subdomain of opensubtitles.com passes,
            // while a host that merely ends in the same letters without the dot is refused.
            if (host != "opensubtitles.com" && !host.EndsWith(".opensubtitles.com", StringComparison.Ordinal)) return null;

            // Only scheme and host survive; whatever the input held, the result is always https,
            // that host and /api/v1.
            return "https://" + host + "/api/v1";
        }

        /// <summary>
        /// Apelat înainte de fiecare descărcare, cu o scurtă descriere a ei.
        /// </summary>
        public Action<string> BeforeDownload { get; set; }

        /// <summary>
        /// Drops pairs whose value is null or empty, sorts the rest by key with ordinal comparison,
        /// then escapes each key and lowercased value. Example: query=Matrix, languages=ro and
        /// year="" give "languages=ro&amp;query=matrix". Ordinal order puts uppercase keys before
        /// lowercase ones.
        /// </summary>
        public static string BuildQuery(IEnumerable<KeyValuePair<string, string>> parameters)
            => string.Join("&", parameters
                .Where(p => !string.IsNullOrEmpty(p.Value)) // doar parametrii cu valoare
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value.ToLowerInvariant())));

        /// <summary>
        /// The token is optional; when it is null or empty, SendAsync sends no Authorization
        /// header.
        /// </summary>
        public async Task<List<OsSubtitle>> SearchAsync(string apiKey, string token,
            IEnumerable<KeyValuePair<string, string>> parameters, CancellationToken cancellationToken)
        {
            // Uses the current BaseUrl, which may already have been changed by a login.
            string url = BaseUrl + "/subtitles?" + BuildQuery(parameters);
            // Dacă avem token de la login, îl punem și la căutare.
            using HttpResponseMessage response = await SendAsync(HttpMethod.Get, url, apiKey, token, null, cancellationToken).ConfigureAwait(false);
            // The whole body is read as a string before deserializing; a JSON error or a literal
            // null body becomes a SubsRoApiException.
            SearchResponse result = Deserialize<SearchResponse>(await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false));
            var list = new List<OsSubtitle>();
            // A missing "data" array gives an empty result, not an error.
            foreach (SearchEntry entry in result.Data ?? new List<SearchEntry>())
            {
                // Entries without attributes are skipped.
                Attributes a = entry.Attributes;
                if (a == null) continue;
                // Only the first file of each entry is kept; entries with no files are skipped,
                // since without a file id nothing can be downloaded.
                FileInfo file = a.Files?.FirstOrDefault();
                if (file == null) continue;
                // The id falls back to subtitle_id, then to an empty string. Nullable flags become
                // true only when explicitly true, and missing counts or fps become 0.
                list.Add(new OsSubtitle
                {
                    Id = entry.Id ?? a.SubtitleId ?? string.Empty,
                    FileId = file.FileId,
                    FileName = file.FileName,
                    Release = a.Release,
                    Language = a.Language,
                    HashMatch = a.MoviehashMatch == true,
                    DownloadCount = a.DownloadCount ?? 0,
                    HearingImpaired = a.HearingImpaired == true,
                    AiTranslated = a.AiTranslated == true,
                    MachineTranslated = a.MachineTranslated == true,
                    FromTrusted = a.FromTrusted == true,
                    Fps = a.Fps ?? 0,
                    UploadDate = a.UploadDate,
                    Uploader = a.Uploader?.Name,
                    FeatureType = a.FeatureDetails?.FeatureType,
                    Title = a.FeatureDetails?.Title,
                    Year = a.FeatureDetails?.Year,
                    Season = a.FeatureDetails?.SeasonNumber,
                    Episode = a.FeatureDetails?.EpisodeNumber,
                });
            }
            // The list may be empty, and it keeps the order of the API reply.
            return list;
        }

        /// <summary>
        /// Returns the bearer token that SearchAsync and DownloadAsync take as a parameter; no
        /// token is stored in the instance.
        /// </summary>
        public async Task<string> LoginAsync(string apiKey, string username, string password, CancellationToken cancellationToken)
        {
            // The anonymous type's property names become the JSON keys "username" and "password".
            string body = JsonSerializer.Serialize(new { username, password });
            using HttpResponseMessage response = await SendAsync(HttpMethod.Post, BaseUrl + "/login", apiKey, null, body, cancellationToken).ConfigureAwait(false);
            LoginResponse result = Deserialize<LoginResponse>(await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false));
            // A successful status with no token is still a failure; the server's message is
            // appended when it has one.
            if (string.IsNullOrEmpty(result.Token))
                throw new SubsRoApiException(L.T("OpenSubtitles: autentificarea nu a întors token", "OpenSubtitles: login returned no token") + (result.Message != null ? " (" + result.Message + ")" : string.Empty));
            // BaseUrl changes only when trust is enabled and the reply's base_url passes
            // SafeBaseUrl; otherwise the current base is kept.
            if (TrustLoginBaseUrl && SafeBaseUrl(result.BaseUrl) is string safeBaseUrl)
                BaseUrl = safeBaseUrl;
            return result.Token;
        }

        /// <summary>
        /// Makes two HTTP requests: a POST to the API that counts against the quota and returns a
        /// link, then a GET of that link.
        /// </summary>
        public async Task<OsDownload> DownloadAsync(string apiKey, string token, int fileId, CancellationToken cancellationToken)
        {
            // Runs before any request is sent, so it also runs for downloads that then fail.
            BeforeDownload?.Invoke("download " + fileId);
            // Serialized as {"file_id":123} for fileId 123.
            string body = JsonSerializer.Serialize(new { file_id = fileId });
            using HttpResponseMessage response = await SendAsync(HttpMethod.Post, BaseUrl + "/download", apiKey, token, body, cancellationToken).ConfigureAwait(false);
            DownloadResponse result = Deserialize<DownloadResponse>(await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false));
            if (string.IsNullOrEmpty(result.Link))
                throw new SubsRoApiException(L.T("OpenSubtitles: fără link de descărcare", "OpenSubtitles: no download link") + (result.Message != null ? " (" + result.Message + ")" : string.Empty));

            // Linkul e pre-semnat: se descarcă direct, fără antetele API.
            using var fileRequest = new HttpRequestMessage(HttpMethod.Get, result.Link);
            // Only the user agent is added; no Api-Key or Authorization header goes with this
            // request.
            fileRequest.Headers.UserAgent.ParseAdd(UserAgent);
            using HttpResponseMessage fileResponse = await _http.SendAsync(fileRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // This request skips SendAsync, so it has no 250 ms spacing, and any non-success
            // status, redirects included, ends in a bare status code message.
            if (!fileResponse.IsSuccessStatusCode)
                throw new SubsRoApiException(L.T("OpenSubtitles: descărcarea fișierului a răspuns ", "OpenSubtitles: the file download answered ") + ((int)fileResponse.StatusCode));
            // ResponseHeadersRead lets the body be read in capped form; a null result is reported
            // as larger than the limit of 10,485,760 bytes.
            byte[] data = await SubsRoClient.ReadCappedAsync(fileResponse.Content, 10L * 1024 * 1024, cancellationToken).ConfigureAwait(false)
                ?? throw new SubsRoApiException(L.T("OpenSubtitles: fișierul depășește 10 MB", "OpenSubtitles: the file is larger than 10 MB"));
            // An empty body counts as a failed download.
            if (data.Length == 0) throw new SubsRoApiException(L.T("OpenSubtitles: fișier gol", "OpenSubtitles: empty file"));
            // Remaining and ResetAt are passed through from the API reply and may be null.
            return new OsDownload { Data = data, FileName = result.FileName, Remaining = result.Remaining, ResetAt = result.ResetTimeUtc };
        }

        /// <summary>
        /// Returns a successful response that the caller must dispose; every failure path disposes
        /// the response before throwing.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, string apiKey, string token, string jsonBody, CancellationToken cancellationToken)
        {
            // Example: if the last call was 100 ms ago, this waits 150 ms; if it was 300 ms ago,
            // the wait is negative and is skipped.
            TimeSpan wait = _lastRequest + TimeSpan.FromMilliseconds(250) - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
            // Stamped before sending, so the gap is measured between request starts, not from when
            // a response arrives.
            _lastRequest = DateTimeOffset.UtcNow;

            using var request = new HttpRequestMessage(method, url);
            // The API key goes on every call here, login included.
            request.Headers.Add("Api-Key", apiKey);
            request.Headers.UserAgent.ParseAdd(UserAgent);
            // JSON is asked for because every reply is parsed as JSON.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // A null body means a GET with no content; search passes null, login and download pass
            // JSON.
            if (jsonBody != null)
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // 429 is checked first and raised as a quota error without reading the body.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                response.Dispose();
                throw new QuotaExceededException(L.T("OpenSubtitles a răspuns 429 (prea multe cereri sau cota epuizată).", "OpenSubtitles answered 429 (too many requests or quota exhausted)."));
            }
            // Only 301 and 302 are reported as redirects, with their target; other 3xx codes fall
            // through to the generic failure path below.
            if ((int)response.StatusCode is 301 or 302)
            {
                string redirectTarget = response.Headers.Location?.ToString();
                response.Dispose();
                throw new SubsRoApiException(L.T("OpenSubtitles: redirect (parametri nesortați?) către ", "OpenSubtitles: redirect (unsorted parameters?) to ") + redirectTarget);
            }
            // The body is read before disposing, because the error detail comes from it.
            if (!response.IsSuccessStatusCode)
            {
                string body = await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false);
                response.Dispose();
                // StatusCode stays readable after Dispose, so it is still used here and below.
                string prefix = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => L.T("OpenSubtitles: cheia API sau contul nu sunt acceptate", "OpenSubtitles: the API key or account is not accepted"),
                    HttpStatusCode.NotAcceptable => L.T("OpenSubtitles: cota de descărcări e epuizată", "OpenSubtitles: the download quota is exhausted"),
                    _ => L.T("OpenSubtitles a răspuns ", "OpenSubtitles answered ") + ((int)response.StatusCode),
                };
                // Stays empty when the body is not JSON or holds neither field.
                string detail = string.Empty;
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(body);
                    // "message" wins over "errors"; a non-string message makes GetString throw,
                    // and the catch below swallows that the same way as a parse error.
                    if (doc.RootElement.TryGetProperty("message", out JsonElement m)) detail = m.GetString() ?? string.Empty;
                    else if (doc.RootElement.TryGetProperty("errors", out JsonElement e) && e.ValueKind == JsonValueKind.Array)
                        detail = string.Join(", ", e.EnumerateArray().Select(x => x.ToString()));
                }
                catch { }
                // 406 is raised as a quota error, like 429, and carries no status code.
                if (response.StatusCode == HttpStatusCode.NotAcceptable)
                    throw new QuotaExceededException(prefix + (detail.Length > 0 ? ": " + detail : "."));
                // All other failures, including 401 and 403, carry the status code so callers can
                // tell them apart.
                throw new SubsRoApiException(detail.Length > 0 ? prefix + ": " + detail : prefix + ".")
                {
                    StatusCode = response.StatusCode,
                };
            }
            return response;
        }

        /// <summary>
        /// Reads the full body as a string with no size limit.
        /// </summary>
        private static async Task<string> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
            => await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// Case-insensitive names and numbers written as strings are accepted, so a reply such as
        /// "file_id":"123" still reads as 123.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        /// <summary>
        /// A literal null body throws the empty-response error; any JsonException is wrapped with
        /// its message. The SubsRoApiException from the null case is not a JsonException, so it
        /// passes through the catch unchanged.
        /// </summary>
        private static T Deserialize<T>(string body)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(body, Json)
                    ?? throw new SubsRoApiException(L.T("OpenSubtitles: răspuns gol.", "OpenSubtitles: empty response."));
            }
            catch (JsonException e)
            {
                throw new SubsRoApiException(L.T("OpenSubtitles: răspuns neașteptat: ", "OpenSubtitles: unexpected response: ") + e.Message);
            }
        }

        /// <summary>
        /// The root of a search reply; only "data" is used.
        /// </summary>
        private sealed class SearchResponse
        {
            [JsonPropertyName("total_count")] public int? TotalCount { get; set; }
            [JsonPropertyName("data")] public List<SearchEntry> Data { get; set; }
        }

        /// <summary>
        /// One search hit; its id takes precedence over the subtitle_id in its attributes.
        /// </summary>
        private sealed class SearchEntry
        {
            [JsonPropertyName("id")] public string Id { get; set; }
            [JsonPropertyName("attributes")] public Attributes Attributes { get; set; }
        }

        /// <summary>
        /// The per-subtitle fields; nullable types let absent values be told apart from false or 0.
        /// </summary>
        private sealed class Attributes
        {
            [JsonPropertyName("subtitle_id")] public string SubtitleId { get; set; }
            [JsonPropertyName("language")] public string Language { get; set; }
            [JsonPropertyName("download_count")] public int? DownloadCount { get; set; }
            [JsonPropertyName("hearing_impaired")] public bool? HearingImpaired { get; set; }
            [JsonPropertyName("fps")] public double? Fps { get; set; }
            [JsonPropertyName("from_trusted")] public bool? FromTrusted { get; set; }
            [JsonPropertyName("upload_date")] public DateTimeOffset? UploadDate { get; set; }
            [JsonPropertyName("ai_translated")] public bool? AiTranslated { get; set; }
            [JsonPropertyName("machine_translated")] public bool? MachineTranslated { get; set; }
            [JsonPropertyName("release")] public string Release { get; set; }
            [JsonPropertyName("moviehash_match")] public bool? MoviehashMatch { get; set; }
            [JsonPropertyName("uploader")] public UploaderInfo Uploader { get; set; }
            [JsonPropertyName("feature_details")] public FeatureDetails FeatureDetails { get; set; }
            [JsonPropertyName("files")] public List<FileInfo> Files { get; set; }
        }

        private sealed class UploaderInfo
        {
            [JsonPropertyName("name")] public string Name { get; set; }
        }

        private sealed class FeatureDetails
        {
            [JsonPropertyName("feature_type")] public string FeatureType { get; set; }
            [JsonPropertyName("title")] public string Title { get; set; }
            [JsonPropertyName("year")] public int? Year { get; set; }
            [JsonPropertyName("season_number")] public int? SeasonNumber { get; set; }
            [JsonPropertyName("episode_number")] public int? EpisodeNumber { get; set; }
        }

        /// <summary>
        /// One downloadable file; file_id is a plain int, so a missing value reads as 0.
        /// </summary>
        private sealed class FileInfo
        {
            [JsonPropertyName("file_id")] public int FileId { get; set; }
            [JsonPropertyName("file_name")] public string FileName { get; set; }
        }

        /// <summary>
        /// The login reply; base_url is only a candidate and is checked by SafeBaseUrl before use.
        /// </summary>
        private sealed class LoginResponse
        {
            [JsonPropertyName("token")] public string Token { get; set; }
            [JsonPropertyName("base_url")] public string BaseUrl { get; set; }
            [JsonPropertyName("message")] public string Message { get; set; }
        }

        /// <summary>
        /// The download reply; the link is a direct file address, and message is used only in the
        /// error text when the link is missing.
        /// </summary>
        private sealed class DownloadResponse
        {
            [JsonPropertyName("link")] public string Link { get; set; }
            [JsonPropertyName("file_name")] public string FileName { get; set; }
            [JsonPropertyName("requests")] public int? Requests { get; set; }
            [JsonPropertyName("remaining")] public int? Remaining { get; set; }
            [JsonPropertyName("message")] public string Message { get; set; }
            [JsonPropertyName("reset_time_utc")] public DateTimeOffset? ResetTimeUtc { get; set; }
        }
    }
}
