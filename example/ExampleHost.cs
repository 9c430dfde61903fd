// The host's part, and no more: loads the plugin as Jellyfin does (Plugin constructed with the
// application paths and the XML serializer, PluginServiceRegistrator, the hosted services, the
// controllers under the "RequiresElevation" policy - granted, the example acts as the server's
// administrator -, the plugin pages, the scheduled task and the subtitle provider), with the
// plain stand-ins of stubs/Jellyfin for Jellyfin's own services.
using System.Text.Json;
using MediaBrowser.Common.Api;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.FileProviders;
using Rosub.Stubs.Jellyfin;

namespace Rosub.Example;

/// <summary>
/// Builds, but does not start, a web app that serves the plugin assembly's controllers and a few
/// host routes around one plugin instance; Program calls Run on the result.
/// </summary>
public static class ExampleHost
{
    /// <summary>The plugin assembly, loaded as any assembly the host references.</summary>
    private static readonly System.Reflection.Assembly PluginAssembly = typeof(global::Rosub.Plugin).Assembly;

    /// <summary>
    /// A null naming policy writes property names as declared; the configuration and
    /// subtitle-search routes use it, and the controllers get the same setting below.
    /// </summary>
    private static readonly JsonSerializerOptions PascalCase = new() { PropertyNamingPolicy = null };

    public static WebApplication Create(string dataFolder, string libraryFile, string url, string culture = "ro", ILoggerProvider? logs = null)
    {
        // Fixing the content root to the binaries' folder makes the app independent of the working
        // directory it is launched from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        if (logs is not null)
        {
            builder.Logging.AddProvider(logs);
        }

        // StandIns is built before the registrators run, because each registrator receives its
        // AppHost.
        var standIns = new StandIns(dataFolder, libraryFile, culture);
        builder.Services.AddSingleton(standIns);
        standIns.Register(builder.Services);
        builder.Services.AddControllers()
            .AddApplicationPart(PluginAssembly)
            .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNamingPolicy = null);
        // The assertion accepts every request, so controllers guarded by this policy answer
        // without any sign-in.
        builder.Services.AddAuthorization(o => o.AddPolicy(Policies.RequiresElevation, p => p.RequireAssertion(_ => true)));

        // Jellyfin creates the plugin, then lets it register its services.
        var registrators = PluginAssembly.GetTypes().Where(t => typeof(IPluginServiceRegistrator).IsAssignableFrom(t) && !t.IsAbstract);
        // Registrators must have a public parameterless constructor for Activator.CreateInstance,
        // and they must run before Build, after which the service collection is fixed.
        foreach (var type in registrators)
        {
            ((IPluginServiceRegistrator)Activator.CreateInstance(type)!).RegisterServices(builder.Services, standIns.AppHost);
        }

        var app = builder.Build();
        // Single throws unless the assembly has exactly one non-abstract IPlugin type;
        // ActivatorUtilities fills its constructor from the built container.
        var pluginType = PluginAssembly.GetTypes().Single(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
        var plugin = (BasePlugin)ActivatorUtilities.CreateInstance(app.Services, pluginType);
        var configurable = (IHasPluginConfiguration)plugin;
        standIns.Manifests[plugin.Id] = new PluginManifest { Id = plugin.Id, Name = plugin.Name, AutoUpdate = true };

        // Errors reach the caller as Jellyfin answers them: the message, 400 for a bad argument.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Exception e) when (!context.Response.HasStarted)
            {
                // Subclasses such as ArgumentNullException or ArgumentOutOfRangeException also map
                // to 400; the exception filter lets errors pass through untouched once the
                // response has started, since the status can no longer change.
                context.Response.StatusCode = e is ArgumentException ? 400 : 500;
                await context.Response.WriteAsync(e.Message);
            }
        });
        app.UseAuthorization();
        app.MapControllers();

        var web = Path.Combine(AppContext.BaseDirectory, "web");
        // The /web static files are served only when a "web" folder sits beside the binaries.
        if (Directory.Exists(web))
        {
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(web), RequestPath = "/web" });
        }

        app.MapGet("/web/configurationpage", (string name) =>
        {
            // The page name comes from the query string and must match exactly; a missing page or
            // embedded resource gives 404, and ".js" resources are sent as JavaScript, all others
            // as HTML.
            var page = ((IHasWebPages)plugin).GetPages().FirstOrDefault(p => p.Name == name);
            var stream = page is null ? null : PluginAssembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            return stream is null
                ? Results.NotFound()
                : Results.Stream(stream, page!.EmbeddedResourcePath.EndsWith(".js", StringComparison.Ordinal) ? "application/javascript" : "text/html");
        });

        // The route id is ignored: both routes always read or write the one loaded plugin,
        // serialized by its runtime ConfigurationType.
        app.MapGet("/Plugins/{id:guid}/Configuration", () => Results.Text(JsonSerializer.Serialize(configurable.Configuration, configurable.ConfigurationType, PascalCase), "application/json"));
        app.MapPost("/Plugins/{id:guid}/Configuration", async (HttpRequest request) =>
        {
            var configuration = (BasePluginConfiguration)(await JsonSerializer.DeserializeAsync(request.Body, configurable.ConfigurationType, PascalCase))!;
            configurable.UpdateConfiguration(configuration);
            return Results.NoContent();
        });

        // Jellyfin finds the scheduled tasks in the plugin assembly and runs one by its key.
        app.MapPost("/ScheduledTasks/Running/{key}", async (string key) =>
        {
            // Every request creates a fresh instance of each task type and runs the first whose
            // Key matches; the request only completes when the task does, with no progress
            // reporting or cancellation.
            var task = PluginAssembly.GetTypes().Where(t => typeof(IScheduledTask).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IScheduledTask)ActivatorUtilities.CreateInstance(app.Services, t))
                .FirstOrDefault(t => t.Key == key);
            if (task is null)
            {
                return Results.NotFound();
            }

            await task.ExecuteAsync(new Progress<double>(), CancellationToken.None);
            return Results.NoContent();
        });

        app.MapGet("/Items/{id:guid}/RemoteSearch/Subtitles/{language}", async (Guid id, string language) =>
        {
            var item = standIns.Library.GetItemById(id);
            if (item is null)
            {
                return Results.NotFound();
            }

            // TwoLetterISOLanguageName keeps a two-character language and otherwise takes the
            // first two characters, so "pt-BR" gives "pt"; a one-character language throws
            // ArgumentOutOfRangeException, which the error middleware answers with 400.
            var request = new SubtitleSearchRequest
            {
                ContentType = item is Episode ? VideoContentType.Episode : VideoContentType.Movie,
                Language = language,
                TwoLetterISOLanguageName = language.Length == 2 ? language : language[..2],
                MediaPath = item.Path,
                Name = item.Name,
                ProductionYear = item.ProductionYear,
                ParentIndexNumber = item.ParentIndexNumber,
                IndexNumber = item.IndexNumber,
                ProviderIds = item.ProviderIds,
                RuntimeTicks = item.RunTimeTicks,
            };
            var found = new List<MediaBrowser.Model.Providers.RemoteSubtitleInfo>();
            // Every registered provider is searched in turn and their results are concatenated.
            foreach (var provider in app.Services.GetServices<ISubtitleProvider>())
            {
                found.AddRange(await provider.Search(request, CancellationToken.None));
            }

            return Results.Json(found, PascalCase);
        });

        // What comes back is saved beside the video, as Jellyfin does: name.language.format.
        app.MapPost("/Items/{id:guid}/RemoteSearch/Subtitles/{subtitleId}", async (Guid id, string subtitleId) =>
        {
            var item = standIns.Library.GetItemById(id);
            if (item?.Path is null)
            {
                return Results.NotFound();
            }

            // Only the first registered provider is asked for the file; with none, First throws
            // and the middleware answers 500.
            var response = await app.Services.GetServices<ISubtitleProvider>().First().GetSubtitles(subtitleId, CancellationToken.None);
            // For "/m/Film.mkv" with Language "ro" and Format "srt", the target is
            // "/m/Film.ro.srt"; File.Create overwrites an existing file.
            var target = Path.Combine(Path.GetDirectoryName(item.Path)!, Path.GetFileNameWithoutExtension(item.Path) + "." + response.Language + "." + response.Format);
            // The using block closes the file before the 204 is sent.
            await using (var file = File.Create(target))
            {
                await response.Stream.CopyToAsync(file);
            }

            return Results.NoContent();
        });

        app.MapPost("/Library/Refresh", () =>
        {
            standIns.Library.Reload();
            return Results.NoContent();
        });

        return app;
    }
}
