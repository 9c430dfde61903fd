/*
 * Exposes the plugin's admin HTTP endpoints, all gated by the elevation policy. Read endpoints
 * (status, journal, tracked items, missing counts) take snapshots of the running engine's shared
 * state under its lock. Action endpoints (run, process pending, retry) check the license first and
 * then hand work to the engine or the auto-downloader. Most endpoints reach the engine through one
 * accessor that throws when it is not running, and the action endpoints reply with the same status
 * snapshot.
 */
using MediaBrowser.Common.Api;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rosub.Core;
using Rosub.Licensing;
using Rosub.Localization;
using Rosub.SubsRo;

namespace Rosub.Api;

/// <summary>Rute admin (verbele le declară atributele [HttpGet]/[HttpPost] pe metode):
/// /Rosub/Status, /Rosub/Items, /Rosub/Missing, /Rosub/Run.</summary>
[ApiController]
[Route("Rosub")]
[Authorize(Policy = Policies.RequiresElevation)]
public sealed class RosubController : ControllerBase
{
    /// <summary>
    /// Shared by every request, since the field is static: it caches the last missing-subtitle
    /// counts for five minutes, and a retry resets it to null so the next read recomputes them.
    /// </summary>
    private static MissingCounts? _missing;

    private readonly ILibraryManager _library;

    public RosubController(ILibraryManager library)
    {
        _library = library;
    }

    /// <summary>
    /// Every endpoint that touches the engine fails with this exception while RosubEngine.Instance
    /// is null, instead of dereferencing null.
    /// </summary>
    private static RosubEngine Engine =>
        RosubEngine.Instance ?? throw new InvalidOperationException(L.T("Rosub nu e pornit.", "Rosub is not running."));

    private static PluginConfiguration Config => Plugin.Instance.Configuration;

    [HttpGet("Status")]
    public object GetStatus([FromQuery] GetStatus request) => BuildStatus();

    [HttpGet("Journal")]
    public object GetJournal([FromQuery] GetJournal request)
    {
        // If the request object is null, a default one is used, so Limit falls back to 300.
        request ??= new GetJournal();
        lock (Engine.State.Lock)
        {
            // Returns the journal in reverse order, capped by Limit clamped to 1..1000. For
            // example, Limit=0 gives one entry and Limit=5000 gives 1000. ToList runs inside the
            // lock, so the list is built before other code can change the journal.
            return Engine.State.Journal.AsEnumerable().Reverse().Take(Math.Clamp(request.Limit, 1, 1000)).ToList();
        }
    }

    [HttpGet("Items")]
    public object GetItems([FromQuery] GetItems request)
    {
        request ??= new GetItems();
        lock (Engine.State.Lock)
        {
            // A null or empty Status returns every item, and otherwise the match ignores case.
            // Items are sorted by LastAttempt, newest first, then cut to Limit clamped to 1..5000
            // (default 500).
            return Engine.State.Items.Values
                .Where(i => string.IsNullOrEmpty(request.Status) || string.Equals(i.Status, request.Status, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.LastAttempt)
                .Take(Math.Clamp(request.Limit, 1, 5000))
                .ToList();
        }
    }

    [HttpGet("Missing")]
    public object GetMissing([FromQuery] GetMissing request)
    {
        var cached = _missing;
        // A cached result younger than five minutes is returned as is, which skips the full
        // library scan in FindMissingAny.
        if (cached is not null && DateTimeOffset.Now - cached.ComputedAt < TimeSpan.FromMinutes(5))
        {
            return cached;
        }

        // Only Movie and Episode items are counted, so any other item types returned here add to
        // neither total.
        var missing = Engine.FindMissingAny();
        cached = new MissingCounts
        {
            Movies = missing.Count(i => i is MediaBrowser.Controller.Entities.Movies.Movie),
            Episodes = missing.Count(i => i is MediaBrowser.Controller.Entities.TV.Episode),
            ComputedAt = DateTimeOffset.Now,
        };
        // The new counts replace the cache even if another request refreshed it in the meantime.
        _missing = cached;
        return cached;
    }

    [HttpPost("TestKey")]
    public async Task<object> PostTestKey([FromBody] PostTestKey request)
    {
        request ??= new PostTestKey();
        // A blank or whitespace key in the body falls back to the stored ApiKey secret, so the
        // saved key can be tested without resending it.
        var key = string.IsNullOrWhiteSpace(request.ApiKey)
            ? Plugin.Secret("ApiKey")
            : request.ApiKey;
        // The key is trimmed before the emptiness check, so a stored key made only of spaces is
        // rejected here as missing.
        key = key.Trim();
        if (string.IsNullOrEmpty(key))
        {
            throw new ArgumentException(L.T("Cheia API lipsește.", "The API key is missing."));
        }

        // cheia e valabilă dacă subs.ro o acceptă
        return await Engine.CheckQuotaAsync(key, CancellationToken.None).ConfigureAwait(false);
    }

    [HttpPost("Run")]
    public object PostRun([FromBody] PostRun request)
    {
        // The license is checked before any work starts, and if it fails the request goes no
        // further.
        LicenseGate.Require();
        // A backfill starts only when BackfillProgress is null. The task is not awaited, so the
        // status returned just below may not show the new run yet.
        if (Engine.BackfillProgress is null)
        {
            _ = Task.Run(() => Engine.RunBackfillAsync(null, CancellationToken.None));
        }

        return BuildStatus();
    }

    /// <summary>
    /// Pornește acum procesarea elementelor amânate și întoarce statusul.
    /// </summary>
    [HttpPost("ProcessPending")]
    public object PostProcessPending([FromBody] PostProcessPending request)
    {
        LicenseGate.Require();
        // If no AutoDownloader instance exists, nothing is triggered and only the status is
        // returned.
        Rosub.Auto.AutoDownloader.Instance?.ProcessPendingNow();
        return BuildStatus();
    }

    /// <summary>
    /// Caută din nou subtitrarea pentru un element, imediat, fără să aștepte ciclul automat.
    /// </summary>
    [HttpPost("Retry/{Id}")]
    public async Task<object> PostRetry([FromRoute] string id, [FromBody] PostRetry request)
    {
        request ??= new PostRetry();
        // The id from the route overwrites any Id sent in the body.
        request.Id = id;
        LicenseGate.Require();
        if (!Guid.TryParse(request.Id, out var guid))
        {
            throw new ArgumentException(L.T("Id invalid: ", "Invalid id: ") + request.Id);
        }

        var item = _library.GetItemById(guid) ?? throw new ArgumentException(L.T("Elementul nu există.", "The item does not exist."));
        // The cached missing counts are cleared so they reflect this item's new state on the next
        // read.
        _missing = null;
        return await Engine.ProcessAsync(item, true, CancellationToken.None, false, null, false).ConfigureAwait(false);
    }

    private static RosubStatus BuildStatus()
    {
        var engine = Engine;
        // QuotaToday is read before the lock is taken, and its day is later compared with OsDay.
        var (day, used) = engine.State.QuotaToday();

        // All counters are read under one lock, so they come from a single consistent view of
        // Items.
        lock (engine.State.Lock)
        {
            return new RosubStatus
            {
                ApiKeySet = !string.IsNullOrWhiteSpace(Plugin.Secret("ApiKey")),
                QuotaDay = day,
                RequestsToday = used,
                DailyBudget = Config.DailyRequestBudget,
                ServerQuota = engine.State.ServerQuota,
                ServerQuotaAt = engine.State.ServerQuotaAt,
                RateLimitedUntil = engine.State.RateLimitedUntil,
                Pending = Auto.AutoDownloader.Instance?.PendingCount ?? 0,
                PriorityWaiting = engine.State.Items.Values.Count(i => i.Priority),
                ReserveForNew = Config.ReserveForNew,

                Running = engine.Running,
                BackfillProgress = engine.BackfillProgress,
                LastBackfill = engine.State.LastBackfill,
                LastBackfillSummary = engine.State.LastBackfillSummary,

                Downloaded = engine.State.Items.Values.Count(i => i.Status == "Downloaded"),
                Tracked = engine.State.Items.Count,
                Provisional = engine.State.Items.Values.Count(i => i.Provisional),
                Upgradable = engine.State.Items.Values.Count(i => i.RecheckKind == "upgrade"),
                Verified = engine.State.Items.Values.Count(i => i.MatchLevel == "Verified"),

                OpenSubtitlesEnabled = Config.OpenSubtitlesEnabled && !string.IsNullOrWhiteSpace(Plugin.Secret("OpenSubtitlesApiKey")),
                OsDownloadsToday = engine.State.OsDay == day ? engine.State.OsDownloadsToday : 0,
                OsBudget = Config.OpenSubtitlesDailyBudget,
                OsRemaining = engine.State.OsRemaining,
                OsResetAt = engine.State.OsResetAt,
            };
        }
    }
}

/// <summary>
/// GetStatus, GetJournal, GetItems, GetMissing, PostTestKey, PostRun, PostProcessPending and
/// PostRetry are the request shapes bound from the query string, the body or the route. The empty
/// ones only give the endpoints a parameter type.
/// </summary>
public sealed class GetStatus
{
}

public sealed class GetJournal
{
    /// <summary>
    /// Default journal page size, used when the query omits Limit. It is clamped to 1..1000 by
    /// GetJournal.
    /// </summary>
    public int Limit { get; set; } = 300;
}

public sealed class GetItems
{
    public string? Status { get; set; }

    /// <summary>
    /// Default item count, used when the query omits Limit. It is clamped to 1..5000 by GetItems.
    /// </summary>
    public int Limit { get; set; } = 500;
}

public sealed class GetMissing
{
}

public sealed class PostTestKey
{
    public string? ApiKey { get; set; }
}

public sealed class PostRun
{
}

public sealed class PostProcessPending
{
}

public sealed class PostRetry
{
    /// <summary>
    /// Always set from the route by PostRetry before it is parsed as a Guid.
    /// </summary>
    public string Id { get; set; } = string.Empty;
}

/// <summary>
/// The snapshot returned by Status, Run and ProcessPending.
/// </summary>
public sealed class RosubStatus
{
    public bool ApiKeySet { get; set; }

    public string? QuotaDay { get; set; }

    public int RequestsToday { get; set; }

    public int DailyBudget { get; set; }

    // --- limita subs.ro, așa cum o știe SERVERUL (sursa adevărului; nu a noastră) ---
    public SubsRoQuota? ServerQuota { get; set; }

    public DateTimeOffset? ServerQuotaAt { get; set; }

    // pauză după limitarea de rată de la subs.ro (null = nu suntem în pauză)
    public DateTimeOffset? RateLimitedUntil { get; set; }

    // elemente amânate care așteaptă în coada descărcării automate
    public int Pending { get; set; }

    // elemente marcate prioritare
    public int PriorityWaiting { get; set; }

    public int ReserveForNew { get; set; }

    public bool Running { get; set; }

    /// <summary>
    /// Null when no backfill is in progress, and PostRun uses that null to decide whether to start
    /// one.
    /// </summary>
    public double? BackfillProgress { get; set; }

    public DateTimeOffset? LastBackfill { get; set; }

    public string? LastBackfillSummary { get; set; }

    public int Downloaded { get; set; }

    public int Tracked { get; set; }

    public int Provisional { get; set; }

    public int Upgradable { get; set; }

    public int Verified { get; set; }

    // backup OpenSubtitles
    public bool OpenSubtitlesEnabled { get; set; }

    /// <summary>
    /// Reported as 0 when OsDay differs from the current quota day. For example, with OsDay "day A"
    /// and QuotaDay "day B", the stored count is from an earlier day and is shown as 0.
    /// </summary>
    public int OsDownloadsToday { get; set; }

    public int OsBudget { get; set; }

    public int? OsRemaining { get; set; }

    public DateTimeOffset? OsResetAt { get; set; }
}

public sealed class MissingCounts
{
    public int Movies { get; set; }

    public int Episodes { get; set; }

    public DateTimeOffset ComputedAt { get; set; }
}
