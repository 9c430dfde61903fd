/*
 * Sets up a Jellyfin subtitle plugin. A module initializer hooks assembly resolution so that
 * SharpCompress is loaded from a manifest resource inside this assembly. Plugin holds the static
 * Instance and the encrypted SecretStore. It moves listed API key fields out of the saved
 * configuration and into that store, first in InitSecrets and then on each configuration update,
 * and raises ConfigurationChanged after each save. Secret() returns empty text until the
 * constructor and InitSecrets have both run. PluginConfiguration holds the persisted settings, and
 * the registrator adds two hosted services and the subtitle provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Jellyfin.Data.Enums;
using MediaBrowser.Common;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Persistence;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using Rosub.Auto;
using Rosub.Core;
using Rosub.Licensing;
using Rosub.Localization;
using Rosub.Provider;
using Rosub.Secrets;
using Microsoft.Extensions.DependencyInjection;

namespace Rosub;

/// <summary>
/// Embedded third-party libraries (SharpCompress) are stored as manifest resources and
/// loaded from there the first time the runtime asks for them. Resolution is registered
/// in the module initializer, before any of this assembly's types are loaded.
/// </summary>
internal static class EmbeddedLibraries
{
    /// <summary>
    /// Only these simple names are served; any other request gets null, so the runtime keeps
    /// resolving it by other means.
    /// </summary>
    private static readonly string[] Names = new[] { "SharpCompress" };
    private static readonly object Lock = new();
    /// <summary>
    /// Case-insensitive cache, guarded by Lock, so a repeated request returns the same Assembly
    /// instead of loading the bytes a second time.
    /// </summary>
    private static readonly Dictionary<string, Assembly> Loaded = new(StringComparer.OrdinalIgnoreCase);
    private static bool _installed;

    /// <summary>Runs once, before Jellyfin loads anything from this assembly.</summary>
    [ModuleInitializer]
    internal static void Install()
    {
        lock (Lock)
        {
            // The flag is checked under Lock, so repeated calls never attach the handlers twice.
            if (_installed)
            {
                return;
            }

            _installed = true;

            (AssemblyLoadContext.GetLoadContext(typeof(EmbeddedLibraries).Assembly) ?? AssemblyLoadContext.Default)
                .Resolving += (ctx, name) => Resolve(ctx, name.Name);
            // Requests that reach the AppDomain hook are loaded into the default context, while
            // the Resolving hook loads into this assembly's own context.
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
                Resolve(AssemblyLoadContext.Default, new AssemblyName(args.Name).Name);
        }
    }

    /// <summary>
    /// Returns null when the name is unlisted or the resource is absent, leaving the request to
    /// other resolvers.
    /// </summary>
    private static Assembly? Resolve(AssemblyLoadContext context, string? name)
    {
        if (name == null || !Names.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        lock (Lock)
        {
            if (Loaded.TryGetValue(name, out var loaded))
            {
                return loaded;
            }

            // The resource name is built from the simple name, so "SharpCompress" is read from
            // "Rosub.Libs.SharpCompress.dll".
            using var resource = typeof(EmbeddedLibraries).Assembly
                .GetManifestResourceStream("Rosub.Libs." + name + ".dll");
            if (resource == null)
            {
                return null;
            }

            using var stream = new MemoryStream();
            resource.CopyTo(stream);
            // CopyTo leaves the position at the end, so it is rewound before the bytes are handed
            // to LoadFromStream.
            stream.Position = 0;
            var assembly = context.LoadFromStream(stream);
            // Cached while still under the lock, so concurrent requests cannot load a second copy.
            Loaded[name] = assembly;
            return assembly;
        }
    }
}

public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public static readonly Guid PluginId = new("0fdaaf9c-95a4-432f-9eac-803b2b368b5c");

    /// <summary>
    /// Set by the constructor; static helpers such as Secret read through it and see null until
    /// Jellyfin has built the plugin.
    /// </summary>
    public static Plugin? Instance { get; private set; }

    /// <summary>
    /// Static, so subscribers need no Plugin reference; it is raised only after UpdateConfiguration
    /// has saved.
    /// </summary>
    public static event EventHandler? ConfigurationChanged;

    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        Instance = this;
    }

    public override string Name => "Rosub by TaldeRo";

    public override string Description =>
        L.T("Descarcă automat de pe subs.ro și OpenSubtitles subtitrările în limbile alese, potrivite exact cu release-ul fișierului.",
            "Automatically downloads from subs.ro and OpenSubtitles the subtitles in the chosen languages that exactly match the file's release.");

    public override Guid Id => PluginId;

    /// <summary>Persistent state: quota, download queue, pending backfill jobs.</summary>
    public string StateDirectory => Path.Combine(DataFolderPath, "state");

    /// <summary>The protected store; null until InitSecrets has run.</summary>
    public SecretStore? Secrets { get; private set; }

    /// <summary>
    /// Gives an empty string, never null, when there is no instance, the store is not yet opened,
    /// or Get returns null.
    /// </summary>
    public static string Secret(string name) => Instance?.Secrets?.Get(name) ?? string.Empty;

    /// <summary>
    /// Opens the secret store and moves the API keys from configuration into it.
    /// </summary>
    public void InitSecrets(string serverId, Action<string> log)
    {
        // A second call keeps the first store and ignores the new serverId and log.
        if (Secrets != null)
        {
            return;
        }

        var store = new SecretStore(DataFolderPath, serverId, "rosub");
        store.Warning += log;
        Secrets = store;

        var config = Configuration;
        // Absorb uses SecretFields to take key values from config into the store, and reports
        // whether anything moved plus a marker of what was written.
        var absorbed = SecretIntake.Absorb(config, store, SecretFields);
        // Saves only when a key moved, the stored marker is stale, or a clear list is pending, so
        // a startup with nothing to change writes no file.
        if (absorbed.Changed || config.SecretsSet != absorbed.Marker
                             || !string.IsNullOrEmpty(config.SecretsClear))
        {
            config.SecretsSet = absorbed.Marker;
            config.SecretsClear = string.Empty;
            SaveConfiguration();
            if (absorbed.Changed)
            {
                log("cheile/parolele din configurație au fost mutate în depozitul criptat secrets.enc.json");
            }
        }
    }

    /// <summary>
    /// Runs on every configuration update; until InitSecrets has opened the store, the submitted
    /// config is left as it is.
    /// </summary>
    private void AbsorbSecrets(PluginConfiguration config)
    {
        if (Secrets == null)
        {
            return;
        }

        // Unlike InitSecrets, this passes the pending SecretsClear list, then empties it so the
        // next save does not carry the same list again.
        var absorbed = SecretIntake.Absorb(config, Secrets, SecretFields, config.SecretsClear);
        config.SecretsSet = absorbed.Marker;
        config.SecretsClear = string.Empty;
    }

    /// <summary>
    /// Each entry pairs a store name with a getter and setter on the configuration, so Absorb can
    /// read and rewrite that field.
    /// </summary>
    public static readonly SecretField<PluginConfiguration>[] SecretFields =
    {
        new("ApiKey", c => c.ApiKey, (c, v) => c.ApiKey = v),
        new("OpenSubtitlesApiKey", c => c.OpenSubtitlesApiKey, (c, v) => c.OpenSubtitlesApiKey = v),
        new("OpenSubtitlesPassword", c => c.OpenSubtitlesPassword, (c, v) => c.OpenSubtitlesPassword = v),
    };

    /// <summary>
    /// Order matters: secrets are absorbed first, then ApiKey is trimmed, then the base class
    /// persists, and only then are listeners notified.
    /// </summary>
    public override void UpdateConfiguration(BasePluginConfiguration configuration)
    {
        var cfg = (PluginConfiguration)configuration;
        // A key pasted by hand often carries a trailing space, which is invisible
        // but changes the token entirely.
        AbsorbSecrets(cfg);
        // Only ApiKey is trimmed, and only after AbsorbSecrets has already processed this config.
        cfg.ApiKey = cfg.ApiKey.Trim();
        base.UpdateConfiguration(cfg);
        ConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Four pages: settings HTML and script, and license HTML and script; only the settings page
    /// appears in the main menu.
    /// </summary>
    public IEnumerable<PluginPageInfo> GetPages() => new[]
    {
        new PluginPageInfo
        {
            Name = "rosub",
            DisplayName = "Rosub",
            EmbeddedResourcePath = "Rosub.Configuration.rosub.html",
            EnableInMainMenu = true,
            MenuIcon = "subtitles"
        },
        new PluginPageInfo
        {
            Name = "rosubjs",
            EmbeddedResourcePath = "Rosub.Configuration.rosub.js"
        },
        // License page, not shown in the main menu.
        new PluginPageInfo
        {
            Name = "rosublicense",
            DisplayName = L.T("Licență", "License"),
            EmbeddedResourcePath = "Rosub.Configuration.rosublicense.html",
            EnableInMainMenu = false
        },
        new PluginPageInfo
        {
            Name = "rosublicensejs",
            EmbeddedResourcePath = "Rosub.Configuration.rosublicense.js"
        }
    };
}

/// <summary>
/// Persisted settings; each initializer is the value used when a field is absent from the saved
/// configuration.
/// </summary>
public class PluginConfiguration : BasePluginConfiguration
{
    public string ApiKey { get; set; } = string.Empty;

    public bool AutoDownload { get; set; } = true;

    public int AddDelaySeconds { get; set; } = 120;

    public bool BackfillEnabled { get; set; } = true;

    public int DailyRequestBudget { get; set; } = 250;

    public int ReserveForNew { get; set; } = 40;

    public int MaxArchivesPerAttempt { get; set; } = 3;

    public int RetryDays { get; set; } = 180;

    /// <summary>Kept for upgrades: single-language installations.</summary>
    public string LanguageTag { get; set; } = "ro";

    /// <summary>Languages in which subtitles are downloaded, in priority order.</summary>
    public LanguageChoice[] Languages { get; set; } = Array.Empty<LanguageChoice>();

    /// <summary>
    /// Subtitle texts of wanted languages are fetched too, so the AI can compare
    /// dialogues against the original dialogue.
    /// </summary>
    public bool FetchSourceForAi { get; set; } = true;

    public string MatchMode { get; set; } = "strict";

    public bool CheckDuration { get; set; } = true;

    public int DurationToleranceSeconds { get; set; } = 60;

    public bool EmbeddedCounts { get; set; } = true;

    public bool ConvertToUtf8 { get; set; } = true;

    public bool NormalizeDiacritics { get; set; } = true;

    public bool SubtitleProviderEnabled { get; set; } = true;

    public string[] LibraryIds { get; set; } = Array.Empty<string>();

    // OpenSubtitles
    public bool OpenSubtitlesEnabled { get; set; } = true;

    public string OpenSubtitlesApiKey { get; set; } = string.Empty;

    public string OpenSubtitlesUsername { get; set; } = string.Empty;

    public string OpenSubtitlesPassword { get; set; } = string.Empty;

    public int OpenSubtitlesDailyBudget { get; set; } = 5;

    // AI
    public string AiPolicy { get; set; } = "fallback";

    public int AiRecheckDays { get; set; } = 7;

    // Synchronisation check
    public bool SyncCheck { get; set; } = true;

    public bool SyncAcceptsVerified { get; set; } = true;

    public bool OffsetCorrection { get; set; } = true;

    // Upgrade
    public bool UpgradeEnabled { get; set; }

    public bool RematchOnReplace { get; set; } = true;

    public int UpgradeRecheckDays { get; set; } = 14;

    // SDH/forced tagging for OpenSubtitles subtitles
    public bool TagSdhForced { get; set; } = true;

    // Notifications
    public bool NotifyDownloads { get; set; } = true;

    public bool NotifyDailySummary { get; set; } = true;

    public bool TrustedOnly { get; set; }

    /// <summary>Translator names entered one per line.</summary>
    public string IgnoredTranslators { get; set; } = string.Empty;

    public int SearchCacheHours { get; set; } = 12;

    public int ArchiveCacheDays { get; set; } = 30;

    /// <summary>
    /// Markers stored by the plugin itself: for each store, the value that was last
    /// written there. While the field matches the value, the key is not taken back
    /// from configuration again.
    /// </summary>
    public string SecretsSet { get; set; } = string.Empty;

    /// <summary>Secret names to remove from the encrypted store - see SecretIntake.</summary>
    public string SecretsClear { get; set; } = string.Empty;

    /// <summary>
    /// A null or empty Languages array yields ["ro"]. Otherwise null, disabled and blank entries
    /// are dropped, so a list with every entry disabled yields an empty list rather than the
    /// fallback. Any casing of "orig" is kept as "orig". Other codes go through Langs.ToTwo, or
    /// fall back to the trimmed lowercase code when it returns null, and duplicates are removed.
    /// Example: ["Orig", "" ] gives ["orig"].
    /// </summary>
    public List<string> EnabledLanguages()
    {
        if (Languages == null || Languages.Length == 0)
        {
            return new List<string> { "ro" };
        }

        return Languages
            .Where(l => l != null && l.Enabled && !string.IsNullOrWhiteSpace(l.Code))
            .Select(l => l.Code.Trim().ToLowerInvariant() == "orig"
                ? "orig"
                : Langs.ToTwo(l.Code) ?? l.Code.Trim().ToLowerInvariant())
            .Distinct()
            .ToList();
    }
}

/// <summary>
/// One entry of the configured language list; a new entry is enabled unless the saved value says
/// otherwise.
/// </summary>
public class LanguageChoice
{
    public string Code { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;
}

/// <summary>Tells Jellyfin which services the plugin wants by itself.</summary>
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    /// <summary>
    /// Both hosted services are started by the host, and the provider is registered as a singleton
    /// ISubtitleProvider, so one instance serves every subtitle search.
    /// </summary>
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        serviceCollection.AddHostedService<LicenseEntryPoint>();
        serviceCollection.AddHostedService<AutoDownloader>();
        serviceCollection.AddSingleton<ISubtitleProvider, RosubSubtitleProvider>();
    }
}
