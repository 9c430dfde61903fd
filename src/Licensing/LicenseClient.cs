using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MediaBrowser.Common.Updates;
using MediaBrowser.Model.Updates;
using Rosub.Localization;

namespace Rosub.Licensing;

/// <summary>
/// Clientul serverului de licențe. Fiecare acțiune e un singur POST JSON la {baseUrl}/license/{acțiune}
/// cu cheia, id-ul serverului, produsul și versiunea plugin-ului; răspunsul actualizează starea, care se
/// salvează în license.json din folderul de date.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>Fără o verificare reușită atâta timp, licența trece în Limited ("offline").</summary>
    private static readonly TimeSpan OfflineLimit = TimeSpan.FromDays(30);

    private readonly string _path;
    private readonly string _baseUrl;
    private readonly HttpClient _http;

    /// <summary>One action at a time, so a periodic check never interleaves with one started by hand.</summary>
    private readonly SemaphoreSlim _busy = new(1, 1);

    public LicenseClient(string dataFolder, string serverId, string? baseUrl = null)
    {
        _path = Path.Combine(dataFolder, "license.json");
        _baseUrl = (baseUrl ?? LicenseConfig.BaseUrl).TrimEnd('/');
        ServerId = serverId;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Rosub", LicenseConfig.PluginVersion));
        State = LicenseState.Load(_path);
    }

    public LicenseState State { get; private set; }

    public string ServerId { get; }

    /// <summary>Instalează pachetele de update și rollback; îl dă LicenseEntryPoint.</summary>
    internal IInstallationManager? Installer { get; set; }

    /// <summary>Eroarea ultimei acțiuni ("refused", "failed" sau "none"); null după una reușită.</summary>
    public string? ActionError { get; private set; }

    public LicenseMode Mode => Evaluate(out _);

    /// <summary>"expired" sau "offline" când Mode e Limited; altfel null.</summary>
    public string? LimitedCause
    {
        get
        {
            Evaluate(out var cause);
            return cause;
        }
    }

    public bool AllowsFull => Mode is LicenseMode.Trial or LicenseMode.Active or LicenseMode.PastDue;

    public bool IsLocked => Mode == LicenseMode.Locked;

    /// <summary>Modul licenței din stare și ora curentă; vezi LicenseMode.</summary>
    internal LicenseMode Evaluate(out string? cause)
    {
        cause = null;
        var state = State;
        var now = DateTimeOffset.UtcNow;
        if (string.IsNullOrEmpty(state.LicenseKey))
        {
            return string.IsNullOrEmpty(state.CheckoutUrl) && string.IsNullOrEmpty(state.ClaimToken)
                ? LicenseMode.None
                : LicenseMode.Pending;
        }

        if (state.LockedRunning == LicenseConfig.PluginVersion)
        {
            return LicenseMode.Locked;
        }

        // Only what the server last said counts: a key with no licence data, or with any other
        // status (expired, refused, revoked...), is limited.
        var status = Text(state.License?["status"]);
        var mode = state.ExpiresAt > now && status == "trial" ? LicenseMode.Trial
            : state.ExpiresAt > now && status == "active" ? LicenseMode.Active
            : state.GraceUntil > now && status is "trial" or "active" or "past_due" ? LicenseMode.PastDue
            : LicenseMode.Limited;
        if (mode == LicenseMode.Limited)
        {
            cause = "expired";
        }
        else if (state.LastCheckOkAt is not { } ok || now - ok > OfflineLimit)
        {
            cause = "offline";
            mode = LicenseMode.Limited;
        }

        return mode;
    }

    /// <summary>Cere o perioadă de probă; întoarce răspunsul serverului cu "http" adăugat.</summary>
    public Task<JsonObject> StartTrialAsync(string email, string plan, string product, string locale) =>
        StartFlowAsync("trial", new JsonObject
        {
            ["email"] = email,
            ["plan"] = plan,
            ["product"] = product,
            ["locale"] = locale,
        });

    /// <summary>Începe o plată; întoarce răspunsul serverului cu "http" adăugat.</summary>
    public Task<JsonObject> StartCheckoutAsync(string email, string kind, string product, string? currentKey, string locale) =>
        StartFlowAsync("checkout", new JsonObject
        {
            ["email"] = email,
            ["kind"] = kind,
            ["product"] = product,
            ["key"] = currentKey,
            ["locale"] = locale,
        });

    /// <summary>Activează cheia pe acest server; cheia se păstrează doar dacă serverul o acceptă.</summary>
    public Task<string> ActivateAsync(string key) => ExclusiveAsync(async () =>
    {
        key = (key ?? string.Empty).Trim();
        return key.Length == 0
            ? Nothing(L.T("Introdu cheia de licență.", "Enter the licence key."))
            : await VerifyAsync("activate", key, "activated").ConfigureAwait(false);
    });

    /// <summary>
    /// Verifică cheia la server; fără cheie, dar cu o plată sau un trial în așteptare, încearcă să ridice cheia.
    /// </summary>
    public Task<string> ManualCheckAsync() => ExclusiveAsync(async () =>
    {
        if (!string.IsNullOrEmpty(State.LicenseKey))
        {
            return await VerifyAsync("check", State.LicenseKey, "checked").ConfigureAwait(false);
        }

        return string.IsNullOrEmpty(State.ClaimToken)
            ? Nothing(L.T("Nu există nicio cheie de verificat.", "There is no key to check."))
            : await ClaimCoreAsync().ConfigureAwait(false);
    });

    /// <summary>Eliberează cheia de pe acest server; după accept, datele licenței se șterg aici.</summary>
    public Task<string> DeactivateAsync() => ExclusiveAsync(async () =>
    {
        if (string.IsNullOrEmpty(State.LicenseKey))
        {
            return Nothing(L.T("Nu există nicio cheie activă.", "There is no active key."));
        }

        var answer = await PostAsync("deactivate", new JsonObject()).ConfigureAwait(false);
        if (Rejected(answer) is { } word)
        {
            return word;
        }

        ClearLicense();
        return "deactivated";
    });

    /// <summary>Ridică cheia după plată sau după confirmarea trial-ului.</summary>
    public Task<string> ClaimAsync() => ExclusiveAsync(ClaimCoreAsync);

    /// <summary>Instalează ultima versiune, dacă serverul o permite.</summary>
    public Task<string> UpdateAsync() => ExclusiveAsync(() => InstallAsync("update", "updated"));

    /// <summary>Revine la versiunea acoperită de licență, dacă serverul o permite.</summary>
    public Task<string> RollbackAsync() => ExclusiveAsync(() => InstallAsync("rollback", "rolledback"));

    /// <summary>Uită cheia și datele licenței de pe acest server, fără să întrebe serverul.</summary>
    public void Forget()
    {
        _busy.Wait();
        try
        {
            ActionError = null;
            ClearLicense();
        }
        finally
        {
            _busy.Release();
        }
    }

    private Task<JsonObject> StartFlowAsync(string action, JsonObject request) => ExclusiveAsync(async () =>
    {
        var answer = await PostAsync(action, request).ConfigureAwait(false);
        var result = answer.Body;
        result["http"] = answer.Http;
        if (answer.Failure != null)
        {
            result["status"] = "error";
            result["message"] = answer.Failure;
        }

        if (Rejected(answer) == null)
        {
            // A new flow replaces whatever was pending before.
            State.CheckoutUrl = Text(result["checkout_url"]);
            State.ClaimToken = Text(result["claim_token"]);
            State.LastError = null;
            Save();
        }

        return result;
    });

    private async Task<string> ClaimCoreAsync()
    {
        if (string.IsNullOrEmpty(State.ClaimToken))
        {
            return Nothing(L.T("Nu așteaptă nicio plată și nicio perioadă de probă.", "No payment or trial is waiting."));
        }

        var answer = await PostAsync("claim", new JsonObject { ["claim_token"] = State.ClaimToken }).ConfigureAwait(false);
        if (answer.Refused)
        {
            // The server no longer knows this token: nothing is pending any more.
            State.CheckoutUrl = null;
            State.ClaimToken = null;
        }

        if (Rejected(answer) is { } word)
        {
            return word;
        }

        var key = Text(answer.Body["key"]);
        if (string.IsNullOrEmpty(key))
        {
            return Nothing(Text(answer.Body["message"])
                ?? L.T("Plata sau perioada de probă nu e confirmată încă.", "The payment or the trial is not confirmed yet."));
        }

        Accept(key, answer.Body);
        return "claimed";
    }

    private async Task<string> VerifyAsync(string action, string key, string done)
    {
        var answer = await PostAsync(action, new JsonObject { ["key"] = key }).ConfigureAwait(false);
        State.LastCheckAt = DateTimeOffset.UtcNow;
        if (answer.Refused && action == "check")
        {
            // The server disowns the stored key: its licence data no longer holds.
            ApplyLicense(answer.Body["license"] as JsonObject ?? new JsonObject { ["status"] = "refused" });
        }

        if (Rejected(answer) is { } word)
        {
            return word;
        }

        Accept(key, answer.Body);
        return done;
    }

    private async Task<string> InstallAsync(string action, string done)
    {
        if (string.IsNullOrEmpty(State.LicenseKey))
        {
            return Nothing(L.T("Fără cheie de licență nu se descarcă nicio versiune.", "Without a licence key no version is downloaded."));
        }

        var answer = await PostAsync(action, new JsonObject()).ConfigureAwait(false);
        if (Rejected(answer) is { } word)
        {
            return word;
        }

        var package = answer.Body["package"] as JsonObject;
        var url = Text(package?["url"]);
        if (url == null || !Version.TryParse(Text(package?["version"]), out var version))
        {
            return Fail("refused", Text(answer.Body["message"])
                ?? L.T("Serverul de licențe nu a dat niciun pachet.", "The licence server gave no package."));
        }

        var installer = Installer;
        if (installer == null)
        {
            return Fail("failed", L.T("Instalarea pachetelor nu e disponibilă.", "Package installation is not available."));
        }

        try
        {
            await installer.InstallPackage(new InstallationInfo
            {
                Id = Plugin.PluginId,
                Name = Plugin.Instance?.Name ?? "Rosub",
                Version = version,
                SourceUrl = url,
                Checksum = Text(package?["checksum"]) ?? string.Empty,
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return Fail("failed", L.T("Instalarea a eșuat: ", "The installation failed: ") + ex.Message);
        }

        State.LastError = null;
        Save();
        return done;
    }

    /// <summary>Păstrează cheia acceptată de server și ce a spus serverul despre ea.</summary>
    private void Accept(string key, JsonObject body)
    {
        State.LicenseKey = key;
        State.CheckoutUrl = null;
        State.ClaimToken = null;
        // An answer without licence data leaves no status, so the key alone opens nothing.
        ApplyLicense(body["license"] as JsonObject ?? new JsonObject());
        var latest = body["latest"] as JsonObject;
        State.LatestVersion = Text(latest?["version"]);
        State.LatestDownloadAllowed = Flag(latest?["download_allowed"]);
        State.LatestReason = Text(latest?["reason"]);
        State.LockedRunning = Text(body["locked_running"]);
        var rollback = body["rollback"] as JsonObject;
        State.RollbackVersion = Text(rollback?["version"]);
        State.RollbackAllowed = Flag(rollback?["allowed"]);
        State.RollbackUrl = Text(rollback?["url"]);
        State.UpgradeUrl = Text(body["upgrade_url"]);
        State.LastCheckAt = State.LastCheckOkAt = DateTimeOffset.UtcNow;
        State.LastError = null;
        Save();
    }

    private void ApplyLicense(JsonObject license)
    {
        State.License = (JsonObject)license.DeepClone();
        State.Kind = Text(license["kind"]);
        State.Products = license["products"] is JsonArray products
            ? products.Select(Text).OfType<string>().ToArray()
            : Array.Empty<string>();
        State.ExpiresAt = Date(license["expires_at"]);
        State.GraceUntil = Date(license["grace_until"]);
        State.UpdatesUntil = Date(license["updates_until"]);
    }

    private void ClearLicense()
    {
        State = new LicenseState { AutoSendLogs = State.AutoSendLogs, LastLogUploadAt = State.LastLogUploadAt };
        Save();
    }

    /// <summary>
    /// "failed" when the server gave no usable answer, "refused" when it said no; null when accepted.
    /// </summary>
    private string? Rejected(Answer answer) =>
        answer.Failure != null ? Fail("failed", answer.Failure)
        : answer.Refused ? Fail("refused", Text(answer.Body["message"])
            ?? L.T("Serverul de licențe a refuzat cererea.", "The licence server refused the request."))
        : null;

    private string Fail(string word, string error)
    {
        ActionError = error;
        State.LastError = error;
        Save();
        return word;
    }

    private string Nothing(string error)
    {
        ActionError = error;
        return "none";
    }

    private async Task<T> ExclusiveAsync<T>(Func<Task<T>> action)
    {
        await _busy.WaitAsync().ConfigureAwait(false);
        try
        {
            ActionError = null;
            return await action().ConfigureAwait(false);
        }
        finally
        {
            _busy.Release();
        }
    }

    private async Task<Answer> PostAsync(string action, JsonObject body)
    {
        if (!body.ContainsKey("key"))
        {
            body["key"] = State.LicenseKey;
        }

        if (!body.ContainsKey("product"))
        {
            body["product"] = LicenseConfig.Product;
        }

        body["server_id"] = ServerId;
        body["version"] = LicenseConfig.PluginVersion;
        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(_baseUrl + "/license/" + action, content).ConfigureAwait(false);
            var http = (int)response.StatusCode;
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonObject? answer = null;
            try
            {
                answer = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                // not JSON: handled below as an unusable answer
            }

            if (answer == null || http >= 500)
            {
                return new Answer(answer ?? new JsonObject(), http,
                    L.T($"Serverul de licențe a răspuns {http} fără un răspuns valid.", $"The licence server answered {http} without a valid answer."), false);
            }

            return new Answer(answer, http, null, http >= 400 || Text(answer["status"]) is "refused" or "error");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new Answer(new JsonObject(), 0,
                L.T("Serverul de licențe nu poate fi contactat: ", "The licence server cannot be reached: ") + ex.Message, false);
        }
    }

    private void Save() => State.Save(_path);

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static bool Flag(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    private static DateTimeOffset? Date(JsonNode? node) =>
        DateTimeOffset.TryParse(Text(node), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : null;

    /// <summary>The server's JSON body and HTTP status; Failure when it gave no usable answer.</summary>
    private sealed record Answer(JsonObject Body, int Http, string? Failure, bool Refused);
}
