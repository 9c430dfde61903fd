/*
 * Exposes the subtitle backfill as a library scheduled task that runs daily by default and does
 * work only when backfill is enabled in the plugin settings.
 */
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Tasks;
using Rosub.Core;

namespace Rosub.Auto;

/// <summary>
/// Task programabil al bibliotecii pentru subtitrările lipsă. Rulează backfill-ul doar dacă
/// acesta e activat în configurare.
/// </summary>
public sealed class MissingSubtitlesTask : IScheduledTask, IConfigurableScheduledTask
{
    public MissingSubtitlesTask(IServerConfigurationManager serverConfig)
    {
        // ??= keeps a culture provider that was already set and assigns one only when none exists.
        Localization.L.Culture ??= () => serverConfig.Configuration.UICulture;
    }

    public string Name => Localization.L.T("Subtitrări lipsă (Rosub)", "Missing subtitles (Rosub)");
    public string Key => "RosubMissingSubtitles";
    public string Description => Localization.L.T("Caută pe subs.ro și OpenSubtitles subtitrări pentru filmele și episoadele cărora le lipsește una dintre limbile alese.", "Searches subs.ro and OpenSubtitles for subtitles for movies and episodes missing one of the chosen languages.");
    public string Category => "Rosub";
    public bool IsHidden => false;
    public bool IsEnabled => true;
    public bool IsLogged => true;

    public async Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        var engine = RosubEngine.Instance;
        // Without an engine the task ends at once, without reporting progress.
        if (engine is null)
            return;

        // Doar explicit: task-ul programat nu pornește backfill-ul singur, dacă comutatorul e off.
        if (Plugin.Instance?.Configuration.BackfillEnabled != true)
        {
            // With backfill off, the run is still reported complete at 100 instead of being left
            // at 0.
            progress.Report(100);
            return;
        }

        await engine.RunBackfillAsync(progress, cancellationToken).ConfigureAwait(false);
    }

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        // One default trigger: daily, four hours after midnight.
        yield return new TaskTriggerInfo
        {
            Type = TaskTriggerInfoType.DailyTrigger,
            TimeOfDayTicks = TimeSpan.FromHours(4).Ticks,
        };
    }
}
