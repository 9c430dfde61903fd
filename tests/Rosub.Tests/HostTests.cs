/*
 * Drives the host through its HTTP endpoints and started services: saving settings with secrets
 * moved into an encrypted store, moving keys left in the XML at start, the status, missing, items
 * and journal views, queuing by library refresh, the nightly task, the subtitle search, user
 * policy updates and localized names. Each test starts a fresh TestHost, often with a prepare step
 * that puts files in its folder first. The licence gate stays closed, so the gated paths here end
 * with LicenseGate.Reason instead of a download.
 */
using System.Net;
using System.Text.Json.Nodes;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Users;
using Rosub.Auto;
using Rosub.Core;
using Rosub.Licensing;
using Rosub.Platform;
using Xunit;

namespace Rosub.Tests;

/// <summary>The jobs the host starts: settings and secrets, status views, automatic downloads, the
/// nightly pass, the subtitle search, the user adaptor and the messages' language.</summary>
public class HostTests
{
    /// <summary>
    /// The host's plugin configuration endpoint, addressed by the plugin id.
    /// </summary>
    private static string ConfigUrl => $"/Plugins/{Plugin.PluginId}/Configuration";

    [Fact]
    public async Task SecretsTypedOnThePageEndEncryptedAndCanBeCleared()
    {
        await using var host = await TestHost.StartAsync();
        // The current configuration is read as a JsonNode so every field not changed here is
        // posted back as it was.
        var config = JsonNode.Parse((await host.GetJsonAsync(ConfigUrl)).GetRawText())!;
        // The spaces are trimmed on save; the stored secret is "subs-key".
        config["ApiKey"] = " subs-key ";
        config["OpenSubtitlesApiKey"] = "os-key";
        config["OpenSubtitlesPassword"] = "os-pass";
        config["DailyRequestBudget"] = 77;
        Assert.Equal(HttpStatusCode.NoContent, (await host.PostAsync(ConfigUrl, config)).StatusCode);

        var plugin = Plugin.Instance!;
        // Only non-secret values reach the XML, and the secrets file holds none of them in plain
        // text.
        var xml = File.ReadAllText(plugin.ConfigurationFilePath);
        Assert.Contains("<DailyRequestBudget>77</DailyRequestBudget>", xml);
        Assert.DoesNotContain("subs-key", xml);
        Assert.DoesNotContain("os-pass", File.ReadAllText(Path.Combine(plugin.DataFolderPath, "secrets.enc.json")));
        Assert.Equal("subs-key", Plugin.Secret("ApiKey"));
        Assert.Equal("os-pass", Plugin.Secret("OpenSubtitlesPassword"));
        var shown = await host.GetJsonAsync(ConfigUrl);
        // The page gets the names of stored secrets, comma-separated, while the secret fields
        // themselves come back empty.
        Assert.Equal("ApiKey,OpenSubtitlesApiKey,OpenSubtitlesPassword", shown.GetProperty("SecretsSet").GetString());
        Assert.Equal(string.Empty, shown.GetProperty("ApiKey").GetString());

        // a blank field keeps the stored secret; a name in SecretsClear removes it
        config = JsonNode.Parse(shown.GetRawText())!;
        // ApiKey came back empty, so posting it unchanged keeps the stored key, while this name
        // removes the password.
        config["SecretsClear"] = "OpenSubtitlesPassword";
        await host.PostAsync(ConfigUrl, config);
        Assert.Equal(string.Empty, Plugin.Secret("OpenSubtitlesPassword"));
        Assert.Equal("subs-key", Plugin.Secret("ApiKey"));
        Assert.Equal("ApiKey,OpenSubtitlesApiKey", plugin.Configuration.SecretsSet);
        // SecretsClear is emptied once applied, so a later save does not clear again.
        Assert.Equal(string.Empty, plugin.Configuration.SecretsClear);
    }

    [Fact]
    public async Task KeysLeftInTheXmlAreMovedIntoTheStoreAtStart()
    {
        // The XML is written, before start, where the host reads plugin configuration, holding a
        // key in plain text.
        await using var host = await TestHost.StartAsync(prepare: folder =>
        {
            var configurations = Directory.CreateDirectory(Path.Combine(folder, "data", "plugins", "configurations")).FullName;
            File.WriteAllText(Path.Combine(configurations, "Rosub.xml"),
                "<?xml version=\"1.0\"?><PluginConfiguration><ApiKey>xml-key</ApiKey></PluginConfiguration>");
        });

        Assert.Equal("xml-key", Plugin.Secret("ApiKey"));
        // After the key is moved, the XML is rewritten without it.
        Assert.DoesNotContain("xml-key", File.ReadAllText(Plugin.Instance!.ConfigurationFilePath));
        Assert.Equal("ApiKey", Plugin.Instance.Configuration.SecretsSet);
    }

    [Fact]
    public async Task StatusJournalItemsAndMissingComeFromTheEngineAndTheLibrary()
    {
        var (movie, covered, series, episode) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        await using var host = await TestHost.StartAsync(
            [
                TestHost.Movie(movie, "Movie.A.2020.mkv"),
                TestHost.Movie(covered, "Movie.B.2021.mkv", year: 2021),
                TestHost.Series(series),
                TestHost.Episode(episode, series, 1, 1, "Show.S01E01.mkv"),
            ],
            prepare: folder =>
            {
                // The .ro.srt beside Movie.B gives that movie a Romanian subtitle; every file
                // holds only "x".
                foreach (var name in new[] { "Movie.A.2020.mkv", "Movie.B.2021.mkv", "Show.S01E01.mkv", "Movie.B.2021.ro.srt" })
                {
                    File.WriteAllText(Path.Combine(folder, name), "x");
                }
            });

        var missing = await host.GetJsonAsync("/Rosub/Missing");
        // Movie A and the episode lack a subtitle; Movie B is covered by its sidecar.
        Assert.Equal(1, missing.GetProperty("Movies").GetInt32());
        Assert.Equal(1, missing.GetProperty("Episodes").GetInt32());

        var engine = RosubEngine.Instance!;
        var library = host.StandIns.Library;
        // No key is configured, as ApiKeySet below shows, and the item is recorded as Error.
        Assert.Equal("Error", (await engine.ProcessAsync(library.GetItemById(movie)!, false, CancellationToken.None)).Status);
        // The sidecar subtitle ends this item as HasSubtitle.
        Assert.Equal("HasSubtitle", (await engine.ProcessAsync(library.GetItemById(covered)!, false, CancellationToken.None)).Status);

        var status = await host.GetJsonAsync("/Rosub/Status");
        // Only the two processed movies are tracked; the episode was never processed.
        Assert.Equal(2, status.GetProperty("Tracked").GetInt32());
        Assert.False(status.GetProperty("ApiKeySet").GetBoolean());
        var errors = await host.GetJsonAsync("/Rosub/Items?Status=Error");
        Assert.Equal(movie, errors.EnumerateArray().Single().GetProperty("InternalId").GetGuid());
        Assert.Equal(2, (await host.GetJsonAsync("/Rosub/Items")).GetArrayLength());
        var journal = (await host.GetJsonAsync("/Rosub/Journal")).EnumerateArray().ToList();
        Assert.Contains(journal, j => j.GetProperty("Kind").GetString() == "error" && j.GetProperty("ItemId").GetString() == movie.ToString("N"));
    }

    [Fact]
    public async Task NewMovieIsQueuedAndTheGateKeepsTheTickFromProcessingIt()
    {
        await using var host = await TestHost.StartAsync();
        var movie = Guid.NewGuid();
        File.WriteAllText(Path.Combine(host.Folder, "New.Movie.2020.mkv"), "x");
        // The library file is rewritten after start, and the refresh below makes the host see the
        // new movie.
        TestHost.WriteLibrary(host.LibraryFile, [TestHost.Movie(movie, "New.Movie.2020.mkv")]);
        Assert.Equal(HttpStatusCode.NoContent, (await host.PostAsync("/Library/Refresh")).StatusCode);

        // The new movie waits in the queue of automatic downloads.
        Assert.Equal(1, (await host.GetJsonAsync("/Rosub/Status")).GetProperty("Pending").GetInt32());
        var refused = await host.PostAsync("/Rosub/ProcessPending");
        // The endpoint reports the gate's reason as a 500.
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Equal(LicenseGate.Reason, await refused.Content.ReadAsStringAsync());

        // Neither the direct call nor the private OnTick, reached by reflection, processes the
        // item: it stays pending and no record is made.
        AutoDownloader.Instance!.ProcessPendingNow();
        typeof(AutoDownloader).GetMethod("OnTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(AutoDownloader.Instance, null);
        Assert.Equal(1, AutoDownloader.Instance.PendingCount);
        Assert.Empty(RosubEngine.Instance!.State.Items);
    }

    [Fact]
    public async Task NightlyTaskIsRefusedByTheGateAndDisabledBackfillEndsAtOnce()
    {
        await using var host = await TestHost.StartAsync();
        // The task is started through the scheduled-task endpoint; the gate's reason appears in
        // the log and no backfill time is stored.
        Assert.Equal(HttpStatusCode.NoContent, (await host.PostAsync("/ScheduledTasks/Running/RosubMissingSubtitles")).StatusCode);
        Assert.Contains(host.Logs, l => l.Contains(LicenseGate.Reason, StringComparison.Ordinal));
        Assert.Null(RosubEngine.Instance!.State.LastBackfill);

        host.Logs.Clear();
        // With backfill disabled the task reports 100 once and ends before reaching the gate, so
        // the reason is not logged again.
        Plugin.Instance!.Configuration.BackfillEnabled = false;
        var reported = new List<double>();
        await new MissingSubtitlesTask(ServerConfig(host)).ExecuteAsync(new SyncProgress(reported), CancellationToken.None);
        Assert.Equal([100.0], reported);
        Assert.DoesNotContain(host.Logs, l => l.Contains(LicenseGate.Reason, StringComparison.Ordinal));
    }

    [Fact]
    public async Task SubtitleSearchInJellyfinIsRefusedByTheGate()
    {
        var movie = Guid.NewGuid();
        await using var host = await TestHost.StartAsync([TestHost.Movie(movie, "Movie.A.2020.mkv")]);
        // The search returns an empty list rather than an error, while the download is refused.
        Assert.Equal(0, (await host.GetJsonAsync($"/Items/{movie}/RemoteSearch/Subtitles/rum")).GetArrayLength());
        var download = await host.PostAsync($"/Items/{movie}/RemoteSearch/Subtitles/1-00");
        Assert.Equal(HttpStatusCode.InternalServerError, download.StatusCode);
        Assert.Equal(LicenseGate.Reason, await download.Content.ReadAsStringAsync());
        Assert.False(File.Exists(Path.Combine(host.Folder, "Movie.A.2020.ro.srt")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    public void UpdateUserPolicyFillsMissingProvidersFromTheCurrentPolicy(string? missing)
    {
        var users = new Rosub.Stubs.Jellyfin.UsersStandIn();
        var user = users.Add("ana", new UserPolicy { AuthenticationProviderId = "auth-a", PasswordResetProviderId = "reset-b" });
        var manager = Rosub.Stubs.Jellyfin.StandIn<MediaBrowser.Controller.Library.IUserManager>.Over(users);

        // Null or empty provider ids are replaced from the stored policy, while IsAdministrator is
        // taken from the new one.
        manager.UpdateUserPolicy(user.Id, new UserPolicy { IsAdministrator = true, AuthenticationProviderId = missing!, PasswordResetProviderId = missing! });

        var saved = manager.GetUserPolicy(user);
        Assert.True(saved.IsAdministrator);
        Assert.Equal("auth-a", saved.AuthenticationProviderId);
        Assert.Equal("reset-b", saved.PasswordResetProviderId);
    }

    [Theory]
    [InlineData("en-US", "Missing subtitles (Rosub)")]
    [InlineData("ro-RO", "Subtitrări lipsă (Rosub)")]
    public async Task MessagesFollowTheServerUiCulture(string culture, string expected)
    {
        // The host's UI culture decides the language of the task name.
        await using var host = await TestHost.StartAsync(culture: culture);
        Assert.Equal(expected, new MissingSubtitlesTask(ServerConfig(host)).Name);
    }

    private static IServerConfigurationManager ServerConfig(TestHost host) =>
        (IServerConfigurationManager)host.Services.GetService(typeof(IServerConfigurationManager))!;

    /// <summary>
    /// Adds values on the calling thread, unlike Progress&lt;T&gt;, which posts them through a
    /// synchronization context or the thread pool and could deliver them after the assertion.
    /// </summary>
    private sealed class SyncProgress(List<double> values) : IProgress<double>
    {
        public void Report(double value) => values.Add(value);
    }
}
