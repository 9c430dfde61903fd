using System;
using System.Collections.Generic;
using System.Linq;
using Rosub.Localization;

namespace Rosub.Sync;

/// <summary>Result of the synchronisation check of a subtitle against a reference track.</summary>
public sealed class SyncResult
{
    /// <summary>Share of matched dialogues, after alignment.</summary>
    public double Ratio { get; init; }

    /// <summary>How many seconds the examined subtitle has to be moved to match the reference; plus shifts later.</summary>
    public double OffsetSeconds { get; init; }

    /// <summary>How many dialogues it could be verified on.</summary>
    public int Matched { get; init; }

    public int Total { get; init; }

    /// <summary>Was the comparison possible at all - reference and text both had enough dialogues.</summary>
    public bool Conclusive { get; init; }

    /// <summary>The share of matches expected by chance.</summary>
    public double Baseline { get; init; }

    /// <summary>
    /// Scale factor of the subtitle timeline - 1 is the usual; 24/25 and the reverse are the
    /// NTSC/PAL pairs where the translator simply reused the timing of the other release.
    /// </summary>
    public double Scale { get; init; } = 1;

    /// <summary>Above the chance level, with a clear margin: the dialogues match the reference.</summary>
    public bool InSync { get; init; }

    /// <summary>A bitmap track was the reference, so a lower share suffices.</summary>
    public bool BitmapReference { get; init; }

    /// <summary>
    /// Is the timing far enough from the reference to be worth correcting? A bitmap
    /// reference is allowed a wider margin.
    /// </summary>
    public bool NeedsCorrection => InSync
        && (Math.Abs(OffsetSeconds) > (BitmapReference ? 0.5 : 0.25) || Math.Abs(Scale - 1) > 1e-6);

    public override string ToString() =>
        L.T($"{Ratio:P0} ({Matched}/{Total}, întâmplător {Baseline:P0}), decalaj {OffsetSeconds:+0.00;-0.00} s",
            $"{Ratio:P0} ({Matched}/{Total}, by chance {Baseline:P0}), offset {OffsetSeconds:+0.00;-0.00} s")
        + (Math.Abs(Scale - 1) > 1e-6 ? $", factor {Scale:0.0000}" : string.Empty);
}

/// <summary>
/// Compares the timing of a subtitle with the track of the file: align them and count how
/// many statements overlap in time.
/// </summary>
public static class SyncAnalyzer
{
    public const double Tolerance = 0.3;
    private const double Bin = 0.1;

    /// <summary>
    /// For each dialogue of the candidate the distance in seconds to the nearest reference
    /// statements is computed; a histogram of these differences shows the candidate's offset.
    /// The most frequent value is the guess; it is then refined with the mean of the differences
    /// within the tolerance, and the matches are counted with the refined value. With a bitmap
    /// reference, the candidate's end times are compared as well. Every known frame-rate scale
    /// is tried and the best one kept.
    /// </summary>
    public static SyncResult Analyze(
        IReadOnlyList<double> reference,
        bool bitmapReference,
        IReadOnlyList<(double Start, double End)> candidate,
        double limitSeconds)
    {
        // Both sides are cut at limitSeconds so only the analysed window is compared.
        var refs = reference.Where(r => r <= limitSeconds).OrderBy(r => r).ToArray();
        var cand = candidate.Where(c => c.Start <= limitSeconds).Select(c => c.Start).ToList();
        if (bitmapReference)
        {
            // Bitmap tracks mark both appearance and removal, so candidate end times are added to
            // match them.
            cand.AddRange(candidate.Where(c => c.End <= limitSeconds).Select(c => c.End));
            cand.Sort();
        }

        // Fewer than 20 times on either side gives an inconclusive result with no offset.
        if (refs.Length < 20 || cand.Count < 20)
        {
            return new SyncResult { Total = cand.Count, Conclusive = false };
        }

        // Window length is at least 60 s. Example: 400 references over 1200 s give a baseline of
        // 400*0.6/1200 = 0.2, so 0.36 is required to count as in sync.
        var limit = Math.Max(60, Math.Min(limitSeconds, refs[^1]) - refs[0]);
        var baseline = Math.Min(0.9, (refs.Length * 2 * Tolerance) / limit);
        // Only a share clearly above the chance level means the statements match the reference.
        var validated = Math.Max(bitmapReference ? 0.25 : Tolerance, baseline * 1.8);
        SyncResult? best = null;
        foreach (var scale in Scales)
        {
        var histogram = new Dictionary<int, int>();
        foreach (var c in cand)
        {
            var t = c * scale;
            foreach (var d in NearestDiffs(refs, t))
            {
                // Differences beyond 120 s are ignored, which bounds the offsets that can be
                // detected.
                if (Math.Abs(d) < 120)
                {
                    // Bins are 0.1 s wide: a difference of -2.34 s falls in key -23, i.e. -2.3 s.
                    var key = (int)Math.Round(d / Bin);
                    histogram[key] = histogram.GetValueOrDefault(key) + 1;
                }
            }
        }

        if (histogram.Count == 0)
        {
            continue;
        }

        var offset = histogram.MaxBy(kv => kv.Value).Key * Bin;

        // Refinement: the mean of the differences to the nearest reference statements
        // within the tolerance.
        var diffs = new List<double>();
        foreach (var c in cand)
        {
            foreach (var d in NearestDiffs(refs, (c * scale) + offset))
            {
                if (Math.Abs(d) < Tolerance)
                {
                    diffs.Add(d);
                    // Only the first enclosing reference within tolerance contributes, so each
                    // candidate adds at most one difference to the mean.
                    break;
                }
            }
        }

        if (diffs.Count > 0)
        {
            offset += diffs.Average();
        }

        var hits = cand.Count(c => NearestDiffs(refs, (c * scale) + offset).Any(d => Math.Abs(d) < Tolerance));
        var ratio = (double)hits / cand.Count;
        var pick = new SyncResult
        {
            Ratio = ratio,
            Scale = scale,
            OffsetSeconds = Math.Round(offset, 3),
            Matched = hits,
            Total = cand.Count,
            Conclusive = true,
            InSync = ratio >= validated && hits >= 25,
            Baseline = baseline,
            BitmapReference = bitmapReference
        };

        // A non-unit scale must beat the current best by 0.1 in ratio; if the current best is
        // itself non-unit the margin cancels out. Scale 1 is tried first, so it wins ties.
        var tie = Math.Abs(scale - 1) < 1e-6 ? 0 : Bin;
        if (best == null || pick.Ratio > best.Ratio + tie + (Math.Abs(best.Scale - 1) < 1e-6 ? 0 : -Bin))
        {
            best = pick;
        }
        }

        // Null only when every scale produced an empty histogram.
        return best ?? new SyncResult { Total = cand.Count, Conclusive = false };
    }

    /// <summary>Difference of x to the two statements of the reference that enclose it; the candidate is moved, not the reference.</summary>
    private static IEnumerable<double> NearestDiffs(double[] refs, double x)
    {
        // BinarySearch on the sorted array gives the insertion point, so at most the two
        // references enclosing x are returned; at either end only one.
        var i = Array.BinarySearch(refs, x);
        if (i < 0)
        {
            i = ~i;
        }

        if (i - 1 >= 0)
        {
            yield return refs[i - 1] - x;
        }

        if (i < refs.Length)
        {
            yield return refs[i] - x;
        }
    }

    // NTSC/PAL frame-rate pairs - only these are taken into account.
    private static readonly double[] Scales = { 1.0, 25.0 / 23.976, 23.976 / 25.0, 24.0 / 25.0,
                                                25.0 / 24.0, 23.976 / 24.0, 25.0 / 24.975 };
}

/// <summary>A reference subtitle track of the file, to verify subtitles against.</summary>
public sealed class TimingReference
{
    /// <summary>File size of the source at the time the timeline was read.</summary>
    public long Size { get; set; }

    public int StreamIndex { get; set; }

    public string Codec { get; set; }

    public string? Language { get; set; }

    public bool Bitmap { get; set; }

    /// <summary>Duration of the file in seconds.</summary>
    public double Seconds { get; set; }

    /// <summary>Statement times of the track, in seconds.</summary>
    public List<double> Times { get; set; } = new();

    public string Path { get; set; } = string.Empty;

    public string Describe() =>
        $"{Language ?? "?"} {Codec}{(Bitmap ? " (bitmap)" : string.Empty)}, {Times.Count} timpi";
}
