// Plain stand-ins for the rest the plugin asks of the Jellyfin host: the server (SystemId), its
// configuration (UICulture), the media encoder (Debian's ffmpeg), the provider manager (QueueRefresh),
// the activity log (written to the console), the file system, the plugin manager and installation
// manager as LicenseEntryPoint uses them, and a user manager as far as JellyfinUserCompat needs one.
// StandIns.Register puts them, with the library, in the host's service collection and sets BaseItem's
// static hooks as Jellyfin does at start.
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Updates;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Updates;
using MediaBrowser.Model.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Rosub.Stubs.Jellyfin;

public sealed class StandIns
{
    public StandIns(string dataFolder, string libraryFile, string culture)
    {
        Paths = new ApplicationPaths(dataFolder);
        Library = new Library(libraryFile);
        Server = new ServerStandIn(culture);
        Users = new UsersStandIn();
    }

    public ApplicationPaths Paths { get; }

    public IXmlSerializer Xml { get; } = new XmlSerializerStandIn();

    public Library Library { get; }

    public ServerStandIn Server { get; }

    public UsersStandIn Users { get; }

    /// <summary>Items whose refresh the plugin asked for.</summary>
    public List<Guid> Refreshed { get; } = new();

    /// <summary>Plugin manifests known to the plugin manager, by plugin id.</summary>
    public Dictionary<Guid, PluginManifest> Manifests { get; } = new();

    public IServerApplicationHost AppHost => StandIn<IServerApplicationHost>.Over(Server);

    public void Register(IServiceCollection services)
    {
        var library = StandIn<ILibraryManager>.Over(Library);
        var sources = StandIn<IMediaSourceManager>.Over(Library);
        var config = StandIn<IServerConfigurationManager>.Over(Server);
        // Over a bare object, every IFileSystem call throws NotSupportedException naming the
        // member, whereas Jellyfin's file system does the work.
        var fileSystem = StandIn<IFileSystem>.Over(new object());
        BaseItem.LibraryManager = library;
        BaseItem.MediaSourceManager = sources;
        BaseItem.ConfigurationManager = config;
        BaseItem.FileSystem = fileSystem;
        services.AddSingleton<IApplicationPaths>(Paths);
        services.AddSingleton(Xml);
        services.AddSingleton(library);
        services.AddSingleton(sources);
        services.AddSingleton(StandIn<ILibraryMonitor>.Over(Library));
        services.AddSingleton(config);
        services.AddSingleton(fileSystem);
        services.AddSingleton(AppHost);
        services.AddSingleton<IServerApplicationHost>(AppHost);
        services.AddSingleton(StandIn<IMediaEncoder>.Over(new EncoderStandIn()));
        services.AddSingleton(StandIn<IProviderManager>.Over(new ProvidersStandIn(Refreshed)));
        services.AddSingleton(StandIn<IActivityManager>.Over(new ActivityStandIn()));
        services.AddSingleton(StandIn<IPluginManager>.Over(new PluginsStandIn(Manifests)));
        services.AddSingleton(StandIn<IInstallationManager>.Over(new InstallerStandIn()));
        services.AddSingleton(StandIn<IUserManager>.Over(Users));
    }
}

public sealed class ServerStandIn
{
    public ServerStandIn(string culture)
    {
        Configuration = new ServerConfiguration { UICulture = culture };
    }

    public string SystemId { get; } = "rosub-example-server";

    public ServerConfiguration Configuration { get; }
}

public sealed class EncoderStandIn
{
    /// <summary>
    /// A fixed path, whether or not ffmpeg is there, whereas Jellyfin gives the ffmpeg it found or
    /// was configured with.
    /// </summary>
    public string EncoderPath => "/usr/bin/ffmpeg";
}

public sealed class ProvidersStandIn(List<Guid> refreshed)
{
    /// <summary>
    /// Only records the item id and ignores options and priority, so no metadata is refreshed,
    /// unlike Jellyfin, which queues the refresh.
    /// </summary>
    public void QueueRefresh(Guid itemId, MetadataRefreshOptions options, RefreshPriority priority)
    {
        lock (refreshed)
        {
            refreshed.Add(itemId);
        }
    }
}

public sealed class ActivityStandIn
{
    /// <summary>
    /// Prints the entry and keeps nothing, whereas Jellyfin saves it to its activity log.
    /// </summary>
    public Task CreateAsync(ActivityLog entry)
    {
        Console.WriteLine($"[activity] {entry.Name}: {entry.Overview}");
        return Task.CompletedTask;
    }
}

public sealed class PluginsStandIn(Dictionary<Guid, PluginManifest> manifests)
{
    public IReadOnlyList<LocalPlugin> Plugins =>
        manifests.Values.Select(m => new LocalPlugin(AppContext.BaseDirectory, true, m)).ToList();

    public LocalPlugin? GetPlugin(Guid id, Version? version = null) => Plugins.FirstOrDefault(p => p.Id == id);
}

public sealed class InstallerStandIn
{
    /// <summary>
    /// Always throws, whereas Jellyfin downloads and installs the package.
    /// </summary>
    public Task InstallPackage(InstallationInfo package, CancellationToken cancellationToken) =>
        throw new NotSupportedException("the example host installs no packages: " + package.Name);
}

public sealed class UsersStandIn
{
    private readonly Dictionary<Guid, (User User, UserPolicy Policy)> _users = new();

    public User Add(string name, UserPolicy policy)
    {
        var user = new User(name, policy.AuthenticationProviderId, policy.PasswordResetProviderId);
        _users[user.Id] = (user, policy);
        return user;
    }

    public User? GetUserById(Guid id) => _users.TryGetValue(id, out var found) ? found.User : null;

    /// <summary>
    /// Fills only Id, Name and Policy and ignores the end point, whereas Jellyfin's user DTO
    /// carries much more.
    /// </summary>
    public UserDto GetUserDto(User user, string? remoteEndPoint = null) =>
        new() { Id = user.Id, Name = user.Username, Policy = _users[user.Id].Policy };

    public Task UpdatePolicyAsync(Guid userId, UserPolicy policy)
    {
        _users[userId] = (_users[userId].User, policy);
        return Task.CompletedTask;
    }
}
