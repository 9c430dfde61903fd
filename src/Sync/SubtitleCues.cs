using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Rosub.Sync;

/// <summary>One dialogue of a subtitle track.</summary>
public sealed class Cue
{
    public double Start { get; set; }

    public double End { get; set; }

    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Time axes of subtitle tracks - only what the synchronisation check needs: reading the
/// dialogue times and moving or scaling them.
/// </summary>
public static class SubtitleCues
{
    private static readonly Regex TimeLine = new(
        @"^\s*(?:(\d+):)?(\d\d):(\d\d)[,.](\d{1,3})\s*-->\s*(?:(\d+):)?(\d\d):(\d\d)[,.](\d{1,3})(.*)$",
        RegexOptions.Compiled);

    private static readonly Regex AssDialogue = new(
        @"^Dialogue:\s*\d+,(\d+):(\d\d):(\d\d)\.(\d\d),(\d+):(\d\d):(\d\d)\.(\d\d),",
        RegexOptions.Compiled);

    private static readonly Regex MicroDvd = new(@"^\{(\d+)\}\{(\d+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Dialogue start and end times of the provided text, in seconds. fps is relevant only for
    /// MicroDVD, where the syntax is in frames; lines that cannot be read that way are tried
    /// as SRT/VTT time lines.
    /// </summary>
    public static List<(double Start, double End)> ReadTimes(string text, string format, double? fps)
    {
        var list = new List<(double Start, double End)>();
        // Splitting on '\n' and trimming '\r' per line accepts both LF and CRLF files.
        var lines = text.Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            switch (format.ToLowerInvariant())
            {
                case "ass":
                case "ssa":
                {
                    var m = AssDialogue.Match(line);
                    if (m.Success)
                    {
                        // ASS times have centiseconds, so the fraction is multiplied by 10:
                        // "0:01:02.35" gives 62.35 s.
                        list.Add((Seconds(m, 1, 10), Seconds(m, 5, 10)));
                    }

                    break;
                }

                // MicroDVD lines are frame numbers divided by fps, e.g. {250}{300} at 25 fps is 10
                // s to 12 s; without a positive fps or a matching line, "sub" falls through to the
                // SRT/VTT pattern.
                case "sub" when fps.HasValue && fps.Value > 0 && MicroDvd.IsMatch(line):
                {
                    var m = MicroDvd.Match(line);
                    list.Add((
                        long.Parse(m.Groups[1].Value) / fps.Value,
                        long.Parse(m.Groups[2].Value) / fps.Value));

                    break;
                }

                default:
                {
                    var m = TimeLine.Match(line);
                    if (m.Success)
                    {
                        list.Add((Seconds(m, 1, 1), Seconds(m, 5, 1)));
                    }

                    break;
                }
            }
        }

        return list;
    }

    private static double Seconds(Match m, int group, int fractionScale)
    {
        var fraction = m.Groups[group + 3].Value;
        // SRT/VTT fractions of one to three digits are right-padded to milliseconds, so ",5" means
        // 500 ms, not 5 ms.
        var ms = fractionScale == 1
            ? int.Parse(fraction.PadRight(3, '0'))
            : int.Parse(fraction) * fractionScale;
        // VTT may leave out the hours ("01:02.500"); a missing hour group counts as zero.
        var hours = m.Groups[group].Success ? int.Parse(m.Groups[group].Value) : 0;
        return (hours * 3600) + (int.Parse(m.Groups[group + 1].Value) * 60)
               + int.Parse(m.Groups[group + 2].Value) + (ms / 1000.0);
    }

    /// <summary>Whether the timeline of this format can be shifted.</summary>
    public static bool CanShift(string format)
    {
        var f = format.ToLowerInvariant();
        // Only SRT and VTT can be rewritten by Shift; ASS and MicroDVD are read but never shifted.
        return f == "srt" || f == "vtt";
    }

    /// <summary>
    /// The timeline scaled and moved, for SRT/VTT. Everything else - formatting, line order,
    /// coordinates - stays exactly as it is: only the start and end of each dialogue change.
    /// </summary>
    public static string Shift(string text, string format, double scale, double offsetSeconds)
    {
        var vtt = format.Equals("vtt", StringComparison.OrdinalIgnoreCase);
        var sb = new StringBuilder(text.Length + 64);
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            var carriage = raw.EndsWith('\r');
            var line = carriage ? raw[..^1] : raw;
            var m = TimeLine.Match(line);
            if (m.Success)
            {
                // Times are scaled before the offset is added, matching the order used by
                // SyncAnalyzer; negative results clamp to zero and an end never falls before its
                // start.
                var start = Math.Max(0, (Seconds(m, 1, 1) * scale) + offsetSeconds);
                var end = Math.Max(start, (Seconds(m, 5, 1) * scale) + offsetSeconds);
                // Group 9 keeps anything after the end time, such as VTT cue settings.
                line = Format(start, vtt) + " --> " + Format(end, vtt) + m.Groups[9].Value;
            }

            sb.Append(line);
            // Each line's own carriage return is restored and no trailing newline is added, so
            // line endings round-trip exactly.
            if (carriage)
            {
                sb.Append('\r');
            }

            if (i < lines.Length - 1)
            {
                sb.Append('\n');
            }
        }

        return sb.ToString();
    }

    private static string Format(double seconds, bool vtt)
    {
        // Rounding to whole milliseconds happens before splitting, so 1.9996 s becomes
        // 00:00:02,000 rather than 01,1000; hours are not wrapped at 24.
        var t = TimeSpan.FromMilliseconds(Math.Round(seconds * 1000));
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}" + (vtt ? "." : ",") + t.Milliseconds.ToString("000", CultureInfo.InvariantCulture);
    }
}
