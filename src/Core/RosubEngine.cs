/*
 * Finds, downloads and writes subtitles next to movie and episode files, and records the outcome
 * of every search in a persisted state. ProcessAsync is the single entry: it takes a one-slot
 * semaphore, sets the per-request budgets and runs ProcessCoreAsync for each target language.
 * ProcessCoreAsync runs a human-translation phase and then an AI-translation phase through
 * TrySourcesAsync, which tries subs.ro (Romanian only) before OpenSubtitles. Every candidate file
 * passes TryAcceptAndWrite (size, duration and sync checks) before WriteSubtitle puts it on disk,
 * and FinishDownloaded indexes its content hash in State.Produced. All records live in State and
 * are guarded by State.Lock; RunBackfillAsync drives the nightly passes over the same path.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using Microsoft.Extensions.Logging;
using Rosub.Archive;
using Rosub.Localization;
using Rosub.Licensing;
using Rosub.Matching;
using Rosub.Integration;
using Rosub.SubsRo;
using Rosub.Sync;
using Rosub.OpenSubtitles;

namespace Rosub.Core
{
    /// <summary>
    /// Owns the two network clients, the budget hooks wired to them, the on-disk caches under the
    /// state folder and the persisted RosubState; the constructor must finish before any search,
    /// because it installs the hooks and publishes Instance.
    /// </summary>
    public sealed class RosubEngine
    {
        /// <summary>
        /// Used only by IsRomanian, which lowercases its input first, so a subs.ro result tagged
        /// "RON" or "Rum" is accepted like "ro".
        /// </summary>
        private static readonly string[] RomanianCodes = new[] { "ro", "rum", "ron" };

        // identifică un traducător care e AI: ori literele A.I./AI (laolaltă sau desfăcute), ori un model
        // cunoscut, scris fie singur, fie în numele proiectului (ex. „Translated by Gemini 3.0 Pro”)
        private static readonly Regex AiTranslatorRx = new(
            @"(^|[^A-Za-z])A\.?I\.?([^A-Za-z]|$)", RegexOptions.Compiled);
        /// <summary>
        /// Unlike the translator pattern above, this one is case-insensitive; it is applied to both
        /// the translator and the description, and besides model names it matches Romanian and
        /// English phrases for machine translation such as "tradus automat" or "machine
        /// translated".
        /// </summary>
        private static readonly Regex AiModelRx = new(
            @"\b(gemini|gpt|chatgpt|claude|deepl|llama|mistral|copilot|whisper|deepseek)\b|tradus[aă]?\s+automat|traducere\s+automat|machine\s+translat|ai\s+translat",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private readonly ILibraryManager _library;
        private readonly ILibraryMonitor _monitor;
        private readonly IProviderManager _providers;
        private readonly MediaBrowser.Model.IO.IFileSystem _fileSystem;
        private readonly MediaBrowser.Controller.MediaEncoding.IMediaEncoder? _encoder;
        private readonly MediaBrowser.Model.Activity.IActivityManager? _activity;
        private readonly ILogger _logger;
        /// <summary>
        /// Root for state.json and for the search, archives and ref cache folders; every cache path
        /// in this class is built from it.
        /// </summary>
        private readonly string _stateDir;
        private readonly string _stateFile;
        /// <summary>
        /// One slot: only one ProcessAsync runs at a time, and Running reports true while that slot
        /// is taken, because CurrentCount drops to zero.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        // buget efectiv pentru cererea curentă: se poate reduce, printr-o solicitare prioritară,
        // fără să modifice setarea globală
        private int _budgetForCurrent = int.MaxValue;

        // bugetul OpenSubtitles pentru cererea curentă: o solicitare prioritară (comandată de om, ori
        // subtitrare de bază pentru o traducere generată cu AI) nu are limita zilnică impusă
        private int _osBudgetForCurrent = int.MaxValue;

        /// <summary>
        /// Built without arguments; the constructor then attaches BeforeRequest and RateLimited, so
        /// every subs.ro request goes through the daily budget check below.
        /// </summary>
        private readonly SubsRoClient _client = new(null);

        /// <summary>
        /// Its BeforeDownload hook, set in the constructor, charges each OpenSubtitles download
        /// against the local daily budget.
        /// </summary>
        private readonly OpenSubtitlesClient _openSubtitles = new(null);

        /// <summary>
        /// Assigned as the constructor's last step, so it always points at the most recently
        /// constructed engine.
        /// </summary>
        public static RosubEngine? Instance { get; private set; }

        /// <summary>
        /// Order of steps: the cache folders are created, the state is loaded, old records are
        /// marked and hashed, deferred requests are promoted, and only then are the client hooks
        /// installed and the instance published.
        /// </summary>
        public RosubEngine(
            ILibraryManager library,
            ILibraryMonitor monitor,
            IProviderManager providers,
            MediaBrowser.Model.IO.IFileSystem fileSystem,
            ILogger logger,
            string stateDir,
            MediaBrowser.Controller.MediaEncoding.IMediaEncoder? encoder = null,
            MediaBrowser.Model.Activity.IActivityManager? activity = null)
        {
            _library = library;
            _monitor = monitor;
            _providers = providers;
            _fileSystem = fileSystem;
            _encoder = encoder;
            _activity = activity;
            _logger = logger;
            _stateDir = stateDir;
            _stateFile = Path.Combine(stateDir, "state.json");
            // Created up front so SearchOneAsync, OpenSubtitlesSearchAsync, GetArchiveAsync and
            // GetReference can write their cache files without checking for the folder.
            Directory.CreateDirectory(Path.Combine(stateDir, "search"));
            Directory.CreateDirectory(Path.Combine(stateDir, "archives"));
            Directory.CreateDirectory(Path.Combine(stateDir, "ref"));
            State = RosubState.Load(_stateFile);
            // Runs before indexing; the two steps touch different fields of the same Downloaded
            // records (recheck schedule versus hash), so neither depends on the other.
            MarkExistingAiDownloads();
            IndexExistingDownloads();
            // cererile amânate înainte de prima încercare reală trec în capul cozii
            lock (State.Lock)
            {
                // A deferral never counts as an attempt (Deferred passes countAttempt false and
                // undoes the increment), so Attempts == 0 means the record was deferred before any
                // real search; flagging it lets PriorityWaiting put it first in the next backfill.
                foreach (var record in State.Items.Values.Where(r => r.Status == "Deferred" && r.Attempts == 0))
                {
                    record.Priority = true;
                }
            }
            // înainte de fiecare cerere de rețea se verifică bugetul zilnic
            _client.BeforeRequest = what =>
            {
                // Requests labelled "quota" are never limited; all others use the smaller of the
                // global daily budget and the per-request cap. Example: budget 100 and
                // ReserveForNew 20 give a cap of 80 for an ordinary search, while a forced or
                // priority search may use all 100.
                var budget = what == "quota" ? int.MaxValue : Math.Min(Settings.DailyRequestBudget, _budgetForCurrent);
                if (!State.TryConsumeRequest(budget, out var message))
                {
                    // Throwing aborts the network call before it is sent; TrySubsRoAsync catches
                    // this exception and turns it into a Deferred outcome.
                    throw new QuotaExceededException(message);
                }
                _logger.LogDebug("subs.ro {0}", what);
            };
            _client.RateLimited = retryAfter =>
            {
                // limita se resetează la miezul nopții
                DateTimeOffset until;
                // A Retry-After from the server is trusted only when it is positive and shorter
                // than two days; a missing, zero, negative or longer value falls back to five
                // minutes past the next local midnight.
                if (retryAfter is { } wait && wait > TimeSpan.Zero && wait < TimeSpan.FromDays(2))
                {
                    until = DateTimeOffset.Now + wait;
                }
                else
                {
                    // DateTime.Today is local time, so the resulting offset is the server's local
                    // offset and the limit lifts just after local midnight.
                    var tomorrow = DateTime.Today.AddDays(1);
                    until = new DateTimeOffset(tomorrow.AddMinutes(5));
                }
                lock (State.Lock)
                {
                    // Written under the lock because other threads may be reading State when the
                    // server answers 429.
                    State.RateLimitedUntil = until;
                }
                State.Log("quota", null, null, L.T("subs.ro a răspuns 429: nu se mai fac cereri până la ", "subs.ro answered 429: no more requests until ") + until.ToString("dd.MM HH:mm"));
            };
            // aceeași regulă pentru OpenSubtitles: o cerere prioritară nu e oprită de limita zilnică
            _openSubtitles.BeforeDownload = what =>
            {
                // Same pattern as subs.ro: the smaller of the configured daily budget and the
                // per-request cap. Example: a budget of 10 gives ordinary searches a cap of 9,
                // keeping one download for a priority request.
                if (!State.TryConsumeOpenSubtitles(Math.Min(Settings.OpenSubtitlesDailyBudget, _osBudgetForCurrent), out var message))
                {
                    // refuzul bugetului local nu spune nimic despre cota serverului
                    throw new QuotaExceededException(message) { Source = "budget" };
                }
                _logger.LogDebug("OpenSubtitles {0}", what);
            };
            // Published last, so no caller can reach an instance whose hooks are not yet
            // installed.
            Instance = this;
        }

        /// <summary>Descărcările vechi fără hash primesc unul, ca să poată fi recunoscute ca produse de plugin.</summary>
        private void IndexExistingDownloads()
        {
            List<ItemRecord> pending;
            // The candidates are copied under the lock and hashed afterwards, so reading the files
            // does not hold State.Lock.
            lock (State.Lock)
            {
                pending = State.Items.Values
                    .Where(r => r.Status == "Downloaded" && r.SubtitleHash is null && r.SubtitleFile is not null)
                    .ToList();
            }
            foreach (var record in pending)
            {
                try
                {
                    // A record whose subtitle or video is gone is skipped and keeps a null hash,
                    // so it is tried again on the next start.
                    if (!File.Exists(record.SubtitleFile) || !File.Exists(record.Path))
                    {
                        continue;
                    }
                    var hash = HashFile(record.SubtitleFile!);
                    lock (State.Lock)
                    {
                        record.SubtitleHash = hash;
                        record.VideoSize = new FileInfo(record.Path).Length;
                        // Produced maps a content hash to the video it was written for (path and
                        // size); IsStaleOwnSubtitle uses it to recognize the plugin's own files
                        // whatever their name.
                        State.Produced[hash] = new ProducedSubtitle
                        {
                            ItemId = record.Id, VideoPath = record.Path, VideoSize = record.VideoSize
                        };
                    }
                }
                catch (Exception ex)
                {
                    // A failure leaves the record unchanged and only logs at debug level; startup
                    // continues with the next record.
                    _logger.LogDebug("Nu pot indexa {0}: {1}", record.SubtitleFile, ex.Message);
                }
            }
        }

        /// <summary>
        /// Lowercase hex of SHA-256, always 64 characters; the same format as HashBytes, so hashes
        /// from both are interchangeable as Produced keys.
        /// </summary>
        private static string HashFile(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// Same format as HashFile, computed over bytes already in memory.
        /// </summary>
        private static string HashBytes(byte[] data)
        {
            return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }

        /// <summary>Descărcările vechi de la un traducător AI sunt marcate provizorii, cu reverificare programată.</summary>
        private void MarkExistingAiDownloads()
        {
            lock (State.Lock)
            {
                // Only Downloaded, non-provisional records that have a Detail but no
                // DownloadMessage are examined, and each one that is marked gains a
                // DownloadMessage, so a record is never marked twice.
                foreach (var record in State.Items.Values.Where(r => r.Status == "Downloaded" && !r.Provisional && r.DownloadMessage is null && r.Detail is not null))
                {
                    // traducătorul apare între paranteze în mesajul descărcării
                    var translator = Regex.Match(record.Detail!, @"\(([^)]*)\),").Groups[1].Value;
                    // The temporary item carries only the translator, so only the translator
                    // patterns can match; the description test sees an empty string.
                    if (IsAiTranslated(new SubsRoItem { Translator = translator }))
                    {
                        record.Provisional = true;
                        record.RecheckKind = "ai";
                        // Copying Detail into DownloadMessage gives KeepRecheck the original
                        // download text to extend on later rechecks.
                        record.DownloadMessage = record.Detail;
                        // Math.Max keeps the first recheck at least one day away even when
                        // AiRecheckDays is zero or negative.
                        record.NextAttempt = DateTimeOffset.Now.AddDays(Math.Max(1, Settings.AiRecheckDays));
                    }
                }
            }
        }

        public RosubState State { get; }
        public bool Running => _gate.CurrentCount == 0;
        /// <summary>
        /// Non-null only while RunBackfillAsync runs; it also serves as that method's guard against
        /// a second concurrent pass.
        /// </summary>
        public double? BackfillProgress { get; private set; }

        /// <summary>
        /// Read on every use, so a settings change applies to the next call; when the plugin
        /// instance is absent, default settings are used.
        /// </summary>
        private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

        /// <summary>
        /// Persistence failures are logged but never thrown, so a full disk does not break a search
        /// that has already finished.
        /// </summary>
        public void SaveState()
        {
            try
            {
                State.Save(_stateFile);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "nu pot salva starea");
            }
        }

        /// <summary>
        /// Three gates in order: type (only Movie or Episode), a real file on the file protocol,
        /// and the library filter; why holds the localized reason for the first gate that fails.
        /// </summary>
        public bool IsEligible(BaseItem item, out string why)
        {
            why = null!;
            if (item is not (Movie or Episode)) { why = L.T("nu e film sau episod", "not a movie or episode"); return false; }
            if (item.IsVirtualItem || !item.IsFileProtocol || string.IsNullOrEmpty(item.Path))
            {
                why = L.T("nu are fișier", "has no file"); return false;
            }
            var libraries = Settings.LibraryIds;
            // An empty library list means every library is allowed.
            if (libraries.Length > 0)
            {
                var collections = _library.GetCollectionFolders(item);
                // Library ids are accepted both in the 32-digit "N" form and the dashed form,
                // ignoring case, so either spelling in the settings selects the library.
                if (!collections.Any(f => libraries.Contains(f.Id.ToString("N"), StringComparer.OrdinalIgnoreCase)
                                          || libraries.Contains(f.Id.ToString(), StringComparer.OrdinalIgnoreCase)))
                {
                    why = L.T("biblioteca nu e aleasă în setări", "library not selected in settings"); return false;
                }
            }
            return true;
        }

        /// <summary>Returnează true dacă există o subtitrare românească.</summary>
        public bool HasRomanianSubtitle(BaseItem item, out string how)
        {
            return HasSubtitle(item, "ro", out how, out _);
        }

        /// <summary>
        /// Three sources in order: external streams that still exist on disk, embedded streams
        /// (only when EmbeddedCounts is set), and finally a direct disk scan for files the library
        /// has not indexed yet. externalFile stays null when an embedded stream decided the result.
        /// </summary>
        public bool HasSubtitle(BaseItem item, string language, out string how, out string? externalFile)
        {
            how = null!;
            externalFile = null;
            // A null stream list is treated as empty, so the check falls through to the disk scan.
            foreach (var s in item.GetMediaStreams() ?? new List<MediaStream>())
            {
                if (s.Type != MediaStreamType.Subtitle || !Langs.Same(s.Language, language))
                {
                    continue;
                }
                if (s.IsExternal)
                {
                    if (string.IsNullOrEmpty(s.Path) || !File.Exists(s.Path))
                    {
                        continue; // Jellyfin știe de el, dar fișierul a dispărut: nu contează
                    }
                    how = L.T("externă: ", "external: ") + Path.GetFileName(s.Path ?? string.Empty);
                    externalFile = s.Path;
                    return true;
                }
                // For an embedded stream externalFile stays null, which makes IsStaleOwnSubtitle
                // return false immediately.
                if (Settings.EmbeddedCounts)
                {
                    how = L.T("inclusă în fișier", "embedded in the file");
                    return true;
                }
            }
            var file = ExistingSubtitleFile(item.Path!, language);
            if (file is not null)
            {
                how = L.T("fișier existent: ", "existing file: ") + Path.GetFileName(file);
                externalFile = file;
                return true;
            }
            return false;
        }

        // subtitrarea proprie (produsă de plugin) pentru un alt fișier video: se șterge, ca să se reia
        // căutarea pentru fișierul nou
        private bool IsStaleOwnSubtitle(BaseItem item, string? externalFile, out string? note)
        {
            note = null;
            // Nothing is checked unless rematching is enabled and both the subtitle and the video
            // exist, so a missing file always keeps the current subtitle.
            if (!Settings.RematchOnReplace || externalFile is null || !File.Exists(externalFile) || !File.Exists(item.Path))
            {
                return false;
            }
            try
            {
                // The subtitle is recognized by content, not by name: it counts as the plugin's
                // only if its hash was recorded in Produced.
                var hash = HashFile(externalFile);
                ProducedSubtitle? produced;
                lock (State.Lock)
                {
                    State.Produced.TryGetValue(hash, out produced);
                }
                if (produced is null)
                {
                    return false; // subtitrarea nu e produsă de plugin: se păstrează
                }
                var videoSize = new FileInfo(item.Path).Length;
                // Same size and same path: the subtitle was written for this exact file.
                if (produced.VideoSize == videoSize && string.Equals(produced.VideoPath, item.Path, StringComparison.Ordinal))
                {
                    return false; // corespunde fișierului curent
                }
                // Same size but another path is treated as a move or rename; the stored path is
                // updated in place and the subtitle kept.
                if (produced.VideoSize == videoSize)
                {
                    // fișierul s-a mutat ori redenumit fără schimbare de dimensiune: doar se reține noua
                    // cale, subtitrarea e cea bună
                    produced.VideoPath = item.Path;
                    return false;
                }
                // Deletion happens only when SafePaths.IsSubtitleOf accepts the file as a subtitle
                // of this video; otherwise it is left alone.
                if (!SafePaths.IsSubtitleOf(item.Path, externalFile))
                {
                    return false;
                }
                // corespunde unui alt fișier: se șterge, ca să reapară căutarea
                File.Delete(externalFile);
                lock (State.Lock)
                {
                    State.Produced.Remove(hash);
                }
                note = L.T($"fișierul video s-a schimbat ({Path.GetFileName(produced.VideoPath)} → {Path.GetFileName(item.Path)}): subtitrarea veche {Path.GetFileName(externalFile)} a fost ștearsă, se caută din nou",
                               $"the video file changed ({Path.GetFileName(produced.VideoPath)} → {Path.GetFileName(item.Path)}): the old subtitle {Path.GetFileName(externalFile)} was deleted, searching again");
                return true;
            }
            catch (Exception ex)
            {
                // Any I/O error keeps the existing subtitle, because the method then returns
                // false.
                _logger.LogWarning("Nu pot verifica {0}: {1}", externalFile, ex.Message);
                return false;
            }
        }

        private static bool IsRomanian(string? language)
        {
            return language is not null && RomanianCodes.Contains(language.ToLowerInvariant());
        }

        /// <summary>Elementul nu are nicio subtitrare, în nicio limbă: nici inclusă, nici alături de fișier.</summary>
        public static bool HasNoSubtitleAtAll(BaseItem item)
        {
            // An embedded subtitle stream, or an external one whose file still exists, is enough
            // to return false.
            if ((item.GetMediaStreams() ?? new List<MediaStream>())
                .Any(s => s.Type == MediaStreamType.Subtitle && (!s.IsExternal
                          || (!string.IsNullOrEmpty(s.Path) && File.Exists(s.Path)))))
            {
                return false;
            }
            // Then the folder is scanned for "base.*" files with a subtitle extension, which finds
            // files the library has not indexed yet; the extension filter excludes the video
            // itself.
            var folder = Path.GetDirectoryName(item.Path);
            var baseName = Path.GetFileNameWithoutExtension(item.Path);
            if (folder is not null && Directory.Exists(folder))
            {
                return !Directory.EnumerateFiles(folder, baseName + ".*")
                    .Any(f => SubtitleArchive.SubtitleExtensions.Contains(Path.GetExtension(f).TrimStart('.').ToLowerInvariant()));
            }
            // Without a readable folder, nothing was found, so the item counts as having no
            // subtitle.
            return true;
        }

        /// <summary>Limba originală a filmului: piesa audio implicită, altfel prima piesă audio.</summary>
        public static string? OriginalLanguage(BaseItem item)
        {
            // The default audio stream wins, otherwise the first audio stream; with no audio
            // streams, Langs.ToTwo receives null.
            var audio = (item.GetMediaStreams() ?? new List<MediaStream>())
                .Where(s => s.Type == MediaStreamType.Audio).ToList();
            var track = audio.FirstOrDefault(a => a.IsDefault) ?? audio.FirstOrDefault();
            return Langs.ToTwo(track?.Language);
        }

        /// <summary>Limbile țintă pentru un element, după setările (inclusiv „orig” = limba audio originală).
        /// Ordinea este cea din setări, codurile repetate apar o singură dată.</summary>
        public static List<string> TargetLanguages(BaseItem item)
        {
            // Example: enabled languages [ro, orig, en] on a film whose default audio is English
            // yield [ro, en], because the repeated code is added once; an "orig" that resolves to
            // null is dropped.
            var result = new List<string>();
            foreach (var language in Settings.EnabledLanguages())
            {
                var code = language == "orig" ? OriginalLanguage(item) : language;
                if (code is not null && !result.Contains(code))
                {
                    result.Add(code);
                }
            }
            return result;
        }

        /// <summary>Un candidat respins după nume poate fi acceptat prin verificarea sincronizării cu
        /// subtitrarea inclusă, dacă setările o permit și referința are destule replici.</summary>
        private bool CanVerifyBySync(Target target, MatchResult match, MatchLevel minLevel)
        {
            // Only the Weak threshold allows sync acceptance, so upgrade rechecks (which start at
            // Perfect) never take it. The reference must hold at least 20 cue times; GetReference
            // may run ffprobe on its first call for this target and caches the result on it.
            return minLevel <= MatchLevel.Weak
                && Settings.SyncCheck && Settings.SyncAcceptsVerified && match.SyncEligible
                && GetReference(target) is { Times.Count: >= 20 };
        }

        /// <summary>
        /// The setting is split on commas and newlines, and each entry matches as a
        /// case-insensitive substring; example: the entry "bot" ignores the translator "SubBot
        /// Team".
        /// </summary>
        private static bool IsIgnoredTranslator(string? translator)
        {
            if (string.IsNullOrWhiteSpace(translator) || string.IsNullOrWhiteSpace(Settings.IgnoredTranslators))
            {
                return false;
            }
            return Settings.IgnoredTranslators.Split([',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(t => translator.Contains(t, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Subtitrarea este tradusă automat (AI/LLM/mașină) sau nu: câmpul traducător (A.I./AI,
        /// indiferent cazul ori dacă sunt desfăcute), ori un model cunoscut oriunde în traducător sau
        /// descriere (ex. „Translated by Gemini 3.0 Pro”).</summary>
        public static bool IsAiTranslated(SubsRoItem item)
        {
            // A null translator or description is tested as an empty string, which matches none of
            // the patterns.
            var who = item.Translator ?? string.Empty;
            return AiTranslatorRx.IsMatch(who) || AiModelRx.IsMatch(who)
                   || AiModelRx.IsMatch(item.Description ?? string.Empty);
        }

        /// <summary>Subtitrarea românească existentă pentru un film/episod: fișiere externe cu toate
        /// codurile de limbă, inclusiv varianta .sdh sau .forced.</summary>
        public static string? ExistingSubtitleFile(string videoPath)
        {
            // The Romanian overload, equivalent to asking for "ro".
            return ExistingSubtitleFile(videoPath, "ro");
        }

        /// <summary>
        /// Tries every code × extension × variant combination and returns the first existing path,
        /// so the code order decides which file wins when several exist.
        /// </summary>
        public static string? ExistingSubtitleFile(string videoPath, string language)
        {
            var folder = Path.GetDirectoryName(videoPath);
            var baseName = Path.GetFileNameWithoutExtension(videoPath);
            if (folder is null || !Directory.Exists(folder))
            {
                return null;
            }
            // For Romanian the configured LanguageTag is tried first, then ro, rum and ron; blank
            // codes are skipped and repeats removed ignoring case.
            var codes = Langs.Same(language, "ro")
                ? new[] { Settings.LanguageTag, "ro", "rum", "ron" }
                : Langs.Codes(language);
            foreach (var code in codes.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var extension in SubtitleArchive.SubtitleExtensions)
                {
                    foreach (var variant in new[] { string.Empty, ".sdh", ".forced" })
                    {
                        // Example: for "Film.mkv", code "ro" and extension "srt", the paths tried
                        // are "Film.ro.srt", "Film.ro.sdh.srt" and "Film.ro.forced.srt".
                        var path = Path.Combine(folder, baseName + "." + code + variant + "." + extension);
                        if (File.Exists(path))
                        {
                            return path;
                        }
                    }
                }
            }
            return null;
        }

        // Orice cale care caută (webhook, programat, comenzi) intră prin aceeași coadă.
        // priority: căutarea a fost cerută intenționat (buton, comandă): nu i se aplică rezerva de buget
        // pentru elementele noi.
        public async Task<ItemRecord> ProcessAsync(BaseItem item, bool force, CancellationToken cancellationToken, bool priority = false, string? onlyLanguage = null, bool respectSchedule = false)
        {
            // The wait sits outside the try, so a cancelled wait throws before the finally block
            // and never releases a slot it did not take.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            var failed = new List<string>();
            try
            {
                // o parte din bugetul zilnic rămâne rezervată elementelor noi, afară de cererile
                // prioritare sau forțate
                var reserve = (priority || force) ? 0 : Math.Max(0, Settings.ReserveForNew);
                _budgetForCurrent = Math.Max(0, Settings.DailyRequestBudget - reserve);
                // OpenSubtitles keeps one download back for priority work: a budget of 20 gives
                // ordinary searches 19. Priority or forced searches, and budgets under 3, are not
                // capped.
                _osBudgetForCurrent = (priority || force || Settings.OpenSubtitlesDailyBudget < 3)
                    ? int.MaxValue
                    : Settings.OpenSubtitlesDailyBudget - 1;
                var languages = onlyLanguage is null ? TargetLanguages(item) : new List<string> { onlyLanguage };
                var records = new List<ItemRecord>();
                foreach (var language in languages)
                {
                    // With respectSchedule, languages whose record is not yet due are skipped, so
                    // backfill does not repeat searches early.
                    if (respectSchedule && IsScheduledLater(item, language))
                    {
                        continue;
                    }
                    var r = await ProcessCoreAsync(item, language, force, cancellationToken).ConfigureAwait(false);
                    // A priority request stays flagged only while its result is still Deferred or
                    // NoIds; an ordinary search clears the flag once it reaches any other status,
                    // and leaves it as it was when the result is Deferred or NoIds.
                    if (priority)
                    {
                        r.Priority = r.Status is "Deferred" or "NoIds";
                    }
                    else if (r.Status is not ("Deferred" or "NoIds"))
                    {
                        r.Priority = false;
                    }
                    records.Add(r);
                    // Failures of the AI-source fallback (ForAi records) are not collected, so the
                    // AI integration is told only about target languages.
                    if ((r.Status is "NotFound" or "NoMatch") && !r.ForAi)
                    {
                        failed.Add(language);
                    }
                    // A deferral means the budget is spent; the remaining languages would only be
                    // deferred as well.
                    if (r.Status == "Deferred")
                    {
                        break;
                    }
                }
                // ultima soluție pentru limbile lipsă: o sursă (engleza ori limba originală) pentru traducerea AI
                if (onlyLanguage is null && failed.Count > 0 && records.All(r => r.Status != "Deferred")
                    && Settings.FetchSourceForAi && RosubBridge.AiConnected && HasNoSubtitleAtAll(item))
                {
                    // Sources are English and the original audio language, without any language
                    // already targeted. Example: target [ro] with French audio tries "en" and then
                    // "fr", stopping at the first Downloaded or Deferred.
                    var sources = new[] { "en", OriginalLanguage(item) }.Where(l => l is not null)
                        .Distinct().Where(l => !languages.Contains(l!));
                    foreach (var source in sources)
                    {
                        var record = await ProcessCoreAsync(item, source!, force, cancellationToken, forAi: true).ConfigureAwait(false);
                        records.Add(record);
                        if (record.Status is "Downloaded" or "Deferred")
                        {
                            break;
                        }
                    }
                }
                SaveState();
                // A Deferred record is returned first so callers such as RunBackfillAsync stop the
                // pass; then a download; then the first record. When no language was processed
                // (all skipped or none enabled), the record for the first language, or "ro", is
                // fetched and created if needed.
                return records.FirstOrDefault(r => r.Status == "Deferred")
                       ?? records.FirstOrDefault(r => r.Status == "Downloaded")
                       ?? records.FirstOrDefault()
                       ?? GetRecord(item, languages.FirstOrDefault() ?? "ro");
            }
            finally
            {
                // The caps go back to unlimited before the slot is released, so the next request
                // starts from its own computed values.
                _budgetForCurrent = int.MaxValue;
                _osBudgetForCurrent = int.MaxValue;
                _gate.Release();
                // limbile fără rezultat sunt anunțate integrării AI
                foreach (var language in failed)
                {
                    // Notifications are sent after the slot is released, so the notified code does
                    // not run while this engine's gate is held.
                    RosubBridge.NotifySearchFailed(item.Id, language);
                }
            }
        }

        /// <summary>Cererile marcate prioritare, cele încercate cel mai recent întâi.</summary>
        public List<ItemRecord> PriorityWaiting()
        {
            // Most recently attempted first; the list is a copy taken under the lock.
            lock (State.Lock)
            {
                return State.Items.Values.Where(r => r.Priority)
                    .OrderByDescending(r => r.LastAttempt)
                    .ToList();
            }
        }

        private bool IsScheduledLater(BaseItem item, string language)
        {
            lock (State.Lock)
            {
                // No record means the language was never searched, so it is due.
                if (!State.Items.TryGetValue(RecordKey(item.Id, language), out var existing))
                {
                    return false;
                }
                if (existing.NextAttempt is { } n && n > DateTimeOffset.Now)
                {
                    return true;
                }
                // A null NextAttempt on NotFound, NoMatch or Downloaded means no further automatic
                // retry was scheduled (for example, an item older than RetryDays), so the language
                // stays skipped; Error, Deferred and other states are treated as due.
                return existing.NextAttempt is null && (existing.Status is "NotFound" or "NoMatch" or "Downloaded");
            }
        }

        /// <summary>Cheia înregistrării: pentru română id-ul (formatul vechi), altfel id-ul plus limba.</summary>
        public static string RecordKey(Guid itemId, string language)
        {
            // Example: Romanian uses only the 32-digit id, while English becomes "id:en"; a code
            // that Langs.ToTwo cannot shorten is appended as given.
            return Langs.Same(language, "ro") ? itemId.ToString("N") : itemId.ToString("N") + ":" + (Langs.ToTwo(language) ?? language);
        }

        private async Task<ItemRecord> ProcessCoreAsync(BaseItem item, string language, bool force, CancellationToken cancellationToken, bool forAi = false)
        {
            // Attempts is incremented before any check; Finish with countAttempt false, and the
            // HasSubtitle branch, take the increment back.
            var record = GetRecord(item, language);
            record.LastAttempt = DateTimeOffset.Now;
            record.Attempts++;
            if (forAi)
            {
                // ForAi is only ever set here, so once a record served as an AI source it stays
                // marked.
                record.ForAi = true;
            }

            if (!IsEligible(item, out var reason))
            {
                return Finish(record, "Skipped", reason, null);
            }

            // element deja îmbunătățit ori unul cu traducere AI: se (re)caută, respectând
            // programările proprii; dacă noua căutare nu ajunge, ce era deja se păstrează
            var recheck = record.RecheckKind is { } k && record.SubtitleFile is not null && File.Exists(record.SubtitleFile)
                          && (k == "ai" ? (!AiNever || record.Source == "AISub") : Settings.UpgradeEnabled)
                ? record.RecheckKind : null;
            if (recheck is null && HasSubtitle(item, language, out var how, out var externalFile))
            {
                // o subtitrare produsă de plugin care nu mai corespunde fișierului se șterge; altfel
                // subtitrarea existentă rămâne
                if (IsStaleOwnSubtitle(item, externalFile, out var note))
                {
                    State.Log("info", record.Id, DisplayName(item), note!);
                    _logger.LogInformation("{0}: {1}", DisplayName(item), note);
                }
                else
                {
                    // Finding a subtitle is not a failed search, so it must not push RetryAt's
                    // backoff further out; NextAttempt becomes null.
                    record.Attempts--; // nu e un eșec real
                    return Finish(record, "HasSubtitle", how, null);
                }
            }

            var apiKey = Plugin.Secret("ApiKey");
            // prima sursă e subs.ro (numai pentru română), a doua OpenSubtitles
            var useSubsRo = Langs.Same(language, "ro") && !string.IsNullOrWhiteSpace(apiKey);
            if (!useSubsRo && !OpenSubtitlesAvailable)
            {
                // With neither source usable the record becomes Error with a retry in six hours.
                return Finish(record, "Error", Langs.Same(language, "ro")
                    ? L.T("cheia API subs.ro nu e setată", "subs.ro API key is not set")
                    : L.T("OpenSubtitles nu e configurat (cheia API): necesar pentru alte limbi decât româna", "OpenSubtitles is not configured (API key): required for languages other than Romanian"), DateTimeOffset.Now.AddHours(6));
            }

            var ids = GetSearchIds(item);
            if (ids.Count == 0)
            {
                // nu e o eroare: Jellyfin încă nu a identificat elementul (fără IMDb/TMDb). Se reîncearcă
                // cu pauze tot mai lungi, până la o zi.
                var delay = TimeSpan.FromMinutes(Math.Min(24 * 60, 10 * Math.Pow(2, Math.Min(record.Attempts, 8))));
                return Finish(record, "NoIds", item is Episode
                    ? L.T("Jellyfin nu a identificat încă serialul (fără id IMDb/TMDb)", "Jellyfin has not identified the series yet (no IMDb/TMDb id)")
                    : L.T("Jellyfin nu a identificat încă filmul (fără id IMDb/TMDb)", "Jellyfin has not identified the movie yet (no IMDb/TMDb id)"),
                           DateTimeOffset.Now + delay);
            }

            var video = ReleaseInfo.Parse(item.Path!);
            // The duration comes from the library's runtime only when positive, and the frame rate
            // from the default video stream; both feed the duration check and the reading of
            // frame-based subtitles.
            var target = new Target(item, video, item as Episode, SubtitleMatcher.ParseMode(Settings.MatchMode), item.RunTimeTicks is > 0 ? TimeSpan.FromTicks(item.RunTimeTicks!.Value) : null, VideoFps(item))
            {
                Language = Langs.ToTwo(language) ?? language,
                UseSubsRo = useSubsRo
            };
            try
            {
                // An upgrade recheck accepts only Perfect matches, which also rules out sync
                // acceptance in CanVerifyBySync.
                var startLevel = recheck == "upgrade" ? MatchLevel.Perfect : MatchLevel.Weak;
                // The human-translation phase always runs first, with aiOnly false.
                var human = await TrySourcesAsync(target, ids, apiKey, force, false, startLevel, cancellationToken).ConfigureAwait(false);
                if (human.Downloaded is not null)
                {
                    return FinishDownloaded(record, item, human.Downloaded);
                }
                // A recheck never runs the AI phase; the existing file is kept and only the next
                // check is scheduled.
                if (recheck is not null)
                {
                    // la reverificare, subtitrarea existentă se păstrează și se programează următoarea verificare
                    return KeepRecheck(record, item, human.Deferred ?? human.Detail, deferred: human.Deferred is not null);
                }
                if (human.Deferred is not null)
                {
                    return Deferred(record, human.Deferred);
                }
                var detail = human.Detail;
                // The AI phase only runs when the policy is not "never"; its NoMatch reason is
                // appended to the detail, a NotFound reason is not, and the final status still
                // follows only the human phase.
                if (!AiNever)
                {
                    var ai = await TrySourcesAsync(target, ids, apiKey, force, true, MatchLevel.Weak, cancellationToken).ConfigureAwait(false);
                    if (ai.Downloaded is not null)
                    {
                        return FinishDownloaded(record, item, ai.Downloaded);
                    }
                    if (ai.Deferred is not null)
                    {
                        return Deferred(record, ai.Deferred);
                    }
                    if (ai.NoMatch)
                    {
                        detail += " | AI: " + ai.Detail;
                    }
                }
                // RetryAt adaugă nota lui la record.Detail, deci detaliul se pune acolo întâi
                record.Detail = detail;
                var next = RetryAt(record, item);
                return Finish(record, human.NoMatch ? "NoMatch" : "NotFound", record.Detail, next);
            }
            catch (OperationCanceledException)
            {
                // Cancellation must reach ProcessAsync and the backfill loop; any other exception
                // becomes an Error record retried in six hours.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Eroare la {0}", item.Name);
                return Finish(record, "Error", ex.Message, DateTimeOffset.Now.AddHours(6));
            }
        }

        /// <summary>
        /// Case-insensitive comparison with the configured policy.
        /// </summary>
        private static bool AiNever => string.Equals(Settings.AiPolicy, "never", StringComparison.OrdinalIgnoreCase);

        /// <summary>O fază de căutare: întâi subs.ro (dacă e folosit), apoi OpenSubtitles.</summary>
        private async Task<PhaseResult> TrySourcesAsync(Target target, List<(string field, string value)> ids,
            string? apiKey, bool force, bool aiOnly, MatchLevel minLevel, CancellationToken cancellationToken)
        {
            // When subs.ro is not used, a placeholder outcome stands in so the detail and NoMatch
            // logic below can run unchanged; only the subs.ro outcome can produce Deferred here.
            var subsRo = target.UseSubsRo
                ? await TrySubsRoAsync(target, ids, apiKey, force, aiOnly, minLevel, cancellationToken).ConfigureAwait(false)
                : new SourceOutcome("Skipped", string.Empty);
            if (subsRo.Status == "Downloaded")
            {
                return new PhaseResult { Downloaded = subsRo };
            }
            if (subsRo.Status == "Deferred")
            {
                return new PhaseResult { Deferred = subsRo.Detail };
            }
            SourceOutcome? os = null;
            if (OpenSubtitlesAvailable)
            {
                os = await TryOpenSubtitlesAsync(target, ids, force, aiOnly, minLevel, cancellationToken).ConfigureAwait(false);
                if (os.Status == "Downloaded")
                {
                    return new PhaseResult { Downloaded = os };
                }
            }
            // Example detail: "subs.ro: nothing; OpenSubtitles: 3 results, …". The phase counts as
            // NoMatch when either source reached its candidates but rejected all of them.
            return new PhaseResult
            {
                Detail = (target.UseSubsRo ? "subs.ro: " + subsRo.Detail + (os is not null ? "; " : string.Empty) : string.Empty)
                         + (os is not null ? "OpenSubtitles: " + os.Detail : string.Empty),
                NoMatch = subsRo.Status == "NoMatch" || os?.Status == "NoMatch"
            };
        }

        /// <summary>
        /// The age is measured from the item's creation date in the library. A deferred check
        /// resumes at 00:10 the next day; otherwise checks stop once the item is older than
        /// RetryDays (at least one day), else the next one is RecheckDays (at least one day) away.
        /// </summary>
        private ItemRecord KeepRecheck(ItemRecord record, BaseItem item, string detail, bool deferred = false)
        {
            var age = DateTimeOffset.Now - item.DateCreated;
            var recheckDays = record.RecheckKind == "upgrade"
                ? Settings.UpgradeRecheckDays
                : Settings.AiRecheckDays;
            DateTimeOffset? next;
            if (deferred)
            {
                // verificarea oprită se reia în prima noapte: nu trebuie să aștepte săptămâna
                var tomorrow = DateTime.Today.AddDays(1);
                next = new DateTimeOffset(tomorrow.AddMinutes(10));
            }
            else
            {
                next = age.TotalDays > Math.Max(1, Settings.RetryDays)
                    ? null
                    : DateTimeOffset.Now.AddDays(Math.Max(1, recheckDays));
            }
            var what = record.RecheckKind == "upgrade"
                ? L.T("potrivire perfectă căutată la", "perfect match searched on")
                : L.T("traducere de om căutată la", "human translation searched on");
            // The kept file is still a valid download, so the status goes back to Downloaded
            // whatever the search reported.
            record.Status = "Downloaded";
            // The note is added to the original download message rather than to the previous
            // Detail, so repeated rechecks do not pile up notes; the search detail is cut to 300
            // characters.
            record.Detail = (record.DownloadMessage ?? record.Detail) + $" | {what} {DateTimeOffset.Now:dd.MM HH:mm}: " + Shorten(detail)
                            + (next is null ? L.T($" (nu se mai caută: element mai vechi de {Settings.RetryDays} zile)", $" (no longer searched: item older than {Settings.RetryDays} days)") : string.Empty);
            record.NextAttempt = next;
            return record;
        }

        private static string Shorten(string text)
        {
            // Example: a 450-character text becomes its first 300 characters followed by an
            // ellipsis.
            return text.Length > 300 ? text[..300] + "…" : text;
        }

        private ItemRecord FinishDownloaded(ItemRecord record, BaseItem item, SourceOutcome outcome)
        {
            // Replacing means a recheck found a better file while the old one still exists.
            var replacing = record.RecheckKind is not null && record.SubtitleFile is not null && File.Exists(record.SubtitleFile);
            // The old file is deleted only when its name differs from the new one (a same-named
            // file was already overwritten by WriteSubtitle) and it is a subtitle of this video.
            if (replacing
                && !string.Equals(record.SubtitleFile, outcome.File, StringComparison.Ordinal)
                && File.Exists(record.SubtitleFile) && SafePaths.IsSubtitleOf(item.Path!, record.SubtitleFile!))
            {
                // subtitrarea veche, cu alt nume, ar rămâne rătăcită în folder: se șterge
                try
                {
                    File.Delete(record.SubtitleFile);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Nu pot sterge traducerea AI {0}: {1}", record.SubtitleFile, ex.Message);
                }
            }
            // calea reține ce produce ACUM plugin-ul (noul fișier, la înlocuire)
            var kindBefore = record.RecheckKind;
            record.SubtitleFile = outcome.File;
            record.SubtitleId = outcome.SubtitleId;
            record.Source = outcome.Source;
            record.Provisional = outcome.Ai;
            record.MatchLevel = outcome.Level;
            // AI downloads are rechecked for a human translation; others are rechecked for an
            // upgrade when upgrades are enabled and the match was not Perfect, which includes
            // "Verified" sync acceptances.
            record.RecheckKind = outcome.Ai ? "ai" : Settings.UpgradeEnabled && outcome.Level != "Perfect" ? "upgrade" : null;
            try
            {
                // mărimea fișierului video reținută permite detectarea înlocuirii lui ulterioare; identificatorul
                // subtitrării e hash-ul conținutului de pe disc
                record.VideoSize = new FileInfo(item.Path!).Length;
                if (outcome.File is not null)
                {
                    // The previous hash is removed from Produced, so the replaced content no
                    // longer counts as the plugin's.
                    var previousHash = record.SubtitleHash;
                    record.SubtitleHash = HashFile(outcome.File);
                    lock (State.Lock)
                    {
                        if (previousHash is not null)
                        {
                            State.Produced.Remove(previousHash);
                        }
                        State.Produced[record.SubtitleHash] = new ProducedSubtitle
                        {
                            ItemId = record.Id, VideoPath = item.Path!, VideoSize = record.VideoSize
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here only leaves the hash or size unset; the download itself still
                // counts.
                _logger.LogDebug("Nu pot indexa {0}: {1}", outcome.File, ex.Message);
            }
            // The prefix tells what was replaced, using the recheck kind saved before RecheckKind
            // was overwritten above.
            var improved = replacing ? (kindBefore == "upgrade" ? L.T("îmbunătățită: ", "improved: ") : L.T("înlocuită traducerea AI: ", "replaced the AI translation: ")) : string.Empty;
            var message = improved + outcome.Detail
                        + (outcome.Ai ? L.T($" [traducere AI, provizoriu: la fiecare {Math.Max(1, Settings.AiRecheckDays)} zile se caută una făcută de om]", $" [AI translation, provisional: a human-made one is searched every {Math.Max(1, Settings.AiRecheckDays)} days]") : string.Empty)
                        + (record.RecheckKind == "upgrade" ? L.T($" [se caută o potrivire perfectă la fiecare {Math.Max(1, Settings.UpgradeRecheckDays)} zile]", $" [a perfect match is searched every {Math.Max(1, Settings.UpgradeRecheckDays)} days]") : string.Empty);
            record.DownloadMessage = message;
            _logger.LogInformation("{0}: {1}", DisplayName(item), message);
            State.Log(replacing ? "replaced" : "downloaded", record.Id, DisplayName(item), message);
            LogActivity(item, replacing ? L.T("Rosub: subtitrare înlocuită", "Rosub: subtitle replaced") : L.T("Rosub: subtitrare descărcată", "Rosub: subtitle downloaded"), message);
            // The library refresh is requested so the server notices the new external file.
            RequestRefresh(item, outcome.File!);

            // The next check follows the new recheck kind: AI or upgrade period (each at least one
            // day), or none for a Perfect human match.
            DateTimeOffset? next = record.RecheckKind == "ai"
                ? DateTimeOffset.Now.AddDays(Math.Max(1, Settings.AiRecheckDays))
                : record.RecheckKind == "upgrade"
                    ? DateTimeOffset.Now.AddDays(Math.Max(1, Settings.UpgradeRecheckDays))
                    : null;
            return Finish(record, "Downloaded", message, next);
        }

        /// <summary>
        /// Checks run in order — size, decoding, duration, sync — and the first failure adds a
        /// labelled reason to rejected and returns null; on success the written path is returned,
        /// with encoding and note filled in for the caller's detail text.
        /// </summary>
        private string? TryAcceptAndWrite(Target target, byte[] bytes, string extension, string label,
            bool requireSync, SubtitleFlags flags, List<string> rejected,
            out string encoding, out string note)
        {
            note = string.Empty;
            if (bytes.Length > SubtitleArchive.MaxEntryBytes)
            {
                // The size in the message is whole megabytes from integer division, rounded down.
                rejected.Add(L.T($"{label}: fișier prea mare ({bytes.Length / 1024 / 1024} MB)", $"{label}: file too large ({bytes.Length / 1024 / 1024} MB)"));
                encoding = string.Empty;
                return null;
            }
            // Decoding reports the detected encoding, which the callers use to add a "converted
            // from" note when it is not UTF.
            var text = SubtitleText.Decode(bytes, out encoding);
            if (Settings.CheckDuration)
            {
                // The cues are read with the video's frame rate so frame-based formats get real
                // times; a subtitle whose timing does not fit the runtime within the tolerance is
                // rejected.
                var cues = SubtitleText.ReadTiming(text, extension, target.Fps);
                var fault = SubtitleText.CheckDuration(cues, target.Duration, TimeSpan.FromSeconds(Math.Max(0, Settings.DurationToleranceSeconds)));
                if (fault is not null)
                {
                    rejected.Add(label + ": " + fault);
                    return null;
                }
            }
            // Sync runs when enabled globally, or is required when the candidate was accepted only
            // through CanVerifyBySync.
            if (Settings.SyncCheck || requireSync)
            {
                var reference = GetReference(target);
                SyncResult? result = null;
                if (reference is not null)
                {
                    var times = SubtitleCues.ReadTimes(text, extension, target.Fps);
                    result = SyncAnalyzer.Analyze(reference.Times, reference.Bitmap, times, reference.Seconds);
                }
                // Only a conclusive analysis can reject or correct; an inconclusive one is
                // accepted unless sync was required.
                if (result is { Conclusive: true } sync)
                {
                    if (!sync.InSync)
                    {
                        rejected.Add(label + ": " + L.T("nesincron cu subtitrarea inclusă", "out of sync with the embedded subtitle") + $" ({sync})");
                        return null;
                    }
                    if (sync.NeedsCorrection)
                    {
                        if (!Settings.OffsetCorrection || !SubtitleCues.CanShift(extension))
                        {
                            rejected.Add(label + ": " + L.T("decalată față de subtitrarea inclusă", "offset from the embedded subtitle") + $" ({sync})" + (Settings.OffsetCorrection ? L.T(", formatul nu se poate corecta", ", the format cannot be corrected") : string.Empty));
                            return null;
                        }
                        // The shifted text is re-encoded as UTF-8, so the corrected timing is what
                        // WriteSubtitle writes even when conversion to UTF-8 is off.
                        text = SubtitleCues.Shift(text, extension, sync.Scale, sync.OffsetSeconds);
                        bytes = SubtitleText.EncodeUtf8(text);
                        // Example note: "corrected: offset +1.50 s; in sync … (92%)"; the scale
                        // factor is mentioned only when it differs from 1 by more than one
                        // millionth.
                        note = L.T("corectată: decalaj", "corrected: offset") + $" {sync.OffsetSeconds:+0.00;-0.00} s" + (Math.Abs(sync.Scale - 1) > 0.000001 ? $", factor {sync.Scale:0.0000}" : string.Empty)
                               + "; " + L.T("sincron cu subtitrarea inclusă", "in sync with the embedded subtitle") + $" ({sync.Ratio:P0})";
                    }
                    else
                    {
                        note = L.T("sincron cu subtitrarea inclusă", "in sync with the embedded subtitle") + $" ({sync.Ratio:P0})";
                    }
                }
                else if (requireSync)
                {
                    rejected.Add(label + ": " + L.T("nu se poate verifica sincronizarea", "sync cannot be verified")
                                + (reference is null ? L.T(" (fișierul video nu are subtitrare inclusă)", " (the video file has no embedded subtitle)") : L.T(" (prea puține replici de comparat)", " (too few lines to compare)")));
                    return null;
                }
            }
            // At most one marker goes into the file name, and forced wins over SDH.
            var suffix = Settings.TagSdhForced
                ? (flags.Forced ? ".forced" : flags.Sdh ? ".sdh" : string.Empty)
                : string.Empty;
            // aceleași marcaje .forced/.sdh în numele fișierului, pentru ambele surse
            return WriteSubtitle(target.Item, target.Language, extension, bytes, text, suffix);
        }

        private TimingReference? GetReference(Target target)
        {
            // The result, including null, is kept on the target, so ffprobe runs at most once per
            // item per search even when several candidates are checked.
            if (target.ReferenceTried)
            {
                return target.Reference;
            }
            target.ReferenceTried = true;
            try
            {
                var item = target.Item;
                // With no suitable embedded subtitle stream there is nothing to compare with, so
                // sync checks are skipped.
                var stream = TimingReferenceExtractor.ChooseStream(item.GetMediaStreams() ?? new List<MediaStream>());
                if (stream is null)
                {
                    return null; // nu are subtitrare inclusă în fișier: nu se verifică
                }
                var size = new FileInfo(item.Path).Length;
                var cache = Path.Combine(_stateDir, "ref", item.Id.ToString("N") + ".json");
                // The cache is per item and validated against the video path and size; it is used
                // only when it was built from the same stream index.
                var cached = TimingReferenceExtractor.LoadCache(cache, item.Path, size);
                if (cached is not null && cached.StreamIndex == stream.Index)
                {
                    target.Reference = cached;
                    return cached;
                }
                var ffprobe = FfprobePath();
                if (ffprobe is null)
                {
                    _logger.LogWarning("Nu gasesc ffprobe: verificarea de sincronizare nu se poate face");
                    return null;
                }
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Extraction is limited to 180 seconds; a null result is not cached, so a later
                // search tries again.
                var reference = TimingReferenceExtractor.Extract(ffprobe, item.Path, stream,
                    TimingReferenceExtractor.DefaultSeconds, TimeSpan.FromSeconds(180));
                if (reference is not null)
                {
                    TimingReferenceExtractor.SaveCache(cache, reference);
                    _logger.LogDebug("{0}: referinta {1} in {2:0.0} s", DisplayName(item), reference.Describe(), stopwatch.Elapsed.TotalSeconds);
                }
                target.Reference = reference;
                return reference;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("{0}: nu pot extrage subtitrarea inclusa: {1}", DisplayName(target.Item), ex.Message);
                return null;
            }
        }

        private string? FfprobePath()
        {
            // An ffprobe next to the configured encoder is preferred, then three fixed install
            // paths; null means sync checks cannot run.
            var encoder = _encoder?.EncoderPath;
            if (!string.IsNullOrEmpty(encoder))
            {
                var sibling = Path.Combine(Path.GetDirectoryName(encoder) ?? string.Empty, "ffprobe");
                if (File.Exists(sibling))
                {
                    return sibling;
                }
            }
            foreach (var candidate in new[] { "/opt/emby-server/bin/ffprobe", "/usr/bin/ffprobe", "/usr/local/bin/ffprobe" })
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        private async Task<SourceOutcome> TrySubsRoAsync(Target target, List<(string field, string value)> ids,
            string? apiKey, bool force, bool aiOnly, MatchLevel minLevel, CancellationToken cancellationToken)
        {
            var item = target.Item;
            var video = target.Video;
            var episode = target.Episode;
            List<SubsRoItem> found;
            // căutările sunt și ele numărate: fiecare interogare e o cerere prin rețea la subs.ro
            try
            {
                // Each search query is a counted request too, so running out of budget here defers
                // the whole language.
                found = await SearchAsync(ids, force, cancellationToken).ConfigureAwait(false);
            }
            catch (QuotaExceededException ex)
            {
                return new SourceOutcome("Deferred", ex.Message);
            }
            // doar subtitrări românești (ori fără limbă declarată), după faza cerută (om sau AI), fără
            // traducătorii ignorați; la episod, arhivele care pot conține episodul; la film, anul de
            // producție cu toleranță de un an
            var season = target.Season;
            var episodeNumber = target.EpisodeNumber;
            // Filters, in order: Romanian or no declared language, the phase's AI flag, ignored
            // translators, for episodes an archive that may contain the episode, and for films a
            // production year within one year. Example: a 2019 film accepts archives from 2018 to
            // 2020.
            var candidates = found.Where(r => string.IsNullOrEmpty(r.Language) || IsRomanian(r.Language))
                .Where(r => IsAiTranslated(r) == aiOnly)
                .Where(r => !IsIgnoredTranslator(r.Translator))
                .Where(r => episode is null || season is null || episodeNumber is null
                             || SubtitleMatcher.ArchiveMayContainEpisode(r.Title, r.Description, season.Value, episodeNumber.Value))
                .Where(r => episode is not null
                             || r.Year is null || item.ProductionYear is null
                             || Math.Abs(r.Year.Value - item.ProductionYear.Value) <= 1)
                .OrderByDescending(r => SubtitleMatcher.ArchivePriority(video, r.Title, r.Description, r.UpdatedAt))
                .ThenByDescending(r => r.UpdatedAt)
                .ToList();
            if (candidates.Count == 0)
            {
                // Example label: season 1, episode 5 reads "S01E05" in the message.
                var what = episode is not null ? $"S{season:D2}E{episodeNumber:D2}" : L.T("anul ", "the year ") + item.ProductionYear;
                return new SourceOutcome("NotFound", found.Count == 0 ? L.T("nimic", "nothing") : aiOnly ? L.T($"{found.Count} arhive, niciuna tradusă AI pentru {what}", $"{found.Count} archives, none AI-translated for {what}") : L.T($"{found.Count} arhive, niciuna făcută de om pentru {what}", $"{found.Count} archives, none human-made for {what}"));
            }

            var rejected = new List<string>();
            var tried = 0;
            foreach (var archiveItem in candidates)
            {
                // The cap counts archives tried, including failed downloads, and is at least one
                // even when the setting is zero.
                if (tried >= Math.Max(1, Settings.MaxArchivesPerAttempt))
                {
                    break; // plafon de siguranță: fiecare arhivă consumă o cerere din bugetul zilnic
                }
                tried++;
                byte[] archive;
                List<ArchiveEntry> entries;
                try
                {
                    // useSubsRo is true only with a non-blank key, so the key is present on this
                    // path.
                    archive = await GetArchiveAsync(apiKey!, archiveItem.Id, cancellationToken).ConfigureAwait(false);
                }
                catch (QuotaExceededException ex)
                {
                    return new SourceOutcome("Deferred", ex.Message);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning("Arhiva subs.ro {0} nu s-a putut descarca: {1}", archiveItem.Id, ex.Message);
                    rejected.Add($"#{archiveItem.Id}: {ex.Message}");
                    continue;
                }
                try
                {
                    // An archive that cannot be listed is recorded and skipped; it already counted
                    // toward the cap.
                    entries = SubtitleArchive.List(archive);
                }
                catch (Exception ex)
                {
                    rejected.Add($"#{archiveItem.Id}: " + L.T("arhiva nu se poate deschide", "the archive cannot be opened") + " (" + ex.Message + ")");
                    continue;
                }
                // la episod, clasarea folosește numerotarea din Jellyfin, care poate diferi de cea din
                // numele fișierului
                foreach (var chosen in RankEntries(video, archiveItem, entries, episode is null ? null : (season, episodeNumber)))
                {
                    // acceptată după nume, ori prin verificarea sincronizării cu subtitrarea inclusă
                    var byName = chosen.Match.Accepted(target.Mode) && chosen.Match.Level >= minLevel;
                    // Without a name match, an entry is kept only if sync verification can decide
                    // for it; otherwise its level and reason go to rejected.
                    if (!byName && !CanVerifyBySync(target, chosen.Match, minLevel))
                    {
                        rejected.Add($"{chosen.Entry.FileName}: " + chosen.Match.Level.ToString().ToLowerInvariant()
                                    + ", " + chosen.Match.Reason);
                        continue;
                    }
                    // marcajele .sdh/.forced după numele fișierului din arhivă
                    var classifyFlags = SubtitleFlags.Detect(chosen.Entry.FileName);
                    // The sync check is required exactly when the name match was not enough.
                    var saved = TryAcceptAndWrite(target, chosen.Entry.Read(), chosen.Entry.Extension, chosen.Entry.FileName, !byName, classifyFlags, rejected, out var encoding, out var correction);
                    if (saved is not null)
                    {
                        var detail = $"{Path.GetFileName(saved)} ← subs.ro #{archiveItem.Id} ({archiveItem.Translator}), {chosen.Entry.FileName}: {chosen.Match.Reason}"
                                     + (correction.Length > 0 ? "; " + correction : string.Empty)
                                     + (encoding.StartsWith("utf", StringComparison.Ordinal) ? string.Empty : L.T(" [convertit din " + encoding + "]", " [converted from " + encoding + "]"));
                        // An entry accepted through sync alone is recorded with the level
                        // "Verified" instead of its name level.
                        return new SourceOutcome("Downloaded", detail)
                        {
                            Source = "subs.ro", File = saved, SubtitleId = archiveItem.Id, Ai = aiOnly,
                            Level = byName ? chosen.Match.Level.ToString() : "Verified"
                        };
                    }
                }
            }
            // At most six rejection reasons are listed to keep the detail short.
            var why = rejected.Count == 0 ? L.T("arhivele nu conțin subtitrări", "the archives contain no subtitles") : string.Join("; ", rejected.Take(6));
            return new SourceOutcome("NoMatch", L.T($"{candidates.Count} arhive, {tried} verificate, nicio subtitrare pentru acest release: ", $"{candidates.Count} archives, {tried} checked, no subtitle for this release: ") + why);
        }
        /// <summary>
        /// OpenSubtitles is used only when enabled and its API key is not blank.
        /// </summary>
        private bool OpenSubtitlesAvailable => Settings.OpenSubtitlesEnabled
                                               && !string.IsNullOrWhiteSpace(Plugin.Secret("OpenSubtitlesApiKey"));

        /// <summary>Subtitrare din OpenSubtitles: filtrată după limbă și sezon/episod (ori an, la film),
        /// ordonată după gradul de potrivire cu fișierul; bugetul zilnic de descărcări e respectat.</summary>
        private async Task<SourceOutcome> TryOpenSubtitlesAsync(Target target, List<(string field, string value)> ids,
            bool force, bool aiOnly, MatchLevel minLevel, CancellationToken cancellationToken)
        {
            var item = target.Item;
            var video = target.Video;
            var episode = target.Episode;
            var apiKey = Plugin.Secret("OpenSubtitlesApiKey").Trim();
            // tokenul se refolosește: autentificările sunt limitate
            var token = await OpenSubtitlesTokenAsync(apiKey, cancellationToken).ConfigureAwait(false);
            var parameters = new Dictionary<string, string> { ["languages"] = Langs.OpenSubtitlesCode(target.Language) };
            // id-ul seriei pentru episod (parent_*), fără t-ul de la IMDb
            var imdb = ids.FirstOrDefault(i => i.field == "imdbid").value;
            var tmdb = ids.FirstOrDefault(i => i.field == "tmdbid").value;
            if (episode is not null)
            {
                if (target.Season is null || target.EpisodeNumber is null)
                {
                    return new SourceOutcome("NotFound", L.T("episod fără număr de sezon/episod", "episode without season/episode number"));
                }
                parameters["season_number"] = target.Season.Value.ToString();
                parameters["episode_number"] = target.EpisodeNumber.Value.ToString();
                if (imdb is not null)
                {
                    // Leading 't' characters are trimmed, so "tt0133093" becomes "0133093".
                    parameters["parent_imdb_id"] = imdb.TrimStart('t');
                }
                else if (tmdb is not null)
                {
                    parameters["parent_tmdb_id"] = tmdb;
                }
            }
            else if (imdb is not null)
            {
                parameters["imdb_id"] = imdb.TrimStart('t');
            }
            else if (tmdb is not null)
            {
                parameters["tmdb_id"] = tmdb;
            }
            // The file hash lets results made for this exact file be flagged as hash matches; when
            // it cannot be computed the search runs without it.
            var movieHash = MovieHash.Compute(item.Path!);
            if (movieHash is not null)
            {
                parameters["moviehash"] = movieHash;
            }
            List<OsSubtitle> found;
            try
            {
                found = await OpenSubtitlesSearchAsync(apiKey, token, parameters, force, cancellationToken).ConfigureAwait(false);
            }
            catch (QuotaExceededException ex)
            {
                // A quota or API error ends this source with NotFound rather than Deferred, so it
                // never stops the pass.
                return new SourceOutcome("NotFound", ex.Message);
            }
            catch (SubsRoApiException ex)
            {
                _logger.LogWarning("OpenSubtitles: {0}", ex.Message);
                return new SourceOutcome("NotFound", ex.Message);
            }
            var ranked = new List<(OsSubtitle Sub, MatchResult Match)>();
            foreach (var sub in found)
            {
                // Each result must be in the target language and on the phase's side of the AI
                // flag (AI or machine translation).
                if (!Langs.Same(sub.Language, target.Language) || (sub.AiTranslated || sub.MachineTranslated) != aiOnly)
                {
                    continue;
                }
                if (Settings.TrustedOnly && !sub.FromTrusted)
                {
                    continue;
                }
                // sezonul/episodul declarat trebuie să corespundă; lipsa lor nu exclude rezultatul
                {
                    // A result that does not state a season or episode is treated as matching;
                    // only a stated, different number excludes it.
                    if (episode is not null && (sub.Season ?? target.Season) != target.Season) continue;
                    if (episode is not null && (sub.Episode ?? target.EpisodeNumber) != target.EpisodeNumber) continue;
                }
                if (episode is null && sub.Year is not null && item.ProductionYear is not null
                    && Math.Abs(sub.Year.Value - item.ProductionYear.Value) > 1)
                {
                    continue;
                }
                MatchResult match;
                // A hash match means the subtitle was made for these very bytes, so it is ranked
                // Perfect with score 100.
                if (sub.HashMatch)
                {
                    // aceleași bytes ca fișierul redat: corespondență exactă, fără ambiguitate de release
                    match = new MatchResult(MatchLevel.Perfect, 100, L.T("același fișier video (hash)", "same video file (hash)"), false, false);
                }
                else
                {
                    var release = !string.IsNullOrWhiteSpace(sub.Release) ? sub.Release! : (sub.FileName ?? string.Empty);
                    var info = ReleaseInfo.Parse(release);
                    // release-ul fără sezon/episodul corect se privește ca episodul cerut
                    if (episode is not null && !(info.Season == target.Season && info.Episode == target.EpisodeNumber))
                    {
                        info = ReleaseInfo.Parse($"{release}.S{target.Season:D2}E{target.EpisodeNumber:D2}");
                    }
                    match = SubtitleMatcher.Compare(video, info, null, release);
                }
                ranked.Add((sub, match));
            }
            if (ranked.Count == 0)
            {
                return new SourceOutcome("NotFound", found.Count == 0 ? L.T("nimic", "nothing") :
                    aiOnly ? L.T($"{found.Count} rezultate, niciunul tradus AI pentru acest episod/an", $"{found.Count} results, none AI-translated for this episode/year") : L.T($"{found.Count} rezultate, niciunul făcut de om pentru acest episod/an", $"{found.Count} results, none human-made for this episode/year"));
            }
            // mai întâi gradul de potrivire cu fișierul (hash, apoi numele), la egalitate cele de încredere,
            // cele fără marcaj HI, apoi cele cu descărcări multe
            ranked = ranked.OrderByDescending(r => r.Match.Level).ThenByDescending(r => r.Match.Score)
                .ThenByDescending(r => r.Sub.FromTrusted).ThenBy(r => r.Sub.HearingImpaired)
                .ThenByDescending(r => r.Sub.DownloadCount).ToList();
            var rejected = new List<string>();
            var tried = 0;
            foreach (var (sub, match) in ranked)
            {
            // Here the cap is checked only after the accept test, so results rejected by name do
            // not count toward it; only actual downloads do.
            var byName = match.Accepted(target.Mode) && match.Level >= minLevel;
                if (!byName && !CanVerifyBySync(target, match, minLevel))
                {
                    rejected.Add($"{sub.Release ?? sub.FileName}: " + match.Level.ToString().ToLowerInvariant() + ", " + match.Reason);
                    continue;
                }
                if (tried >= Math.Max(1, Settings.MaxArchivesPerAttempt))
                {
                    break; // plafon de siguranță: fiecare descărcare cheltuiește din bugetul zilnic
                }
                tried++;
                OsDownload download;
                try
                {
                    download = await _openSubtitles.DownloadAsync(apiKey, token, sub.FileId, cancellationToken).ConfigureAwait(false);
                }
                catch (QuotaExceededException ex)
                {
                    lock (State.Lock)
                    {
                        // Only a server refusal clears the remaining count; a reset time already
                        // known is kept, otherwise twelve hours from now is assumed.
                        if (ex.Source != "budget")
                        {
                            State.OsRemaining = 0;
                            State.OsResetAt ??= DateTimeOffset.Now.AddHours(12);
                        }
                    }
                    return new SourceOutcome("NotFound", ex.Message);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning("OpenSubtitles: fisierul {0} nu s-a putut descarca: {1}", sub.FileId, ex.Message);
                    rejected.Add(sub.Describe() + ": " + ex.Message);
                    continue;
                }
                lock (State.Lock)
                {
                    // Each successful download reports the server's remaining count and reset
                    // time, which replace the stored values.
                    State.OsRemaining = download.Remaining;
                    State.OsResetAt = download.ResetAt;
                }
                // The extension comes from the downloaded name, then the result's name; anything
                // not in the subtitle list becomes srt.
                var extension = Path.GetExtension(download.FileName ?? sub.FileName ?? string.Empty).TrimStart('.').ToLowerInvariant();
                if (!SubtitleArchive.SubtitleExtensions.Contains(extension))
                {
                    extension = "srt"; // convertorul lor livrează srt
                }
                // Markers come from the release name and the source's hearing-impaired flag.
                var flags = SubtitleFlags.Detect(sub.Release ?? sub.FileName ?? string.Empty, sub.HearingImpaired);
                var saved = TryAcceptAndWrite(target, download.Data, extension, sub.Describe(), !byName, flags, rejected, out var encoding, out var correction);
                if (saved is not null)
                {
                    var detail = $"{Path.GetFileName(saved)} ← OpenSubtitles {sub.Describe()}: {match.Reason}"
                                 + (correction.Length > 0 ? "; " + correction : string.Empty)
                                 + (encoding.StartsWith("utf", StringComparison.Ordinal) ? string.Empty : L.T(" [convertit din " + encoding + "]", " [converted from " + encoding + "]"));
                    // A non-numeric id leaves subId at zero.
                    int.TryParse(sub.Id, out var subId);
                    return new SourceOutcome("Downloaded", detail)
                    {
                        Source = "OpenSubtitles", File = saved, SubtitleId = subId, Ai = aiOnly,
                        Level = byName ? match.Level.ToString() : "Verified"
                    };
                }
            }
            return new SourceOutcome("NoMatch", L.T($"{ranked.Count} rezultate, {tried} descărcate, nicio subtitrare pentru acest release: ", $"{ranked.Count} results, {tried} downloaded, no subtitle for this release: ") + string.Join("; ", rejected.Take(6)));
        }

        private async Task<string?> OpenSubtitlesTokenAsync(string apiKey, CancellationToken cancellationToken)
        {
            var username = Settings.OpenSubtitlesUsername.Trim();
            var password = Plugin.Secret("OpenSubtitlesPassword");
            // Both a username and a password are needed; otherwise searches run without a token.
            if (username.Length == 0 || password.Length == 0)
            {
                return null;
            }
            lock (State.Lock)
            {
                // A token younger than 20 hours is reused together with the base URL it was issued
                // for.
                if (State.OsToken is not null && State.OsTokenAt is not null
                    && DateTimeOffset.Now - State.OsTokenAt < TimeSpan.FromHours(20))
                {
                    if (State.OsBaseUrl is not null)
                    {
                        _openSubtitles.BaseUrl = State.OsBaseUrl; // site-ul autentificat
                    }
                    return State.OsToken;
                }
            }
            try
            {
                // An environment variable can replace the default base URL before login; the URL
                // in use after login is stored with the token.
                _openSubtitles.BaseUrl = Environment.GetEnvironmentVariable("ROSUB_OPENSUBTITLES_URL") ?? OpenSubtitlesClient.DefaultBaseUrl;
                var token = await _openSubtitles.LoginAsync(apiKey, username, password, cancellationToken).ConfigureAwait(false);
                lock (State.Lock)
                {
                    State.OsToken = token;
                    State.OsTokenAt = DateTimeOffset.Now;
                    State.OsBaseUrl = _openSubtitles.BaseUrl;
                }
                return token;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed login is logged and treated like missing credentials.
                _logger.LogWarning("OpenSubtitles: autentificarea a esuat, se continua doar cu cheia API: {0}", ex.Message);
                return null;
            }
        }

        private async Task<List<OsSubtitle>> OpenSubtitlesSearchAsync(string apiKey, string? token,
            Dictionary<string, string> parameters, bool force, CancellationToken cancellationToken)
        {
            // The cache file is named after the sanitized query. force skips reading the cache but
            // still rewrites it, and the file's age decides its lifetime (at least one hour).
            var query = OpenSubtitlesClient.BuildQuery(parameters);
            var cacheFile = Path.Combine(_stateDir, "search", "os_" + Sanitize(query) + ".json");
            var ttl = TimeSpan.FromHours(Math.Max(1, Settings.SearchCacheHours));
            if (!force && File.Exists(cacheFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cacheFile) < ttl)
            {
                try
                {
                    var cached = JsonSerializer.Deserialize<List<OsSubtitle>>(await File.ReadAllTextAsync(cacheFile, cancellationToken).ConfigureAwait(false));
                    if (cached is not null)
                    {
                        return cached;
                    }
                }
                catch
                {
                    // cache corupt: se caută din nou
                }
            }
            // The fresh results are written to the cache before they are returned.
            var results = await _openSubtitles.SearchAsync(apiKey, token, parameters, cancellationToken).ConfigureAwait(false);
            await File.WriteAllTextAsync(cacheFile, JsonSerializer.Serialize(results), cancellationToken).ConfigureAwait(false);
            return results;
        }

        private ItemRecord Deferred(ItemRecord record, string reason)
        {
            // se reia după miezul nopții, când bugetul zilnic se reînnoiește
            var tomorrow = DateTime.Today.AddDays(1);
            // 00:10 local time the next day, ten minutes after the daily budget turns over.
            var next = new DateTimeOffset(tomorrow.AddMinutes(10));
            // countAttempt false keeps deferrals out of Attempts, which is what lets the
            // constructor recognize never-tried deferred records.
            return Finish(record, "Deferred", reason + L.T(" (se reia la ", " (resumes on ") + next.ToString("dd.MM HH:mm") + ")", next, countAttempt: false);
        }

        private ItemRecord Finish(ItemRecord record, string status, string? detail, DateTimeOffset? next, bool countAttempt = true)
        {
            if (!countAttempt)
            {
                // The decrement undoes the increment made at the start of ProcessCoreAsync, never
                // going below zero.
                record.Attempts = Math.Max(0, record.Attempts - 1);
            }
            record.Status = status;
            record.Detail = detail;
            record.NextAttempt = next;
            // Only failure states are logged here; downloads are logged by FinishDownloaded, and
            // HasSubtitle, Skipped and NoIds are not logged.
            if (status is "NotFound" or "NoMatch")
            {
                State.Log(status.ToLowerInvariant(), record.Id, record.Name, detail ?? status);
            }
            else if (status is "Error" or "Deferred")
            {
                State.Log(status == "Error" ? "error" : "quota", record.Id, record.Name, detail ?? status);
            }
            return record;
        }

        private DateTimeOffset? RetryAt(ItemRecord record, BaseItem item)
        {
            var age = DateTimeOffset.Now - item.DateCreated;
            // Items older than RetryDays (at least one day) get no automatic retry, and the note
            // is appended to Detail.
            if (age.TotalDays > Math.Max(1, Settings.RetryDays))
            {
                record.Detail += L.T($" (nu se mai reîncearcă automat: element mai vechi de {Settings.RetryDays} zile)", $" (no more automatic retries: item older than {Settings.RetryDays} days)");
                return null;
            }
            // Attempts includes the current try: 1 gives one day, 2 two days, 3 four days, 4 to 6
            // a week, 7 and more two weeks.
            var days = record.Attempts switch
            {
                <= 1 => 1,
                2 => 2,
                3 => 4,
                <= 6 => 7,
                _ => 14
            };
            return DateTimeOffset.Now.AddDays(days);
        }

        private ItemRecord GetRecord(BaseItem item, string language = "ro")
        {
            // Returns the existing record or creates one, and refreshes its name, path and kind
            // from the item on every call.
            lock (State.Lock)
            {
                var key = RecordKey(item.Id, language);
                if (!State.Items.TryGetValue(key, out var record))
                {
                    record = new ItemRecord { Id = item.Id.ToString("N"), Language = Langs.ToTwo(language) ?? language };
                    State.Items[key] = record;
                }
                record.InternalId = item.Id;
                record.Name = DisplayName(item);
                record.Path = item.Path ?? string.Empty;
                record.Kind = item is Episode ? "Episode" : "Movie";
                return record;
            }
        }

        public static string DisplayName(BaseItem item)
        {
            if (item is Episode e)
            {
                var series = e.SeriesName ?? e.Series?.Name ?? string.Empty;
                // Example: "Show S01E02 Pilot"; missing season or episode numbers print as 00, and
                // a missing series name leaves only the rest after trimming.
                return $"{series} S{e.ParentIndexNumber ?? 0:D2}E{e.IndexNumber ?? 0:D2} {e.Name}".Trim();
            }
            // Films get the year in parentheses when known, e.g. "Film (2019)".
            return item.ProductionYear is null ? item.Name : $"{item.Name} ({item.ProductionYear})";
        }

        /// <summary>Rata de cadre a fluxului video, pentru subtitrările cu timpi în cadre; null dacă nu se știe.</summary>
        private static double? VideoFps(BaseItem item)
        {
            var stream = (item as MediaBrowser.Controller.Entities.Video)?.GetDefaultVideoStream();
            var fps = stream?.AverageFrameRate ?? stream?.RealFrameRate;
            // The average frame rate is preferred over the real one; values of 1 or below, or
            // unknown, give null.
            return fps is > 1 and var value ? value : null;
        }

        /// <summary>Serialul unui episod, căutat printre părinți când proprietatea Series lipsește.</summary>
        private static Series? FindSeries(Episode episode)
        {
            // Walks up the parent chain until a Series is found or the chain ends.
            BaseItem? parent = episode.GetParent();
            while (parent is not null && parent is not Series)
            {
                parent = parent.GetParent();
            }
            return parent as Series;
        }

        public List<(string field, string value)> GetSearchIds(BaseItem item)
        {
            // Episodes are searched by their series ids, since both services take the series id
            // with season and episode numbers.
            BaseItem? target = item is Episode ep ? ep.Series ?? FindSeries(ep) : item;
            var list = new List<(string, string)>();
            if (target?.ProviderIds is null)
            {
                return list;
            }
            // IMDb comes before TMDb, which is the order SearchAsync tries them in.
            if (target.ProviderIds.TryGetValue(MetadataProvider.Imdb.ToString(), out var imdb) && !string.IsNullOrWhiteSpace(imdb))
            {
                list.Add(("imdbid", imdb.Trim()));
            }
            if (target.ProviderIds.TryGetValue(MetadataProvider.Tmdb.ToString(), out var tmdb) && !string.IsNullOrWhiteSpace(tmdb))
            {
                list.Add(("tmdbid", tmdb.Trim()));
            }
            return list;
        }

        public async Task<List<SubsRoItem>> SearchAsync(List<(string field, string value)> ids, bool force, CancellationToken cancellationToken)
        {
            // Ids are tried in order and the first non-empty result wins; later ids are not
            // queried.
            foreach (var id in ids)
            {
                var items = await SearchOneAsync(id.field, id.value, force, cancellationToken).ConfigureAwait(false);
                if (items.Count > 0)
                {
                    return items;
                }
            }
            return new List<SubsRoItem>();
        }

        private async Task<List<SubsRoItem>> SearchOneAsync(string field, string value, bool force, CancellationToken cancellationToken)
        {
            // Example: field "imdbid" with value "tt0133093" caches to "imdbid_tt0133093_ro.json";
            // force skips reading this file but still rewrites it.
            var cacheFile = Path.Combine(_stateDir, "search", field + "_" + Sanitize(value) + "_ro.json");
            var ttl = TimeSpan.FromHours(Math.Max(1, Settings.SearchCacheHours));
            if (!force && File.Exists(cacheFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cacheFile) < ttl)
            {
                try
                {
                    var cached = JsonSerializer.Deserialize<List<SubsRoItem>>(await File.ReadAllTextAsync(cacheFile, cancellationToken).ConfigureAwait(false));
                    if (cached is not null)
                    {
                        return cached;
                    }
                }
                catch
                {
                    // cache corupt: se cauta din nou
                }
            }
            var results = await _client.SearchAsync(Plugin.Secret("ApiKey"), field, value, "ro", cancellationToken).ConfigureAwait(false);
            await File.WriteAllTextAsync(cacheFile, JsonSerializer.Serialize(results), cancellationToken).ConfigureAwait(false);
            return results;
        }

        public async Task<byte[]> GetArchiveAsync(string apiKey, int subtitleId, CancellationToken cancellationToken)
        {
            // Archives are cached by subtitle id for ArchiveCacheDays (at least one day), and
            // force does not bypass this cache.
            var cacheFile = Path.Combine(_stateDir, "archives", subtitleId + ".bin");
            var ttl = TimeSpan.FromDays(Math.Max(1, Settings.ArchiveCacheDays));
            if (File.Exists(cacheFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cacheFile) < ttl)
            {
                return await File.ReadAllBytesAsync(cacheFile, cancellationToken).ConfigureAwait(false);
            }
            var data = await _client.DownloadAsync(apiKey, subtitleId, cancellationToken).ConfigureAwait(false);
            // A response that is not a known archive format is rejected before caching, so it is
            // never stored.
            if (SubtitleArchive.DetectFormat(data) == "unknown")
            {
                throw new SubsRoApiException(L.T("răspunsul nu e o arhivă (zip/rar/7z)", "the response is not an archive (zip/rar/7z)"));
            }
            SafePaths.WriteAtomic(cacheFile, data);
            return data;
        }

        public async Task<SubsRoQuota> CheckQuotaAsync(string apiKey, CancellationToken cancellationToken)
        {
            // The returned quota and the time it was read are stored and saved at once.
            var quota = await _client.GetQuotaAsync(apiKey, cancellationToken).ConfigureAwait(false);
            lock (State.Lock)
            {
                State.ServerQuota = quota;
                State.ServerQuotaAt = DateTimeOffset.Now;
            }
            SaveState();
            return quota;
        }

        /// <summary>Curăță cache-urile (căutări, arhive) mai vechi de timpul de păstrare: rulează la
        /// fiecare trecere a backfill-ului.</summary>
        public void CleanCaches()
        {
            // Deletes files older than the given lifetime; a folder that does not exist is
            // ignored.
            void Clean(string dir, TimeSpan ttl)
            {
                if (!Directory.Exists(dir))
                {
                    return;
                }
                foreach (var file in Directory.GetFiles(dir))
                {
                    try
                    {
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > ttl)
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                        // fișierul poate fi folosit în acest moment: data viitoare
                    }
                }
            }
            // The same minimum lifetimes as the readers use: search results at least one hour,
            // archives at least one day.
            Clean(Path.Combine(_stateDir, "search"), TimeSpan.FromHours(Math.Max(1, Settings.SearchCacheHours)));
            Clean(Path.Combine(_stateDir, "archives"), TimeSpan.FromDays(Math.Max(1, Settings.ArchiveCacheDays)));
        }

        private static string Sanitize(string value)
        {
            // Letters, digits, '-' and '_' are kept and everything else becomes '_', then the
            // result is cut to 150 characters; example: "a b/c" becomes "a_b_c".
            var safe = new string(value.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            return safe.Length > 150 ? safe[..150] : safe;
        }

        /// <summary>Clasarea fișierelor dintr-o arhivă după potrivirea cu fișierul video, apoi srt întâi,
        /// apoi după mărime.</summary>
        public static List<ChosenSubtitle> RankEntries(ReleaseInfo video, SubsRoItem item,
            List<ArchiveEntry> entries, (int? season, int? episode)? embyEpisode)
        {
            var ranked = new List<ChosenSubtitle>();
            foreach (var entry in entries)
            {
                var candidate = ReleaseInfo.Parse(entry.FileName);
                // The entry's parent folder name is parsed too, as extra context for the
                // comparison.
                var parentFile = entry.Folder.Length > 0 ? ReleaseInfo.Parse(entry.Folder.Split('/').Last()) : null;
                var target = video;
                // When the library's episode numbers differ from those parsed from the video name,
                // the target is rebuilt with the library's numbers; example: parsed S01E05 but the
                // library says S02E01 gives "Base.S02E01", and a missing season becomes 1.
                if (embyEpisode is { } numbers && numbers.episode is not null
                    && (numbers.season != video.Season || numbers.episode != video.Episode))
                {
                    // numerotarea din Jellyfin are întâietate față de cea din numele fișierului
                    target = ReleaseInfo.Parse($"{video.Base}.S{numbers.season ?? 1:D2}E{numbers.episode:D2}");
                }
                ranked.Add(new ChosenSubtitle(item, entry, SubtitleMatcher.Compare(target, candidate, parentFile, item.Text)));
            }
            // Ordering: match level, then score, then srt before other formats, then larger files
            // first.
            return ranked.OrderByDescending(c => c.Match.Level).ThenByDescending(c => c.Match.Score)
                .ThenByDescending(c => c.Entry.Extension == "srt").ThenByDescending(c => c.Entry.Size).ToList();
        }

        private string WriteSubtitle(BaseItem item, string language, string extension, byte[] raw, string text, string suffix = "")
        {
            var folder = Path.GetDirectoryName(item.Path!);
            var baseName = Path.GetFileNameWithoutExtension(item.Path!);
            var romanian = Langs.Same(language, "ro");
            // Romanian uses the configured tag when SafePaths accepts it, otherwise "ro"; other
            // languages use their two-letter code, which must pass IsLanguageCode.
            var code = romanian ? (SafePaths.SafeTag(Settings.LanguageTag) ?? "ro") : Langs.ToTwo(language)!;
            if (!romanian && !SafePaths.IsLanguageCode(code))
            {
                throw new InvalidOperationException(L.T("cod de limbă nevalid: " + language, "invalid language code: " + language));
            }
            extension = extension.ToLowerInvariant();
            if (!SubtitleArchive.SubtitleExtensions.Contains(extension)
                || (suffix.Length > 0 && SafePaths.SafeTag(suffix) is null))
            {
                throw new InvalidOperationException(L.T("nume de subtitrare nevalid", "invalid subtitle name"));
            }
            // Example: "Film.mkv" with code "ro", suffix ".sdh" and "srt" becomes
            // "Film.ro.sdh.srt" in the video's folder.
            var path = Path.Combine(folder!, $"{baseName}.{code}{suffix}.{extension}");
            if (!SafePaths.IsDirectlyIn(folder!, path))
            {
                throw new InvalidOperationException(L.T("subtitrarea ar ieși din dosarul video", "the subtitle would leave the video folder"));
            }
            byte[] data;
            // With conversion on, the decoded text is written as UTF-8 (with diacritics normalized
            // for Romanian when enabled); otherwise the bytes as received, or as shifted by the
            // sync correction, are written.
            if (Settings.ConvertToUtf8)
            {
                var output = Settings.NormalizeDiacritics && romanian ? SubtitleText.NormalizeDiacritics(text) : text;
                data = SubtitleText.EncodeUtf8(output);
            }
            else
            {
                data = raw;
            }
            // The write is bracketed by the library monitor's begin and complete calls; complete
            // runs in finally even when the write fails.
            _monitor.ReportFileSystemChangeBeginning(folder!);
            try
            {
                SafePaths.WriteAtomic(path, data);
            }
            finally
            {
                _monitor.ReportFileSystemChangeComplete(folder!, false);
            }
            return path;
        }

        /// <summary>
        /// Descărcarea apare în jurnalul de activitate al serverului; eșecul nu deranjează căutarea.
        /// </summary>
        private void LogActivity(BaseItem item, string title, string message)
        {
            // Blocks on the activity call; any failure is logged at debug level and does not
            // affect the download.
            if (!Settings.NotifyDownloads || _activity is null)
            {
                return;
            }
            try
            {
                _activity.CreateAsync(new Jellyfin.Database.Implementations.Entities.ActivityLog(
                    title + ": " + DisplayName(item), "Rosub.Subtitle", Guid.Empty)
                {
                    Overview = message,
                    ShortOverview = Shorten(message),
                    ItemId = item.Id.ToString("N"),
                    LogSeverity = LogLevel.Information
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Jurnalul de activitate: {0}", ex.Message);
            }
        }

        /// <summary>Rezumatul zilei în jurnalul de activitate (fără bibliotecă/element: apare la
        /// administrare); eșecul nu deranjează procesarea.</summary>
        private Task NotifyAsync(string title, string message, CancellationToken cancellationToken)
        {
            if (_activity is null)
            {
                return Task.CompletedTask;
            }
            // The try covers creating the activity entry; the returned task is awaited by the
            // caller.
            try
            {
                return _activity.CreateAsync(new Jellyfin.Database.Implementations.Entities.ActivityLog(
                    title, "Rosub.Summary", Guid.Empty)
                {
                    Overview = message,
                    ShortOverview = Shorten(message),
                    LogSeverity = LogLevel.Information
                });
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Rezumat: {0}", ex.Message);
                return Task.CompletedTask;
            }
        }

        /// <summary>Cere serverului reîmprospătarea elementului, ca noua subtitrare să fie găsită.</summary>
        public void RequestRefresh(BaseItem item, string subtitleFile)
        {
            try
            {
                // ValidationOnly without replacing metadata, at high priority, so the new external
                // file is picked up without a full metadata refresh.
                _providers.QueueRefresh(item.Id,
                    new MetadataRefreshOptions(new DirectoryService(_fileSystem))
                    {
                        MetadataRefreshMode = MetadataRefreshMode.ValidationOnly,
                        ReplaceAllMetadata = false
                    }, RefreshPriority.High);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("nu pot cere reimprospatarea pentru {0}: {1}", item.Name, ex.Message);
            }
        }

        /// <summary>Ce spune Rosub despre un element și o limbă: „ai”, „downloaded”, „has”, „notfound”,
        /// „skipped”, „pending” (încă nu s-a căutat), „disabled” (limbă neactivă) sau „unknown”.</summary>
        public string Verdict(Guid itemId, string language)
        {
            var item = _library.GetItemById(itemId);
            if (item is null)
            {
                return "unknown";
            }
            // A language that is not a current target gives "disabled" before any record is
            // consulted.
            if (!TargetLanguages(item).Contains(Langs.ToTwo(language) ?? language))
            {
                return "disabled";
            }
            lock (State.Lock)
            {
                if (!State.Items.TryGetValue(RecordKey(itemId, language), out var record))
                {
                    return "pending";
                }
                // Deferred, NoIds and Error all fall under "pending"; only downloads from AISub
                // read as "ai".
                return record.Status switch
                {
                    "Downloaded" => record.Source == "AISub" ? "ai" : "downloaded",
                    "HasSubtitle" => "has",
                    "NotFound" or "NoMatch" => "notfound",
                    "Skipped" or "Removed" => "skipped",
                    _ => "pending"
                };
            }
        }

        /// <summary>SubAI a produs o traducere provizorie: se înregistrează ca atare (re-check periodic).</summary>
        public string? RegisterProvisional(Guid itemId, string language, string path, string detail)
        {
            var item = _library.GetItemById(itemId);
            // Returns null on success and a short reason on failure; the file must exist and be a
            // subtitle of the item's video.
            if (item is null || !File.Exists(path))
            {
                return "item or file missing";
            }
            if (string.IsNullOrEmpty(item.Path) || !SafePaths.IsSubtitleOf(item.Path, path))
            {
                return "path is not a subtitle file next to the video";
            }
            var record = GetRecord(item, language);
            var hash = HashFile(path);
            lock (State.Lock)
            {
                if (record.SubtitleHash is not null)
                {
                    // The previous hash is dropped from Produced so only the registered file
                    // counts as the plugin's.
                    State.Produced.Remove(record.SubtitleHash);
                }
                record.Status = "Downloaded";
                record.Source = "AISub";
                record.SubtitleFile = path;
                record.SubtitleId = null;
                record.Provisional = true;
                record.RecheckKind = "ai";
                record.MatchLevel = null;
                // With the video missing, the size is zero, which keeps this record out of the
                // replaced-video check in RunBackfillAsync.
                record.VideoSize = File.Exists(item.Path) ? new FileInfo(item.Path).Length : 0;
                record.SubtitleHash = hash;
                record.DownloadMessage = Path.GetFileName(path) + " ← AISub: " + detail
                                         + L.T($" [generată cu AI, provizoriu: la fiecare {Math.Max(1, Settings.AiRecheckDays)} zile se caută una făcută de om]",
                                               $" [AI-generated, provisional: a human-made one is searched every {Math.Max(1, Settings.AiRecheckDays)} days]");
                record.Detail = record.DownloadMessage;
                record.NextAttempt = DateTimeOffset.Now.AddDays(Math.Max(1, Settings.AiRecheckDays));
                State.Produced[hash] = new ProducedSubtitle
                {
                    ItemId = record.Id, VideoPath = item.Path!, VideoSize = record.VideoSize
                };
            }
            State.Log("downloaded", record.Id, record.Name, record.DownloadMessage);
            SaveState();
            return null;
        }

        /// <summary>Elementele fără subtitrare românească.</summary>
        public BaseItem[] FindMissing()
        {
            return FindMissing("ro");
        }

        /// <summary>Candidații la căutare: elemente (filme, episoade) cărora le lipsește subtitrarea în
        /// cel puțin una dintre limbile active, cele mai noi întâi.</summary>
        public BaseItem[] FindMissingAny()
        {
            // "orig" is skipped here, so only explicitly listed languages select items; duplicates
            // across languages are kept once, newest first.
            var seen = new HashSet<Guid>();
            var found = new List<BaseItem>();
            foreach (var language in Settings.EnabledLanguages().Where(l => l != "orig"))
            {
                foreach (var item in FindMissing(language))
                {
                    if (seen.Add(item.Id))
                    {
                        found.Add(item);
                    }
                }
            }
            return found.OrderByDescending(i => i.DateCreated).ToArray();
        }

        /// <summary>Elementele din bibliotecile alese care nu au subtitrare în limba cerută, cele mai noi întâi.</summary>
        public BaseItem[] FindMissing(string language)
        {
            HashSet<Guid>? missing = null;
            List<BaseItem>? snapshot = null;
            // o limbă are mai multe coduri (ex. ro, rum, ron): elementul lipsește doar dacă nu are
            // subtitrare sub niciunul dintre ele
            foreach (var code in Langs.Codes(language))
            {
                // filmele și episoadele fără subtitrare cu acest cod, cele mai noi întâi
                var query = new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { Jellyfin.Data.Enums.BaseItemKind.Movie, Jellyfin.Data.Enums.BaseItemKind.Episode },
                    Recursive = true,
                    IsVirtualItem = false,
                    OrderBy = new[]
                    {
                        (Jellyfin.Data.Enums.ItemSortBy.DateCreated, Jellyfin.Database.Implementations.Enums.SortOrder.Descending)
                    }
                };
                // The query matches the EmbeddedCounts setting: either any subtitle track or only
                // external tracks count as present.
                if (Settings.EmbeddedCounts)
                {
                    query.HasNoSubtitleTrackWithLanguage = code;
                }
                else
                {
                    query.HasNoExternalSubtitleTrackWithLanguage = code;
                }
                var page = _library.GetItemList(query);
                var ids = page.Select(i => i.Id).ToHashSet();
                if (missing is null)
                {
                    missing = ids;
                    // The first query's list keeps the newest-first order, and later queries only
                    // narrow the id set.
                    snapshot = page.ToList();
                }
                else
                {
                    missing.IntersectWith(ids);
                }
            }
            // With no codes at all, the result is empty; the eligibility filter removes items
            // outside the selected libraries or without a file.
            return (snapshot ?? new List<BaseItem>())
                .Where(i => missing!.Contains(i.Id) && IsEligible(i, out _))
                .ToArray();
        }

        /// <summary>One night pass: first the waiting priority requests, then the subtitles that are missing
        /// in the configured languages, then the replaced video files, then the re-checks of AI translations
        /// (and optionally the upgrades) that have reached the end of their period. The daily request budget
        /// applies in all phases.</summary>
        public async Task RunBackfillAsync(IProgress<double>? progress, CancellationToken cancellationToken)
        {
            // Without a full license the pass is skipped but reported as complete.
            if (!LicenseGate.AllowsFull)
            {
                _logger.LogInformation("Verificarea zilnica sarita: {0}", LicenseGate.Reason);
                progress?.Report(100);
                return;
            }
            // A pass already in progress makes this call return at once.
            if (BackfillProgress is not null)
            {
                return;
            }
            BackfillProgress = 0;
            var downloaded = 0;
            var checkedCount = 0;
            var skipped = 0;
            var deferred = false;
            try
            {
                CleanCaches();
                // mai întâi cererile prioritare care așteaptă (amânate ori fără identificatori)
                var priorityDone = 0;
                // Priority requests go first, each only for its own language; an item no longer in
                // the library just loses the flag.
                foreach (var waiting in PriorityWaiting())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var waitingItem = _library.GetItemById(waiting.InternalId);
                    if (waitingItem is null)
                    {
                        waiting.Priority = false;
                        continue;
                    }
                    var first = await ProcessAsync(waitingItem, false, cancellationToken, priority: true, onlyLanguage: waiting.Language)
                        .ConfigureAwait(false);
                    priorityDone++;
                    // A deferral means the budget is spent, so later phases are skipped.
                    if (first.Status == "Deferred")
                    {
                        deferred = true;
                        break;
                    }
                }
                // apoi elementele fără subtitrare în limbile active
                var items = deferred ? Array.Empty<BaseItem>() : FindMissingAny();
                _logger.LogInformation("{0} filme/episoade fara subtitrare romaneasca", items.Length);
                for (var i = 0; i < items.Length; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Progress covers only the missing-subtitle phase, from 0 up to just under
                    // 100.
                    BackfillProgress = 100.0 * i / Math.Max(1, items.Length);
                    progress?.Report(BackfillProgress.Value);
                    var item = items[i];
                    var langs = TargetLanguages(item);
                    // dacă toate limbile sunt programate pentru mai târziu, elementul se sare
                    if (langs.All(l => IsScheduledLater(item, l)))
                    {
                        skipped++;
                        continue;
                    }
                    var record = await ProcessAsync(item, false, cancellationToken, respectSchedule: true).ConfigureAwait(false);
                    checkedCount++;
                    if (record.Status == "Downloaded")
                    {
                        downloaded++;
                    }
                    else if (record.Status == "Deferred")
                    {
                        deferred = true;
                        break;
                    }
                }
                var rematched = 0;
                // fișierele video înlocuite după descărcare: se caută din nou
                if (!deferred && Settings.RematchOnReplace)
                {
                    List<ItemRecord> produced;
                    lock (State.Lock)
                    {
                        // Downloaded records with a known video size are the candidates for
                        // detecting a replaced video.
                        produced = State.Items.Values.Where(r => r.Status == "Downloaded" && r.VideoSize > 0).ToList();
                    }
                    foreach (var record in produced)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var video = new FileInfo(record.Path);
                        // Unchanged size at the stored path means the video was not replaced.
                        if (video.Exists && video.Length == record.VideoSize)
                        {
                            continue;
                        }
                        // calea veche poate să nu mai existe: elementul se caută după id
                        var current = _library.GetItemById(record.InternalId);
                        if (current is null || string.IsNullOrEmpty(current.Path))
                        {
                            // An item gone from the library is marked Removed and gets no further
                            // searches or rechecks.
                            record.Status = "Removed";
                            record.NextAttempt = null;
                            record.RecheckKind = null;
                            continue;
                        }
                        record.Path = current.Path; // elementul redenumit își păstrează id-ul
                        var after = new FileInfo(current.Path);
                        // The size is checked again at the library's current path; a rename with
                        // the same size is not a replacement.
                        if (!after.Exists || after.Length == record.VideoSize)
                        {
                            continue;
                        }
                        var r = await ProcessAsync(current, false, cancellationToken, onlyLanguage: record.Language).ConfigureAwait(false);
                        rematched++;
                        if (r.Status == "Deferred")
                        {
                            deferred = true;
                            break;
                        }
                    }
                }
                var replaced = 0;
                var rechecked = 0;
                if (!deferred)
                {
                    List<ItemRecord> due;
                    lock (State.Lock)
                    {
                        // Due rechecks: a recheck kind, a past NextAttempt, and the matching
                        // setting still allowing that kind.
                        due = State.Items.Values.Where(r => r.RecheckKind is not null && r.NextAttempt is { } n && n <= DateTimeOffset.Now
                                                            && (r.RecheckKind == "ai" ? !AiNever : Settings.UpgradeEnabled)).ToList();
                    }
                    foreach (var record in due)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var item = _library.GetItemById(record.InternalId);
                        if (item is null)
                        {
                            // For an item gone from the library, the recheck is cancelled and the
                            // record left as it is.
                            record.Provisional = false;
                            record.RecheckKind = null;
                            record.NextAttempt = null;
                            continue;
                        }
                        var before = record.SubtitleHash;
                        var r = await ProcessAsync(item, false, cancellationToken, onlyLanguage: record.Language).ConfigureAwait(false);
                        rechecked++;
                        // The hash is captured before processing, so a changed hash after a
                        // Downloaded result means the file was actually replaced.
                        if (r.Status == "Downloaded" && r.SubtitleHash != before)
                        {
                            replaced++;
                        }
                        else if (r.Status == "Deferred")
                        {
                            deferred = true;
                            break;
                        }
                    }
                }
                var priorityPart = priorityDone > 0 ? L.T($"{priorityDone} elemente noi în așteptare procesate; ", $"{priorityDone} new waiting items processed; ") : string.Empty;
                var summary = priorityPart + L.T($"{items.Length} fără subtitrare, {checkedCount} verificate, {downloaded} descărcate, {skipped} programate pentru mai târziu",
                                        $"{items.Length} without subtitles, {checkedCount} checked, {downloaded} downloaded, {skipped} scheduled for later")
                              + (rematched > 0 ? L.T($", {rematched} fișiere video înlocuite reverificate", $", {rematched} replaced video files rechecked") : string.Empty)
                              + (rechecked > 0 ? L.T($", {rechecked} reverificate (AI/upgrade), {replaced} înlocuite", $", {rechecked} rechecked (AI/upgrade), {replaced} replaced") : string.Empty)
                              + (deferred ? L.T("; oprit: bugetul zilnic s-a consumat", "; stopped: the daily budget is used up") : string.Empty);
                lock (State.Lock)
                {
                    State.LastBackfill = DateTimeOffset.Now;
                    State.LastBackfillSummary = summary;
                }
                State.Log("info", null, null, L.T("Verificare completă: ", "Full check: ") + summary);
                _logger.LogInformation("{0}", summary);
                SaveState();
                // The daily summary is sent only when some search actually ran.
                if (Settings.NotifyDailySummary && (checkedCount > 0 || rechecked > 0 || rematched > 0))
                {
                    await NotifyAsync(L.T("Rosub: subtitrări românești", "Rosub: Romanian subtitles"), summary, cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // Always cleared, even after cancellation, so the next pass is not blocked.
                BackfillProgress = null;
                progress?.Report(100);
            }
        }

        /// <summary>Marcajele unei subtitrări: pentru persoane cu deficiențe de auz (SDH) și forțată.
        /// În numele fișierului se pune cel mult unul dintre ele.</summary>
        public readonly record struct SubtitleFlags(bool Sdh, bool Forced)
        {
            // marcajul SDH ca cuvânt separat în nume (sdh, hi, cc, hearing impaired)
            private static readonly Regex SdhRx = new(@"(?<![a-z0-9])(sdh|hi|cc|hearing[ ._-]?impaired|hipoacuzici)(?![a-z0-9])", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            // forced ori foreign ca cuvânt separat în nume
            private static readonly Regex ForcedRx = new(@"(?<![a-z0-9])(forced|foreign)(?![a-z0-9])", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            /// <summary>Detectează marcajele din numele fișierului (fără extensie) ori din indicatorii
            /// primiți de la sursă.</summary>
            public static SubtitleFlags Detect(string name, bool hearingImpaired = false, bool forced = false)
            {
                // The name is normalized without its extension, and the markers must stand as
                // separate words: "Film.hi.srt" is marked SDH, while "This" is not.
                var letters = ReleaseInfo.Normalize(System.IO.Path.GetFileNameWithoutExtension(name));
                return new SubtitleFlags(hearingImpaired || SdhRx.IsMatch(letters), forced || ForcedRx.IsMatch(letters));
            }
        }

        /// <summary>
        /// Per-search context for one item and language, shared by both sources and by every
        /// candidate checked, including the lazily extracted sync reference.
        /// </summary>
        private sealed class Target
        {
            public Target(BaseItem item, ReleaseInfo video, Episode? episode, MatchMode mode, TimeSpan? duration, double? fps)
            {
                Item = item;
                Video = video;
                Episode = episode;
                Mode = mode;
                Duration = duration;
                Fps = fps;
            }

            public BaseItem Item { get; }
            public ReleaseInfo Video { get; }
            public Episode? Episode { get; }
            public MatchMode Mode { get; }
            public TimeSpan? Duration { get; }
            public double? Fps { get; }
            public string Language { get; init; } = "ro";
            public bool UseSubsRo { get; init; } = true;
            /// <summary>
            /// The library's season and episode numbers are preferred over those parsed from the
            /// file name.
            /// </summary>
            public int? Season => Episode?.ParentIndexNumber ?? Video.Season;
            public int? EpisodeNumber => Episode?.IndexNumber ?? Video.Episode;
            public TimingReference? Reference { get; set; }
            public bool ReferenceTried { get; set; }
        }

        /// <summary>
        /// Status is one of "Downloaded", "Deferred", "NotFound", "NoMatch" or "Skipped"; the init
        /// properties are set only for downloads.
        /// </summary>
        private sealed class SourceOutcome
        {
            public SourceOutcome(string status, string detail)
            {
                Status = status;
                Detail = detail;
            }

            public string Status { get; }
            public string Detail { get; }
            public string? Source { get; init; }
            public string? File { get; init; }
            public int? SubtitleId { get; init; }
            public bool Ai { get; init; }
            public string? Level { get; init; }
        }

        /// <summary>
        /// Downloaded and Deferred are never set together; when neither is set, Detail and NoMatch
        /// describe the failure.
        /// </summary>
        private sealed class PhaseResult
        {
            public SourceOutcome? Downloaded { get; init; }
            public string Detail { get; init; } = string.Empty;
            public bool NoMatch { get; init; }
            public string? Deferred { get; init; }
        }
    }
}
