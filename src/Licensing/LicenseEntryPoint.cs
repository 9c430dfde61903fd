/*
 * Hosted service that starts licensing. On start it needs Plugin.Instance, or it throws. It builds
 * a LicenseClient on the plugin's data folder and the server's SystemId, gives it the installer,
 * and publishes the client through LicenseGate.Client and itself through Instance. A timer then
 * runs a check at once and every CheckEvery after that. Each check goes through ManualCheckAsync,
 * which queues behind any other client action and, with no key but a claim token, tries to claim
 * the key instead.
 */
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Updates;
using MediaBrowser.Controller;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Rosub.Licensing;

/// <summary>
/// Pornește licențierea: creează clientul acestui server, îl dă porții și verifică licența la pornire
/// și apoi periodic.
/// </summary>
public sealed class LicenseEntryPoint : IHostedService, IDisposable
{
    /// <summary>
    /// Period between licence checks; the first check runs immediately.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(12);

    private readonly IServerApplicationHost _appHost;
    private readonly IPluginManager _plugins;
    private readonly IInstallationManager _installer;
    private readonly ILogger _logger;
    private Timer? _timer;

    public LicenseEntryPoint(
        IServerApplicationHost appHost,
        IPluginManager plugins,
        IInstallationManager installer,
        ILoggerFactory loggerFactory)
    {
        _appHost = appHost;
        _plugins = plugins;
        _installer = installer;
        _logger = loggerFactory.CreateLogger("Rosub");
    }

    /// <summary>
    /// Set by StartAsync; null until the service has started.
    /// </summary>
    public static LicenseEntryPoint? Instance { get; private set; }

    /// <summary>Flag-ul AutoUpdate din manifestul Jellyfin al plugin-ului; null cât nu se știe.</summary>
    public bool? AutoUpdate
    {
        get
        {
            try
            {
                // Gives null when the plugin or its manifest is not found, or when the lookup
                // throws.
                return _plugins.GetPlugin(Plugin.PluginId, Plugin.Instance?.Version)?.Manifest?.AutoUpdate;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var plugin = Plugin.Instance ?? throw new InvalidOperationException("Plugin-ul nu e incarcat.");
        var client = new LicenseClient(plugin.DataFolderPath, _appHost.SystemId) { Installer = _installer };
        LicenseGate.Client = client;
        Instance = this;
        // The callback discards the task; CheckAsync catches its own exceptions, so none go
        // unobserved.
        _timer = new Timer(_ => _ = CheckAsync(client), null, TimeSpan.Zero, CheckEvery);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Only the timer stops; LicenseGate.Client keeps the client.
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose() => _timer?.Dispose();

    /// <summary>A failed check is only recorded in the state (LastError); the mode decides the rest.</summary>
    private async Task CheckAsync(LicenseClient client)
    {
        try
        {
            var result = await client.ManualCheckAsync().ConfigureAwait(false);
            // "none" means there was nothing to check or claim, so that result is not logged.
            if (result is "failed" or "refused")
            {
                _logger.LogWarning("Verificarea licentei: {0} ({1}); mod {2}", result, client.ActionError, client.Mode);
            }
            else if (result != "none")
            {
                _logger.LogInformation("Verificarea licentei: {0}; mod {1}", result, client.Mode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Verificarea licentei a esuat");
        }
    }
}
