/*
 * Picks one embedded subtitle track of a video, runs ffprobe on it, and returns the sorted start
 * times of its packets within a leading time window as a TimingReference. ChooseStream selects the
 * track, and Extract takes it together with the ffprobe and video paths. LoadCache and SaveCache
 * keep a result as JSON. A cached result is reused only when its stored path and size match the
 * video being asked about.
 */
using System.Diagnostics;
using MediaBrowser.Model.Entities;

namespace Rosub.Sync;

/// <summary>
/// Extracts a timing reference from one of the video's embedded subtitle
/// tracks: for the first seconds of the film, ffprobe (with -read_intervals)
/// lists the moments at which that track's packets begin. It reads them from
/// the packet headers without decoding anything.
/// Deterministic: the same file and the same parameters give the same reference.
/// </summary>
public static class TimingReferenceExtractor
{
    /// <summary>
    /// Default window of the reference, in seconds (25 minutes), passed to -read_intervals.
    /// </summary>
    public const double DefaultSeconds = 1500.0;

    private static readonly HashSet<string> TextCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "subrip", "srt", "ass", "ssa", "mov_text", "text", "webvtt", "vtt",
        "subviewer", "microdvd", "tx3g",
    };

    /// <summary>
    /// The embedded subtitle track used as the timing reference. Forced tracks
    /// are never chosen. Text codecs come first, then English, then plain
    /// tracks (not SDH), then the lowest index.
    /// </summary>
    public static MediaStream? ChooseStream(IEnumerable<MediaStream> streams)
    {
        // Sort keys are applied in order, so the codec key decides before language. For example,
        // an English bitmap track loses to a Romanian subrip track, because 2 beats 0 on the first
        // key.
        return streams
            .Where(s => s.Type == MediaStreamType.Subtitle
                && !s.IsExternal
                && !s.IsForced
                && !IsForcedTitle(s.Title))
            .OrderByDescending(s => IsText(s.Codec) ? 2 : 0)
            .ThenBy(s => string.Equals(s.Language, "eng", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(s => s.IsHearingImpaired
                || (s.Title ?? string.Empty).Contains("SDH", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(s => s.Index)
            .FirstOrDefault();
    }

    /// <summary>
    /// Matching ignores case through the set's comparer; a null codec counts as not text.
    /// </summary>
    public static bool IsText(string? codec) =>
        codec is not null && TextCodecs.Contains(codec);

    /// <summary>
    /// Excludes tracks titled like forced or foreign-parts tracks even when the IsForced flag is
    /// not set.
    /// </summary>
    private static bool IsForcedTitle(string? title) =>
        title is not null && (title.Contains("forced", StringComparison.OrdinalIgnoreCase)
            || title.Contains("foreign", StringComparison.OrdinalIgnoreCase));

    public static TimingReference Extract(string ffprobePath, string videoPath, MediaStream stream,
        double seconds, TimeSpan timeout)
    {
        // Two directory levels above ffprobe, e.g. /opt/x/bin/ffprobe gives /opt/x; the fallback
        // is "/" when that folder does not exist.
        var root = Path.GetDirectoryName(Path.GetDirectoryName(ffprobePath)) ?? "/";

        var start = new ProcessStartInfo
        {
            FileName = ffprobePath,
            WorkingDirectory = Directory.Exists(root) ? root : "/",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add("-v");
        start.ArgumentList.Add("error");
        start.ArgumentList.Add("-read_intervals");
        // "%+1500" reads from the start for 1500 seconds; InvariantCulture keeps a dot as the
        // decimal separator in any locale.
        start.ArgumentList.Add("%+" + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        start.ArgumentList.Add("-select_streams");
        // A bare number selects by absolute stream index, so MediaStream.Index must follow
        // ffprobe's numbering.
        start.ArgumentList.Add(stream.Index.ToString(System.Globalization.CultureInfo.InvariantCulture));
        start.ArgumentList.Add("-show_entries");
        start.ArgumentList.Add("packet=pts_time");
        start.ArgumentList.Add("-of");
        // Prints one pts_time per line with no section name; a trailing comma, if present, is
        // trimmed by the parser below.
        start.ArgumentList.Add("csv=p=0");
        start.ArgumentList.Add(videoPath);

        // Let ffprobe find the libraries bundled next to it
        var lib = Path.Combine(root, "lib");
        var extra = Path.Combine(root, "extra", "lib");
        if (Directory.Exists(lib))
        {
            // The extra folder is appended even when it does not exist.
            start.Environment["LD_LIBRARY_PATH"] = lib + ":" + extra;
        }

        using var process = Process.Start(start);
        if (process is null)
        {
            // Returns null despite the non-nullable type, so callers must check for it.
            return null!;
        }

        // Both pipes are drained concurrently before waiting, so ffprobe cannot stall on a full
        // output buffer.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            // A failure to kill is ignored; the timeout is thrown either way.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException("ffprobe nu a terminat in " + timeout.TotalSeconds + " s");
        }

        var times = new List<double>();
        foreach (var raw in stdout.Result.Split('\n'))
        {
            // Lines such as N/A fail to parse and are skipped, as are negative times.
            var line = raw.Trim().TrimEnd(',');
            if (line.Length > 0
                && double.TryParse(line, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value)
                && value >= 0.0)
            {
                times.Add(value);
            }
        }

        // No times plus stderr text becomes an error carrying its first line; silent empty output
        // returns null.
        if (times.Count == 0)
        {
            var err = stderr.Result.Trim();
            if (err.Length > 0)
            {
                throw new InvalidOperationException("ffprobe: " + err.Split('\n')[0]);
            }

            return null!;
        }

        // Sorting makes the list ascending whatever order ffprobe printed packets in.
        times.Sort();
        var info = new FileInfo(videoPath);
        return new TimingReference
        {
            Path = videoPath,
            Size = info.Exists ? info.Length : 0,
            StreamIndex = stream.Index,
            Codec = stream.Codec,
            Language = stream.Language,
            Bitmap = !IsText(stream.Codec),
            Seconds = seconds,
            Times = times,
        };
    }

    public static TimingReference LoadCache(string cacheFile, string videoPath, long size)
    {
        try
        {
            if (!File.Exists(cacheFile))
            {
                return null!;
            }

            var reference = System.Text.Json.JsonSerializer.Deserialize<TimingReference>(File.ReadAllText(cacheFile));
            // Any mismatch or read or parse error returns null, so the caller extracts again.
            return reference is not null && reference.Path == videoPath && reference.Size == size
                ? reference
                : null!;
        }
        catch
        {
            return null!;
        }
    }

    public static void SaveCache(string cacheFile, TimingReference reference)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
        // Writes directly, with no temporary file, replacing any existing cache.
        File.WriteAllText(cacheFile, System.Text.Json.JsonSerializer.Serialize(reference));
    }
}
