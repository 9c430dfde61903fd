// Plain stand-in for Jellyfin's library: ILibraryManager, ILibraryMonitor and IMediaSourceManager
// (served through StandIn) over a JSON file of items, and the hooks BaseItem asks of them. Media
// streams as Jellyfin finds them: the video's own streams probed with ffprobe and subtitle files
// beside the video (name.lang[.sdh|.forced].ext) as external streams.
//
// The library file: {"items": [{"id", "type": "Movie|Series|Episode", "name", "year", "imdb", "tmdb",
// "path" (relative to the file's folder), "series" (an episode's series id), "season", "episode",
// "dateCreated", "library"}]}. Reload() reads it again and raises ItemAdded/ItemUpdated.
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jellyfin.Data.Enums;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Persistence;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.MediaInfo;

namespace Rosub.Stubs.Jellyfin;

public sealed class Library
{
    private static readonly string[] SubtitleExtensions = ["srt", "sub", "ass", "ssa", "vtt"];
    private readonly string _file;
    private readonly Dictionary<string, (string Stamp, List<MediaStream> Streams, long? Ticks)> _probed = new();
    private Dictionary<Guid, (BaseItem Item, string Json, string Library)> _items = new();

    public Library(string libraryFile)
    {
        _file = Path.GetFullPath(libraryFile);
        Reload();
    }

    public event EventHandler<ItemChangeEventArgs>? ItemAdded;

    public event EventHandler<ItemChangeEventArgs>? ItemUpdated;

    public IReadOnlyCollection<BaseItem> Items => _items.Values.Select(v => v.Item).ToList();

    /// <summary>Reads the file again: new items raise ItemAdded, changed ones ItemUpdated.</summary>
    public void Reload()
    {
        var folder = Path.GetDirectoryName(_file)!;
        var read = new Dictionary<Guid, (BaseItem Item, string Json, string Library)>();
        using (var document = JsonDocument.Parse(File.Exists(_file) ? File.ReadAllText(_file) : "{\"items\":[]}"))
        {
            foreach (var entry in document.RootElement.GetProperty("items").EnumerateArray())
            {
                var item = Create(entry, folder);
                var library = entry.TryGetProperty("library", out var name) ? name.GetString()! : "Library";
                read[item.Id] = (item, entry.GetRawText(), library);
            }
        }

        var before = _items;
        _items = read;
        // Only added and changed items raise events. An item dropped from the file simply
        // disappears, with no removal event such as Jellyfin's library manager raises.
        foreach (var (id, (item, json, _)) in read)
        {
            if (!before.TryGetValue(id, out var old))
            {
                ItemAdded?.Invoke(this, new ItemChangeEventArgs { Item = item });
            }
            else if (old.Json != json)
            {
                ItemUpdated?.Invoke(this, new ItemChangeEventArgs { Item = item, UpdateReason = ItemUpdateType.MetadataEdit });
            }
        }
    }

    private static BaseItem Create(JsonElement e, string folder)
    {
        string? Text(string name) => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;
        int? Number(string name) => Text(name) is { } s ? int.Parse(s, CultureInfo.InvariantCulture) : null;

        BaseItem item = Text("type") switch
        {
            "Movie" => new Movie(),
            "Series" => new Series(),
            "Episode" => new Episode
            {
                SeriesId = Guid.Parse(Text("series")!),
                ParentIndexNumber = Number("season"),
                IndexNumber = Number("episode"),
            },
            var other => throw new InvalidDataException("unknown item type " + other),
        };
        item.Id = Guid.Parse(Text("id")!);
        item.Name = Text("name");
        item.ProductionYear = Number("year");
        item.DateCreated = Text("dateCreated") is { } created ? DateTime.Parse(created, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) : DateTime.UtcNow;
        item.Path = Text("path") is { } path ? Path.GetFullPath(Path.Combine(folder, path)) : null;
        if (Text("imdb") is { } imdb)
        {
            item.ProviderIds["Imdb"] = imdb;
        }

        if (Text("tmdb") is { } tmdb)
        {
            item.ProviderIds["Tmdb"] = tmdb;
        }

        return item;
    }

    // ILibraryManager

    public BaseItem? GetItemById(Guid id) => _items.TryGetValue(id, out var found) ? Prepared(found.Item) : null;

    /// <summary>
    /// The stub ignores isFolder, whereas Jellyfin's FindByPath uses it to tell folders from files.
    /// </summary>
    public BaseItem? FindByPath(string path, bool? isFolder) =>
        Items.Where(i => string.Equals(i.Path, path, StringComparison.Ordinal)).Select(Prepared).FirstOrDefault();

    /// <summary>One collection folder a library, its id made from the library's name.</summary>
    public List<Folder> GetCollectionFolders(BaseItem item) => _items.TryGetValue(item.Id, out var found)
        ? [new CollectionFolder { Name = found.Library, Id = LibraryId(found.Library) }]
        : [];

    public static Guid LibraryId(string library) => new(MD5.HashData(Encoding.UTF8.GetBytes(library)));

    /// <summary>The query fields the plugin sets: types, Path, IsVirtualItem, the two subtitle-language
    /// filters and the order by DateCreated.</summary>
    public IReadOnlyList<BaseItem> GetItemList(InternalItemsQuery query)
    {
        IEnumerable<BaseItem> found = Items.Select(Prepared);
        if (query.IncludeItemTypes.Length > 0)
        {
            found = found.Where(i => query.IncludeItemTypes.Contains(i.GetBaseItemKind()));
        }

        if (query.Path is not null)
        {
            found = found.Where(i => string.Equals(i.Path, query.Path, StringComparison.Ordinal));
        }

        if (query.IsVirtualItem is { } isVirtual)
        {
            found = found.Where(i => i.IsVirtualItem == isVirtual);
        }

        if (query.HasNoSubtitleTrackWithLanguage is { } any)
        {
            found = found.Where(i => !GetMediaStreams(i.Id).Any(s => s.Type == MediaStreamType.Subtitle && s.Language == any));
        }

        if (query.HasNoExternalSubtitleTrackWithLanguage is { } external)
        {
            found = found.Where(i => !GetMediaStreams(i.Id).Any(s => s.Type == MediaStreamType.Subtitle && s.IsExternal && s.Language == external));
        }

        foreach (var (by, order) in query.OrderBy.Reverse())
        {
            if (by == ItemSortBy.DateCreated)
            {
                found = order == global::Jellyfin.Database.Implementations.Enums.SortOrder.Descending
                    ? found.OrderByDescending(i => i.DateCreated)
                    : found.OrderBy(i => i.DateCreated);
            }
        }

        return found.ToList();
    }

    /// <summary>The run time comes from the probe, as Jellyfin sets it when it scans the file.</summary>
    private BaseItem Prepared(BaseItem item)
    {
        if (item.Path is not null && item.RunTimeTicks is null)
        {
            item.RunTimeTicks = Probe(item.Path).Ticks;
        }

        return item;
    }

    // ILibraryMonitor: the stand-in watches nothing.

    public void ReportFileSystemChangeBeginning(string path)
    {
    }

    public void ReportFileSystemChangeComplete(string path, bool refreshPath)
    {
    }

    // IMediaSourceManager

    public MediaProtocol GetPathProtocol(string path) => path.Contains("://", StringComparison.Ordinal) ? MediaProtocol.Http : MediaProtocol.File;

    /// <summary>
    /// The stub uses only the item id and ignores the query's stream type and index filters, which
    /// Jellyfin applies.
    /// </summary>
    public IReadOnlyList<MediaStream> GetMediaStreams(MediaStreamQuery query) => GetMediaStreams(query.ItemId);

    public IReadOnlyList<MediaStream> GetMediaStreams(Guid itemId)
    {
        if (!_items.TryGetValue(itemId, out var found) || found.Item.Path is not { } path || !File.Exists(path))
        {
            return [];
        }

        var streams = Probe(path).Streams.ToList();
        var folder = Path.GetDirectoryName(path)!;
        var prefix = Path.GetFileNameWithoutExtension(path) + ".";
        foreach (var file in Directory.EnumerateFiles(folder, prefix + "*").Order(StringComparer.Ordinal))
        {
            var parts = Path.GetFileName(file)[prefix.Length..].Split('.');
            if (parts.Length < 2 || !SubtitleExtensions.Contains(parts[^1].ToLowerInvariant()))
            {
                continue;
            }

            streams.Add(new MediaStream
            {
                Type = MediaStreamType.Subtitle,
                Index = streams.Count,
                IsExternal = true,
                Path = file,
                Codec = parts[^1].ToLowerInvariant(),
                Language = parts[0],
                IsForced = parts.Contains("forced", StringComparer.OrdinalIgnoreCase),
                IsHearingImpaired = parts.Contains("sdh", StringComparer.OrdinalIgnoreCase),
            });
        }

        return streams;
    }

    private (List<MediaStream> Streams, long? Ticks) Probe(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return ([], null);
        }

        var stamp = info.Length + "@" + info.LastWriteTimeUtc.Ticks;
        lock (_probed)
        {
            if (_probed.TryGetValue(path, out var cached) && cached.Stamp == stamp)
            {
                return (cached.Streams, cached.Ticks);
            }
        }

        var start = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-v", "error", "-show_streams", "-show_format", "-of", "json", path })
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        var streams = new List<MediaStream>();
        long? ticks = null;
        if (process.ExitCode == 0)
        {
            using var json = JsonDocument.Parse(output);
            foreach (var s in json.RootElement.TryGetProperty("streams", out var list) ? list.EnumerateArray() : default)
            {
                string? Tag(string name) => s.TryGetProperty("tags", out var tags) && tags.TryGetProperty(name, out var v) ? v.GetString() : null;
                bool Flag(string name) => s.TryGetProperty("disposition", out var d) && d.TryGetProperty(name, out var v) && v.GetInt32() == 1;
                streams.Add(new MediaStream
                {
                    Index = s.GetProperty("index").GetInt32(),
                    Type = s.GetProperty("codec_type").GetString() switch
                    {
                        "video" => MediaStreamType.Video,
                        "audio" => MediaStreamType.Audio,
                        "subtitle" => MediaStreamType.Subtitle,
                        _ => MediaStreamType.Data,
                    },
                    Codec = s.TryGetProperty("codec_name", out var codec) ? codec.GetString() : null,
                    Language = Tag("language"),
                    Title = Tag("title"),
                    IsForced = Flag("forced"),
                    IsDefault = Flag("default"),
                    IsHearingImpaired = Flag("hearing_impaired"),
                    AverageFrameRate = Rate(s, "avg_frame_rate"),
                    RealFrameRate = Rate(s, "r_frame_rate"),
                });
            }

            if (json.RootElement.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var duration))
            {
                ticks = TimeSpan.FromSeconds(double.Parse(duration.GetString()!, CultureInfo.InvariantCulture)).Ticks;
            }
        }

        lock (_probed)
        {
            _probed[path] = (stamp, streams, ticks);
        }

        return (streams, ticks);
    }

    private static float? Rate(JsonElement stream, string name)
    {
        var parts = stream.TryGetProperty(name, out var v) ? v.GetString()?.Split('/') : null;
        return parts is [var n, var d] && float.TryParse(d, CultureInfo.InvariantCulture, out var den) && den > 0
            ? float.Parse(n, CultureInfo.InvariantCulture) / den
            : null;
    }
}
