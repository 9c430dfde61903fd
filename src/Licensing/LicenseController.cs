/*
 * Exposes the plugin's licence operations as HTTP endpoints under the Rosub route, limited by the
 * RequiresElevation authorization policy. Each endpoint gets the shared LicenseClient from
 * LicenseGate and forwards the request to one client method. Trial and checkout return the
 * backend's JSON, reshaped by Flow into a LicenseFlowResult with errors listed per field. Every
 * other endpoint returns a LicenseStatusDto snapshot that Status builds from the client's state
 * after the action, tagged with the string the action returned. A missing request body is replaced
 * by a default-constructed instance.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Rosub.Licensing;

/// <summary>
/// Endpoint-urile de licență ale plugin-ului, accesibile doar administratorilor.
/// </summary>
[ApiController]
[Route("Rosub")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LicenseController : ControllerBase
{
    /// <summary>
    /// The client is looked up on every access and not cached, so endpoints pick it up as soon as
    /// LicenseGate has one. Until then, every endpoint fails with this localized
    /// InvalidOperationException.
    /// </summary>
    private static LicenseClient Client => LicenseGate.Client
        ?? throw new InvalidOperationException(Rosub.Localization.L.T("Licențierea nu a pornit încă.", "Licensing has not started yet."));

    /// <summary>
    /// Builds the snapshot with no last action, so ActionError is always null for a plain status
    /// read.
    /// </summary>
    [HttpGet("License/Status")]
    public object GetLicenseStatus([FromQuery] GetLicenseStatus? request)
    {
        request ??= new GetLicenseStatus();
        return Status();
    }

    /// <summary>
    /// Trims the email and normalizes the plan product through JellyfinProduct. Plan and locale
    /// pass through unchanged, and Flow reshapes the backend reply.
    /// </summary>
    [HttpPost("License/Trial")]
    public async Task<object> PostLicenseTrial([FromBody] PostLicenseTrial? request)
    {
        request ??= new PostLicenseTrial();
        var result = await Client.StartTrialAsync(request.Email.Trim(), request.Plan, JellyfinProduct(request.PlanProduct), request.Locale);
        return Flow(result);
    }

    /// <summary>
    /// Works like the trial, but also passes the licence key currently held in client state to
    /// StartCheckoutAsync.
    /// </summary>
    [HttpPost("License/Checkout")]
    public async Task<object> PostLicenseCheckout([FromBody] PostLicenseCheckout? request)
    {
        request ??= new PostLicenseCheckout();
        var result = await Client.StartCheckoutAsync(request.Email.Trim(), request.Kind, JellyfinProduct(request.Product),
            Client.State.LicenseKey, request.Locale);
        return Flow(result);
    }

    /// <summary>
    /// Passes the key exactly as sent, without trimming, and the string the client returns becomes
    /// LastAction in the snapshot.
    /// </summary>
    [HttpPost("License/Activate")]
    public async Task<object> PostLicenseActivate([FromBody] PostLicenseActivate? request)
    {
        request ??= new PostLicenseActivate();
        var state = await Client.ActivateAsync(request.Key);
        return Status(state);
    }

    /// <summary>
    /// Check, Deactivate, Claim, Rollback and Update share one shape: await the client action, then
    /// report a fresh snapshot tagged with the string it returned.
    /// </summary>
    [HttpPost("License/Check")]
    public async Task<object> PostLicenseCheck([FromBody] PostLicenseCheck? request)
    {
        request ??= new PostLicenseCheck();
        var state = await Client.ManualCheckAsync();
        return Status(state);
    }

    [HttpPost("License/Deactivate")]
    public async Task<object> PostLicenseDeactivate([FromBody] PostLicenseDeactivate? request)
    {
        request ??= new PostLicenseDeactivate();
        var state = await Client.DeactivateAsync();
        return Status(state);
    }

    [HttpPost("License/Claim")]
    public async Task<object> PostLicenseClaim([FromBody] PostLicenseClaim? request)
    {
        request ??= new PostLicenseClaim();
        var state = await Client.ClaimAsync();
        return Status(state);
    }

    [HttpPost("License/Rollback")]
    public async Task<object> PostLicenseRollback([FromBody] PostLicenseRollback? request)
    {
        request ??= new PostLicenseRollback();
        var state = await Client.RollbackAsync();
        return Status(state);
    }

    [HttpPost("License/Update")]
    public async Task<object> PostLicenseUpdate([FromBody] PostLicenseUpdate? request)
    {
        request ??= new PostLicenseUpdate();
        var state = await Client.UpdateAsync();
        return Status(state);
    }

    /// <summary>
    /// Forget is synchronous and returns nothing, so the snapshot is tagged with the fixed value
    /// forgotten, for which ActionError is never copied.
    /// </summary>
    [HttpPost("License/Forget")]
    public object PostLicenseForget([FromBody] PostLicenseForget? request)
    {
        request ??= new PostLicenseForget();
        Client.Forget();
        return Status("forgotten");
    }

    /// <summary>Transformă răspunsul backend-ului într-un rezultat pentru dialog, cu erorile pe câmpuri.</summary>
    private static LicenseFlowResult Flow(JsonObject result)
    {
        // Each entry under errors maps a field name to its messages. An array gives one string per
        // element, with null elements as empty strings; any other value gives a single string from
        // its text.
        var errors = new Dictionary<string, string[]>();
        if (result["errors"] is JsonObject errObj)
        {
            foreach (var kv in errObj)
            {
                errors[kv.Key] = kv.Value is JsonArray arr ? arr.Select(x => (string?)x ?? string.Empty).ToArray() : new[] { kv.Value?.ToString() ?? string.Empty };
            }
        }

        // With no status from the backend, an http value of 201 counts as pending, and anything
        // else, including a missing http, counts as error. Errors stays null instead of being an
        // empty dictionary.
        return new LicenseFlowResult
        {
            Status = (string?)result["status"] ?? ((int?)result["http"] == 201 ? "pending" : "error"),
            CheckoutUrl = (string?)result["checkout_url"],
            Message = (string?)result["message"],
            Errors = errors.Count > 0 ? errors : null,
        };
    }

    /// <summary>
    /// Reads client, state and mode once and copies them into the DTO. Product, PluginVersion,
    /// AccountUrl and PricingUrl are never assigned here and keep their defaults.
    /// </summary>
    private static LicenseStatusDto Status(string? lastAction = null)
    {
        var client = Client;
        var state = client.State;
        var mode = client.Mode;
        // The mask keeps the first nine and the last five characters: ABCDEFGHIJKLMNOPQRST becomes
        // ABCDEFGHI…PQRST. A null or empty key gives null.
        var key = state.LicenseKey;
        // UpdateAvailable needs both values to parse as System.Version and the latest to be
        // strictly greater. The comparison goes field by field, so 1.2.10 beats 1.2.9, and a value
        // that does not parse gives false. RollbackAllowed is also true when the client is locked
        // and a rollback URL is stored. ActionError is copied only when the last action was
        // refused, failed or none. AutoUpdate is null while LicenseEntryPoint.Instance is unset.
        return new LicenseStatusDto
        {
            Mode = mode.ToString(),
            AllowsFull = client.AllowsFull,
            Reason = LicenseGate.Reason,
            Cause = client.LimitedCause,
            ServerId = client.ServerId,
            KeyMasked = string.IsNullOrEmpty(key) ? null : key[..Math.Min(9, key.Length)] + "…" + key[^5..],
            Kind = state.Kind,
            Status = (string?)state.License?["status"],
            Products = state.Products,
            ExpiresAt = state.ExpiresAt,
            GraceUntil = state.GraceUntil,
            UpdatesUntil = state.UpdatesUntil,
            LastCheckAt = state.LastCheckAt,
            LastCheckOkAt = state.LastCheckOkAt,
            LastError = state.LastError,
            CheckoutUrl = state.CheckoutUrl,
            ClaimPending = !string.IsNullOrEmpty(state.ClaimToken),
            LatestVersion = state.LatestVersion,
            UpdateAvailable = state.LatestVersion != null
                && Version.TryParse(state.LatestVersion, out var latest)
                && Version.TryParse(LicenseConfig.PluginVersion, out var current)
                && latest > current,
            LatestDownloadAllowed = state.LatestDownloadAllowed,
            LockedRunning = state.LockedRunning,
            RollbackVersion = state.RollbackVersion,
            RollbackAllowed = state.RollbackAllowed || (client.IsLocked && state.RollbackUrl != null),
            LatestReason = state.LatestReason,
            ActionError = (lastAction is "refused" or "failed" or "none") ? client.ActionError : null,
            AutoUpdate = LicenseEntryPoint.Instance?.AutoUpdate,
            UpgradeUrl = state.UpgradeUrl,
            LastAction = lastAction,
            AutoSendLogs = state.AutoSendLogs,
            LastLogUploadAt = state.LastLogUploadAt,
        };
    }

    /// <summary>
    /// Blank input falls back to jf-rosub. Other input is trimmed, lower-cased and prefixed with
    /// jf- unless it already starts with it, so ' Bundle ' gives jf-bundle and JF-Rosub gives
    /// jf-rosub.
    /// </summary>
    private static string JellyfinProduct(string product)
    {
        var value = string.IsNullOrWhiteSpace(product) ? "jf-rosub" : product.Trim().ToLowerInvariant();
        return value.StartsWith("jf-", StringComparison.Ordinal) ? value : "jf-" + value;
    }
}

/// <summary>Payload-urile dialogului: status + diagnosticul licenței + rollback + logs.</summary>
public sealed class LicenseStatusDto
{
    public string Mode { get; set; } = string.Empty;
    public bool AllowsFull { get; set; }
    public string Reason { get; set; } = string.Empty;
    /// <summary>Why the licence mode is limited, if it is.</summary>
    public string? Cause { get; set; }
    public string Product { get; set; } = "jf-rosub";
    public string PluginVersion { get; set; } = LicenseConfig.PluginVersion;
    public string ServerId { get; set; } = string.Empty;
    public string? KeyMasked { get; set; }
    public string? Kind { get; set; }
    public string? Status { get; set; }
    public string[] Products { get; set; } = Array.Empty<string>();
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? GraceUntil { get; set; }
    public DateTimeOffset? UpdatesUntil { get; set; }
    public DateTimeOffset? LastCheckAt { get; set; }
    public DateTimeOffset? LastCheckOkAt { get; set; }
    public string? LastError { get; set; }
    public string AccountUrl { get; set; } = "https://vendor.example/account";
    public string PricingUrl { get; set; } = "https://vendor.example/pricing";
    public string? CheckoutUrl { get; set; }
    /// <summary>A claim token is pending.</summary>
    public bool ClaimPending { get; set; }
    public string? LatestVersion { get; set; }
    /// <summary>The latest version is strictly above the installed plugin version.</summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>Whether the latest version may be downloaded.</summary>
    public bool LatestDownloadAllowed { get; set; }

    public string? LockedRunning { get; set; }
    public string? RollbackVersion { get; set; }
    public bool RollbackAllowed { get; set; }
    public string? LatestReason { get; set; }
    public string? ActionError { get; set; }
    /// <summary>Null while the plugin instance is not ready yet.</summary>
    public bool? AutoUpdate { get; set; }
    public string? UpgradeUrl { get; set; }
    /// <summary>
    /// Holds the string returned by the action endpoint, forgotten after Forget, or null after a
    /// status read.
    /// </summary>
    public string? LastAction { get; set; }
    /// <summary>Whether logs are sent automatically (opt-in).</summary>
    public bool AutoSendLogs { get; set; }
    public DateTimeOffset? LastLogUploadAt { get; set; }
}

/// <summary>Rezultatul unui flux de trial sau checkout, în forma backend-ului.</summary>
public sealed class LicenseFlowResult
{
    public string Status { get; set; } = string.Empty;
    public string? CheckoutUrl { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Null rather than empty when the backend reported no field errors.
    /// </summary>
    public Dictionary<string, string[]>? Errors { get; set; }
}

/// <summary>Bodies for the privileged licence endpoints.</summary>
public sealed class GetLicenseStatus { }
/// <summary>
/// Omitted properties default to a monthly plan for jf-bundle in English; an omitted email reaches
/// the client as an empty string.
/// </summary>
public sealed class PostLicenseTrial
{
    public string Email { get; set; } = string.Empty;
    public string Plan { get; set; } = "monthly";
    public string PlanProduct { get; set; } = "jf-bundle";
    public string Locale { get; set; } = "en";
}
/// <summary>
/// StartCheckoutAsync receives Kind where the trial passes Plan, and Product also goes through
/// JellyfinProduct.
/// </summary>
public sealed class PostLicenseCheckout
{
    public string Email { get; set; } = string.Empty;
    public string Kind { get; set; } = "monthly";
    public string Product { get; set; } = "jf-rosub";
    public string Locale { get; set; } = "en";
}
public sealed class PostLicenseActivate { public string Key { get; set; } = string.Empty; }
/// <summary>
/// Empty bodies give each action endpoint its own bound type; any content sent in them is not read.
/// </summary>
public sealed class PostLicenseCheck { }
public sealed class PostLicenseDeactivate { }
public sealed class PostLicenseClaim { }
public sealed class PostLicenseRollback { }
public sealed class PostLicenseUpdate { }
public sealed class PostLicenseForget { }
