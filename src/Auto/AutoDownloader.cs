/*
 * Queues new movies and episodes from the library and, every 20 seconds, hands each item whose
 * time has come to the engine, then reschedules or drops it based on the returned status.
 * StartAsync runs Run, which builds the engine, subscribes to library add and update events,
 * reloads priority-waiting records into the queue and starts the timer. StopAsync disposes, which
 * unsubscribes, stops the timer and saves engine state. The pending dictionary is shared by the
 * event handlers and the timer, and its Pending objects are changed in place.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Providers;
using Rosub.Core;

namespace Rosub.Auto;

/// <summary>
/// Automatul: filmele și episoadele noi intră într-o coadă și se procesează după o întârziere;
/// sarcinile amânate se reiau la termen.
/// </summary>
public sealed class AutoDownloader : IHostedService, IDisposable
{
    /// <summary>
    /// NoIds results are retried every 10 minutes this many times; after that they go to the
    /// engine's NextAttempt or one hour.
    /// </summary>
    private const int MaxNoIdsRetries = 6;

    private readonly ILibraryManager _library;
    private readonly ILibraryMonitor _monitor;
    private readonly IProviderManager _providers;
    private readonly MediaBrowser.Model.IO.IFileSystem _fileSystem;
    private readonly MediaBrowser.Controller.MediaEncoding.IMediaEncoder _encoder;
    private readonly MediaBrowser.Model.Activity.IActivityManager _activity;
    private readonly ILogger _logger;
    private Timer? _timer;
    private readonly ConcurrentDictionary<Guid, Pending> _pending = new();
    /// <summary>
    /// 1 while a tick runs and 0 otherwise, set with Interlocked so that overlapping timer
    /// callbacks skip instead of walking the queue twice.
    /// </summary>
    private int _ticking;
    private readonly MediaBrowser.Controller.IServerApplicationHost _appHost;

    public AutoDownloader(
        ILibraryManager library,
        ILibraryMonitor monitor,
        IProviderManager providers,
        MediaBrowser.Model.IO.IFileSystem fileSystem,
        ILoggerFactory loggerFactory,
        MediaBrowser.Controller.MediaEncoding.IMediaEncoder encoder,
        MediaBrowser.Model.Activity.IActivityManager activity,
        MediaBrowser.Controller.Configuration.IServerConfigurationManager serverConfig,
        MediaBrowser.Controller.IServerApplicationHost appHost)
    {
        _appHost = appHost;
        // The delegate reads the culture only when it is called, so later changes to the server
        // settings are picked up.
        Localization.L.Culture = () => serverConfig.Configuration.UICulture;
        _library = library;
        _monitor = monitor;
        _providers = providers;
        _fileSystem = fileSystem;
        _encoder = encoder;
        _activity = activity;
        _logger = loggerFactory.CreateLogger("Rosub");
    }

    public static AutoDownloader? Instance { get; private set; }
    public RosubEngine? Engine { get; private set; }
    public int PendingCount => _pending.Count;

    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Run();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    private void Run()
    {
        var plugin = Plugin.Instance ?? throw new InvalidOperationException("Plugin-ul nu e incarcat.");
        // Secretele se inițializează cu identificatorul sistemului.
        plugin.InitSecrets(_appHost.SystemId, m => _logger.LogInformation("{Message}", m));

        Engine = new RosubEngine(_library, _monitor, _providers, _fileSystem, _logger, plugin.StateDirectory, _encoder, _activity);

        // Instance and the event subscriptions are set only after Engine exists, because the
        // handlers use Engine without a null check.
        Instance = this;
        _library.ItemAdded += OnItemAdded;
        _library.ItemUpdated += OnItemUpdated;

        // Sarcinile amânate se reiau după repornire.
        foreach (var rec in Engine.PriorityWaiting())
            _pending.TryAdd(rec.InternalId, new Pending
            {
                Due = rec.NextAttempt ?? DateTimeOffset.Now,
                // Un NoIds recuperat își păstrează încercările deja consumate.
                Retries = rec.Status == "NoIds" ? rec.Attempts : 0,
            });

        // The first tick comes 20 s after start, then every 20 s, whether or not the previous
        // callback has finished.
        _timer = new Timer(_ => OnTick(), null, Tick, Tick);
        _logger.LogInformation("Pornit: {0} elemente in jurnal, cheie API {1}", Engine.State.Items.Count,
            string.IsNullOrEmpty(Plugin.Secret("ApiKey")) ? "lipsa" : "setata");
    }

    public void Dispose()
    {
        _library.ItemAdded -= OnItemAdded;
        _library.ItemUpdated -= OnItemUpdated;
        _timer?.Dispose();
        Engine?.SaveState();
    }

    /// <summary>Aduce toate sarcinile amânate și restul cozii la scadență imediată.</summary>
    public int ProcessPendingNow()
    {
        // Needs Run to have set Engine. Counts only the priority-waiting records, not the whole
        // queue.
        var n = 0;
        foreach (var rec in Engine.PriorityWaiting())
        {
            _pending.AddOrUpdate(rec.InternalId,
                _ => new Pending { Due = DateTimeOffset.Now },
                (_, p) => { p.Due = DateTimeOffset.Now; return p; });
            n++;
        }

        // Și restul cozii devine scadent acum.
        foreach (var p in _pending.Values) p.Due = DateTimeOffset.Now;

        return n;
    }

    public void Enqueue(MediaBrowser.Controller.Entities.BaseItem item, TimeSpan delay)
    {
        // Keeps the earlier due time: an item due in 5 s that gets a new 60 s request stays at 5
        // s, so repeated events can only bring it forward.
        _pending.AddOrUpdate(
            item.Id,
            _ => new Pending { Due = DateTimeOffset.Now + delay },
            (_, p) =>
            {
                var due = DateTimeOffset.Now + delay;
                p.Due = due < p.Due ? due : p.Due; // când evenimentele se înșiră, să nu se prelungească la nesfârșit
                return p;
            });
    }

    private void OnItemAdded(object sender, ItemChangeEventArgs e)
    {
        if (!Settings.AutoDownload || e.Item is not (MediaBrowser.Controller.Entities.Movies.Movie or MediaBrowser.Controller.Entities.TV.Episode))
            return;
        if (e.Item.IsVirtualItem || !Engine.IsEligible(e.Item, out _))
            return;

        _logger.LogDebug("adaugat {0}, se verifica in {1} s", e.Item.Name, Settings.AddDelaySeconds);
        // The wait is at least 10 s, so a configured 0 or 5 becomes 10.
        Enqueue(e.Item, TimeSpan.FromSeconds(Math.Max(10, Settings.AddDelaySeconds)));
    }

    /// <summary>
    /// O editare a metadatelor unui element aflat în coadă îl aduce la cel mult 30 s de acum.
    /// </summary>
    private void OnItemUpdated(object sender, ItemChangeEventArgs e)
    {
        // Only items already in the queue are affected, and an item due within 30 s keeps its
        // time.
        if ((e.UpdateReason & ItemUpdateType.MetadataEdit) != 0 && _pending.TryGetValue(e.Item.Id, out var p))
        {
            var soon = DateTimeOffset.Now.AddSeconds(30);
            if (p.Due > soon) p.Due = soon;
        }
    }

    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan NoIdsRetry = TimeSpan.FromMinutes(10);

    private void OnTick()
    {
        // Without a full license nothing is processed, and items stay queued for a later tick.
        if (!Licensing.LicenseGate.AllowsFull)
            return;

        if (Interlocked.Exchange(ref _ticking, 1) == 1)
            return;

        try
        {
            var now = DateTimeOffset.Now;
            // Works on a snapshot so the handlers can change the queue meanwhile. Items are taken
            // earliest first, with ties ordered by id descending.
            foreach (var (id, p) in _pending.ToArray().OrderBy(p => p.Value.Due).ThenByDescending(p => p.Key))
            {
                if (p.Due > now) continue;

                var item = _library.GetItemById(id);
                if (item is null)
                {
                    _pending.TryRemove(id, out _);
                    continue;
                }

                // Items are processed one at a time and synchronously, so a slow item delays the
                // rest while the _ticking guard holds back later ticks.
                var rec = Engine.ProcessAsync(item, false, CancellationToken.None, true, null, false).GetAwaiter().GetResult();

                // NoIds: ID-urile pot apărea ulterior în metadate, deci se reîncearcă de câteva ori.
                if (rec.Status == "NoIds" && p.Retries < MaxNoIdsRetries)
                {
                    // The first NoIds sets Retries to 1 and waits 10 minutes. The sixth sets it to
                    // 6, so a seventh NoIds goes to the branch below.
                    p.Retries++;
                    p.Due = DateTimeOffset.Now + NoIdsRetry;
                }
                else if (rec.Status is "Deferred" or "NoIds")
                {
                    // Quota/rate-limit sunt condiții temporare: reia mai târziu fără intervenție.
                    p.Due = rec.NextAttempt ?? DateTimeOffset.Now.AddHours(1);
                }
                else
                {
                    // Any other status ends tracking until the item is added again, reloaded at
                    // start or pulled in by ProcessPendingNow.
                    _pending.TryRemove(id, out _);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception ends this tick, but the unprocessed items stay queued for the next one.
            _logger.LogError(ex, "eroare in coada de descarcare");
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    /// <summary>
    /// Due is when a tick may next process the item, and Retries counts the NoIds retries already
    /// used.
    /// </summary>
    private sealed class Pending
    {
        public DateTimeOffset Due { get; set; }
        public int Retries { get; set; }
    }
}
