using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rosub.SubsRo;

namespace Rosub.Core;

/// <summary>Starea unui element din bibliotecă, salvată în JSON.</summary>
public sealed class ItemRecord
{
    public string Id { get; set; } = string.Empty;
    public Guid InternalId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    /// <summary>Starea procesării (de ex. NoIds, Deferred).</summary>
    public string Status { get; set; } = string.Empty;
    public DateTimeOffset LastAttempt { get; set; }
    public int Attempts { get; set; }
    public string? Detail { get; set; }
    /// <summary>Momentul de la care se poate reîncerca.</summary>
    public DateTimeOffset? NextAttempt { get; set; }
    public string Language { get; set; } = "ro";
    public string? SubtitleFile { get; set; }
    public int? SubtitleId { get; set; }
    public string? Source { get; set; }
    public bool Provisional { get; set; }
    public string? DownloadMessage { get; set; }
    public string? MatchLevel { get; set; }
    public long VideoSize { get; set; }
    public string? SubtitleHash { get; set; }
    public string? RecheckKind { get; set; }
    public bool Priority { get; set; }
    public bool ForAi { get; set; }
}

/// <summary>O subtitrare produsă de plugin, legată de fișierul video.</summary>
public sealed class ProducedSubtitle
{
    public string ItemId { get; set; } = string.Empty;
    public string VideoPath { get; set; } = string.Empty;
    public long VideoSize { get; set; }
}

public sealed class JournalEntry
{
    public DateTimeOffset When { get; set; }
    public string ItemId { get; set; }
    public string Name { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Shared state of the plugin, persisted as one JSON file; every mutation and serialization takes
/// Lock so the timer and request threads see a consistent view.
/// </summary>
public sealed class RosubState
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Excluded from JSON so the lock object is never serialized or replaced on load.
    /// </summary>
    [JsonIgnore] public object Lock { get; } = new();

    private readonly object _saveLock = new();

    public Dictionary<string, ItemRecord> Items { get; set; } = new();
    public List<JournalEntry> Journal { get; set; } = new();
    public Dictionary<string, ProducedSubtitle> Produced { get; set; } = new();
    public string? QuotaDay { get; set; }
    public int RequestsToday { get; set; }
    public SubsRoQuota? ServerQuota { get; set; }
    public DateTimeOffset? ServerQuotaAt { get; set; }
    public DateTimeOffset? RateLimitedUntil { get; set; }

    // OpenSubtitles — stare persistată: contorul zilnic, cota rămasă, tokenul și baseUrl-ul.
    public string? OsDay { get; set; }
    public int OsDownloadsToday { get; set; }
    public int? OsRemaining { get; set; }
    public DateTimeOffset? OsResetAt { get; set; }
    public string? OsToken { get; set; }
    public DateTimeOffset? OsTokenAt { get; set; }
    public string? OsBaseUrl { get; set; }

    // Backfill: data ultimei rulări și rezumatul ei.
    public DateTimeOffset? LastBackfill { get; set; }
    public string? LastBackfillSummary { get; set; }

    public const int MaxJournal = 1000;

    /// <summary>
    /// Any read or parse failure, or a file that deserializes to null, yields a fresh empty state
    /// rather than an exception, so a corrupt file silently resets all counters and history.
    /// </summary>
    public static RosubState Load(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
            {
                var state = JsonSerializer.Deserialize<RosubState>(System.IO.File.ReadAllText(path), Json);
                if (state != null) return state;
            }
        }
        catch { /* stare coruptă: pornim curat */ }

        return new RosubState();
    }

    /// <summary>
    /// Serializes under the lock but writes the file outside it, so slow disk I/O never blocks
    /// other threads; saves themselves run one at a time, so an older snapshot never overwrites a
    /// newer one.
    /// </summary>
    public void Save(string path)
    {
        lock (_saveLock)
        {
            string json;
            lock (Lock)
            {
                // Trims to exactly MaxJournal before saving; Log lets the journal grow to MaxJournal +
                // 100 in between.
                if (Journal.Count > MaxJournal)
                    Journal.RemoveRange(0, Journal.Count - MaxJournal);
                json = JsonSerializer.Serialize(this, Json);
            }

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Writing to a sibling temp file and then moving it over the target means a crash
            // mid-write leaves the previous state file intact.
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, json);
            System.IO.File.Move(tmp, path, overwrite: true);
        }
    }

    public void Log(string kind, string? itemId, string? name, string message)
    {
        lock (Lock)
        {
            Journal.Add(new JournalEntry { When = DateTimeOffset.Now, Kind = kind, ItemId = itemId, Name = name, Message = message });

            // Tăierea nu se face la fiecare intrare: jurnalul poate crește până la 1100,
            // apoi revine la 1000.
            if (Journal.Count > MaxJournal + 100)
                Journal.RemoveRange(0, Journal.Count - MaxJournal);
        }
    }

    /// <summary>Contorul zilnic: data de ieri se inițializează singură; refuză peste buget.</summary>
    public bool TryConsumeRequest(int budget, out string? reason)
    {
        lock (Lock)
        {
            var day = DateTime.Now.ToString("yyyy-MM-dd");
            // A new local date resets the counter and clears any 429 block from the previous day,
            // even if its end time had not yet passed.
            if (QuotaDay != day) { QuotaDay = day; RequestsToday = 0; RateLimitedUntil = null; }
            if (RateLimitedUntil.HasValue && RateLimitedUntil.Value > DateTimeOffset.Now)
            {
                reason = Localization.L.T("subs.ro a răspuns 429 (cota epuizată) până la ", "subs.ro answered 429 (quota exhausted) until ") + RateLimitedUntil.Value.ToLocalTime().ToString("HH:mm");
                return false;
            }

            // Budget is inclusive of zero: with budget 0 every request is refused; with budget 100
            // the 101st call of the day is refused.
            if (RequestsToday >= budget)
            {
                reason = Localization.L.T($"bugetul zilnic de {budget} cereri e consumat", $"the daily budget of {budget} requests is used up");
                return false;
            }

            // Counted before the HTTP call is made, so a failed request still uses up a unit of
            // the budget.
            RequestsToday++;
            reason = null;
            return true;
        }
    }

    /// <summary>Poarta OpenSubtitles: o descărcare consumă o unitate; refuză peste bugetul zilnic
    /// ori peste cota reală (remaining<=0 cu resetul în viitor). Contorul se reinițializează la
    /// schimbarea datei locale.</summary>
    public bool TryConsumeOpenSubtitles(int budget, out string? reason)
    {
        lock (Lock)
        {
            var day = DateTime.Now.ToString("yyyy-MM-dd");
            if (OsDay != day) { OsDay = day; OsDownloadsToday = 0; }
            // Only blocks when the server reported no remaining downloads and the reset is still
            // in the future; a null OsRemaining or a past reset lets the local budget decide.
            if (OsRemaining is <= 0 && OsResetAt.HasValue && OsResetAt.Value > DateTimeOffset.Now)
            {
                reason = Localization.L.T("cota de descărcări OpenSubtitles e epuizată până la ", "the OpenSubtitles download quota is exhausted until ") + OsResetAt.Value.ToLocalTime().ToString("dd.MM HH:mm");
                return false;
            }

            if (OsDownloadsToday >= budget)
            {
                reason = Localization.L.T($"bugetul zilnic de {budget} descărcări OpenSubtitles e consumat", $"the daily budget of {budget} OpenSubtitles downloads is used up");
                return false;
            }

            OsDownloadsToday++;
            reason = null;
            return true;
        }
    }

    public (string Day, int Used) QuotaToday()
    {
        lock (Lock)
        {
            var day = DateTime.Now.ToString("yyyy-MM-dd");
            // A stale QuotaDay reports zero used without resetting the stored counter, so this
            // read never mutates state.
            return QuotaDay == day ? (day, RequestsToday) : (day, 0);
        }
    }
}
