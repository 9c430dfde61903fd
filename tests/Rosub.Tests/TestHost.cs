using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rosub.Example;
using Rosub.Stubs.Jellyfin;

namespace Rosub.Tests;

/// <summary>
/// The plugin joined as the example host joins it, on 127.0.0.1, over a library file of its own
/// in a temporary folder.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>
    /// Replaced in `StartAsync` by the very list the logger writes to, so `Logs` shows lines logged
    /// from startup on.
    /// </summary>
    private List<string> _logs = new();

    private TestHost(string folder, WebApplication app)
    {
        Folder = folder;
        _app = app;
        // The client is created only after `StartAsync`, so the first URL carries the port Kestrel
        // bound in place of 0.
        Http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
    }

    public string Folder { get; }

    public string LibraryFile => Path.Combine(Folder, "library.json");

    public HttpClient Http { get; }

    public StandIns StandIns => _app.Services.GetRequiredService<StandIns>();

    public IServiceProvider Services => _app.Services;

    /// <summary>Every message the plugin and the host logged.</summary>
    public List<string> Logs => _logs;

    /// <summary>
    /// `prepare` runs after the library file is written but before the host is created, so files it
    /// adds to the folder are present when the host starts. With no items, the library is an empty
    /// list.
    /// </summary>
    public static async Task<TestHost> StartAsync(object[]? items = null, string culture = "ro", Action<string>? prepare = null)
    {
        var logs = new List<string>();
        var folder = Directory.CreateTempSubdirectory("rosub-test-").FullName;
        WriteLibrary(Path.Combine(folder, "library.json"), items ?? []);
        prepare?.Invoke(folder);
        var app = ExampleHost.Create(Path.Combine(folder, "data"), Path.Combine(folder, "library.json"), "http://127.0.0.1:0", culture, new ListLogger(logs));
        await app.StartAsync();
        var host = new TestHost(folder, app);
        host._logs = logs;
        return host;
    }

    /// <summary>
    /// Web defaults give camelCase names, so the file reads `{"items":[...]}` with the anonymous
    /// objects' properties as written.
    /// </summary>
    public static void WriteLibrary(string file, object[] items) =>
        File.WriteAllText(file, JsonSerializer.Serialize(new { items }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    public static object Movie(Guid id, string path, string? imdb = "tt0000001", int year = 2020, string name = "Sample Movie", DateTime? created = null) =>
        new { id, type = "Movie", name, year, imdb, path, dateCreated = created ?? DateTime.UtcNow };

    public static object Series(Guid id, string? imdb = "tt0000002", string name = "Sample Show") =>
        new { id, type = "Series", name, imdb };

    public static object Episode(Guid id, Guid series, int season, int episode, string path) =>
        new { id, type = "Episode", name = $"Episode {episode}", series, season, episode, path, dateCreated = DateTime.UtcNow };

    public async Task<JsonElement> GetJsonAsync(string url)
    {
        var response = await Http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public Task<HttpResponseMessage> PostAsync(string url, object? body = null) => Http.PostAsJsonAsync(url, body ?? new { });

    /// <summary>A small video made with ffmpeg: black frames, a silent audio track and, if given, an
    /// embedded subtitle track.</summary>
    public static void MakeVideo(string path, int seconds, string? embeddedSrt = null, string audioLanguage = "eng")
    {
        // Both inputs are lavfi generators lasting `seconds`: black 32x32 frames at 1 fps and
        // silent mono audio at 8 kHz.
        var args = new List<string> { "-v", "error", "-y", "-f", "lavfi", "-i", $"color=c=black:s=32x32:r=1:d={seconds}", "-f", "lavfi", "-i", $"anullsrc=r=8000:cl=mono:d={seconds}" };
        if (embeddedSrt is not null)
        {
            args.AddRange(["-i", embeddedSrt]);
        }

        // Input indices follow the order above: video 0, audio 1, and the subtitle file 2, which
        // is mapped only when it was added.
        args.AddRange(["-map", "0:v", "-map", "1:a"]);
        if (embeddedSrt is not null)
        {
            args.AddRange(["-map", "2:s", "-c:s", "srt", "-metadata:s:s:0", "language=eng"]);
        }

        args.AddRange(["-c:v", "libx264", "-c:a", "pcm_u8", "-metadata:s:a:0", "language=" + audioLanguage, "-shortest", path]);
        Run("ffmpeg", args);
    }

    /// <summary>An srt of count cues, one every step seconds from start.</summary>
    public static string Srt(int count, double start, double step, string text = "Replica")
    {
        var lines = new List<string>();
        for (var i = 0; i < count; i++)
        {
            // Each cue lasts 1.5 s. Joining the entries with another newline leaves the blank line
            // srt needs between them.
            var from = TimeSpan.FromSeconds(start + (i * step));
            var to = from + TimeSpan.FromSeconds(1.5);
            lines.Add($"{i + 1}\n{from:hh\\:mm\\:ss\\,fff} --> {to:hh\\:mm\\:ss\\,fff}\n{text} {i + 1}\n");
        }

        return string.Join("\n", lines);
    }

    public static void Run(string program, IEnumerable<string> args, string? workingDirectory = null)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? string.Empty };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        // Standard error is drained asynchronously while standard output is read to the end, so
        // neither pipe fills and stalls the process.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit throws with the captured error output in the message.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(program + " failed: " + error.Result);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Http.Dispose();
        try
        {
            // A folder still locked by open files stays behind instead of failing the test.
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// One instance serves every category and passes on Information and above. The lock guards the
    /// shared list against logging from several threads.
    /// </summary>
    private sealed class ListLogger(List<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (lines)
            {
                lines.Add(formatter(state, exception));
            }
        }

        public void Dispose()
        {
        }
    }
}
