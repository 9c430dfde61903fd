/*
 * Decodes and encodes subtitle bytes and checks subtitle timing against the video. Decode picks
 * the encoding from a byte-order mark, else strict UTF-8, else Windows-1250, and EncodeUtf8 writes
 * UTF-8 with a BOM; NormalizeDiacritics swaps cedilla ş/ţ for comma-below ș/ț. ReadTiming counts
 * cues and finds the latest cue end for ASS/SSA, MicroDVD or any SRT/VTT-style text. It scans
 * short lines one at a time with regexes bounded by a 250 ms timeout. CheckDuration compares that
 * result with the video length and returns a localized warning or null.
 */
using System.Text;
using System.Text.RegularExpressions;
using Rosub.Localization;

namespace Rosub.Matching;

/// <summary>
/// Decodare și codare de înaltă integritate pentru fișiere subtitrare text:
/// detectează BOM, validează UTF-8 strict și cade pe Windows-1250 — exact
/// convențiile scenei românești — și face scrierea diacriticelor (ș/ț cu
/// sedilă ↔ cu virgulă) fără pierderi.
/// </summary>
public static class SubtitleText
{
    static SubtitleText()
    {
        // Windows-1250 (codepage-ul scenei românești) nu e built-in pe .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Tests for a UTF-8 mark first, then UTF-16 LE, then UTF-16 BE, and strips the mark before
    /// decoding. encodingName tells the caller which branch decided.
    /// </summary>
    public static string Decode(byte[] data, out string encodingName)
    {
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            encodingName = "utf-8 (BOM)";
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);
        }

        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            encodingName = "utf-16le";
            return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        }

        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            encodingName = "utf-16be";
            return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        }

        // Strict UTF-8 throws on invalid sequences instead of inserting replacement characters,
        // which is what lets the fallback trigger. Pure ASCII and empty input report utf-8.
        try
        {
            var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
            var text = utf8.GetString(data);
            encodingName = "utf-8";
            return text;
        }
        catch (DecoderFallbackException)
        {
            encodingName = "windows-1250";
            return Encoding.GetEncoding(1250).GetString(data);
        }
    }

    /// <summary>Normalizează variantele cu sedilă la cele cu virgulă.</summary>
    public static string NormalizeDiacritics(string text) =>
        text.Replace('ş', 'ș').Replace('ţ', 'ț').Replace('Ş', 'Ș').Replace('Ţ', 'Ț');

    /// <summary>
    /// Always prefixes the UTF-8 BOM, so Decode reads the output back through its first branch as
    /// utf-8 (BOM).
    /// </summary>
    public static byte[] EncodeUtf8(string text)
    {
        var body = Encoding.UTF8.GetBytes(text);
        var output = new byte[body.Length + 3];
        output[0] = 0xEF;
        output[1] = 0xBB;
        output[2] = 0xBF;
        Buffer.BlockCopy(body, 0, output, 3, body.Length);
        return output;
    }

    /// <summary>Timpul ultimei replici reprezentată de fișier (MicroDVD convertit în timp cu fps-ul dat).</summary>
    public static SubtitleTiming ReadTiming(string text, string format, double? videoFps)
    {
        // Textul vine din fișiere nesigure. Cap tare de lungime + timeout pe
        // regex ca să nu poată bloca verificarea duratei.
        if (text.Length > MaxTextLength)
        {
            return new SubtitleTiming { Cues = 0 };
        }

        try
        {
            return ReadTimingLines(text, format, videoFps);
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout on any one line abandons the whole scan. The zero-cue result makes
            // CheckDuration report too few lines instead of passing.
            return new SubtitleTiming { Cues = 0 };
        }
    }

    /// <summary>Numărăm timpii pe linii scurte, fără regex peste un fișier întreg.</summary>
    private static IEnumerable<string> ShortLines(string text)
    {
        // Empty lines and lines longer than MaxTimingLine are skipped. Length is checked before
        // the trailing \r is trimmed, so 'a\r\nbb' yields 'a' and 'bb'.
        var start = 0;
        while (start <= text.Length)
        {
            var nl = text.IndexOf('\n', start);
            var length = (nl < 0 ? text.Length : nl) - start;
            if (length > 0 && length <= MaxTimingLine)
            {
                yield return text.Substring(start, length).TrimEnd('\r');
            }

            if (nl < 0)
            {
                break;
            }

            start = nl + 1;
        }
    }

    private static SubtitleTiming ReadTimingLines(string text, string format, double? videoFps)
    {
        // The ASS/SSA branch always returns. MicroDVD falls through to the SRT scan only when no
        // {frame}{frame} line matched.
        switch (format.ToLowerInvariant())
        {
            case "ass":
            case "ssa":
            {
                var cues = 0;
                TimeSpan? last = null;
                foreach (var line in ShortLines(text))
                {
                    var m = AssDialogue.Match(line);
                    if (!m.Success)
                    {
                        continue;
                    }

                    cues++;
                    // Groups 5-8 give the end time, with centiseconds multiplied by 10 into
                    // milliseconds: 1:02:03.45 becomes 1 h 2 min 3 s 450 ms.
                    var end = new TimeSpan(0, int.Parse(m.Groups[5].Value), int.Parse(m.Groups[6].Value),
                        int.Parse(m.Groups[7].Value), int.Parse(m.Groups[8].Value) * 10);
                    if (last is null || end > last)
                    {
                        last = end;
                    }
                }

                return new SubtitleTiming { Cues = cues, LastCueEnd = last };
            }

            case "sub":
            {
                // MicroDVD: contorul {frame}{frame} trebuie convertit cu ratele.
                var cues = 0;
                long lastFrame = 0;
                double? declaredFps = null;
                var fpsDeclared = false;
                // A rate line such as {1}{1}23.976 also matches MicroDvd, so it is counted as a
                // cue and its small end frame enters the maximum.
                foreach (var line in ShortLines(text))
                {
                    var m = MicroDvd.Match(line);
                    if (!m.Success)
                    {
                        continue;
                    }

                    cues++;
                    lastFrame = Math.Max(lastFrame, long.Parse(m.Groups[2].Value));
                    // Only the first rate-shaped line is considered. After it, later lines are not
                    // tested, even if its rate fell outside 10-100 and was ignored.
                    if (!fpsDeclared)
                    {
                        var fpsLine = MicroDvdFps.Match(line);
                        if (fpsLine.Success)
                        {
                            fpsDeclared = true;
                            if (double.TryParse(fpsLine.Groups[1].Value.Replace(',', '.'),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out var rate) && rate > 10 && rate < 100)
                            {
                                declaredFps = rate;
                            }
                        }
                    }
                }

                if (cues > 0)
                {
                    // A declared rate wins over the video's, and the declaration line is taken off
                    // the count. Example: last frame 57000 at 23.976 fps gives about 2377.4 s.
                    // With no usable rate, LastCueEnd stays null.
                    var rate = declaredFps ?? videoFps;
                    return new SubtitleTiming
                    {
                        Cues = cues - (fpsDeclared ? 1 : 0),
                        LastCueEnd = rate is > 0 ? TimeSpan.FromSeconds(lastFrame / rate.Value) : null,
                    };
                }

                break;
            }
        }

        // SRT și orice altceva cu timpi: ultimul sfârșit de replică.
        // Căutăm separatorul pe linii scurte, nu -->, \s*, --> pe fișier întreg.
        int srtCues = 0;
        TimeSpan? srtLast = null;
        foreach (var candidate in ShortLines(text))
        {
            if (candidate.IndexOf("-->", StringComparison.Ordinal) < 0)
            {
                continue;
            }

            // Every start --> end pair on a line counts as a cue, and only its end time is kept.
            foreach (Match m in SrtTime.Matches(candidate))
            {
                srtCues++;
                // 1-3 cifre pentru fracțiunea de secundă (corpus Bazarr: HH:MM:SS.1 existent)
                var ms = int.Parse(m.Groups[8].Value.PadRight(3, '0'));
                // Groups 5-8 are the end timestamp of each start --> end pair; VTT may leave out
                // the hours (group 5).
                var end = new TimeSpan(0, m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 0, int.Parse(m.Groups[6].Value),
                    int.Parse(m.Groups[7].Value), ms);
                // Example: an end of 00:01:02.5 has its fraction padded to 500, giving 62.5 s. The
                // largest end seen becomes LastCueEnd.
                if (srtLast is null || end > srtLast)
                {
                    srtLast = end;
                }
            }
        }
        return new SubtitleTiming { Cues = srtCues, LastCueEnd = srtLast };
    }

    /// <summary>Mesajul de verificare a duratei (null = fără problemă sau nu se poate verifica).</summary>
    public static string? CheckDuration(SubtitleTiming timing, TimeSpan? videoDuration, TimeSpan tolerance)
    {
        // Checked before the duration, so fewer than five cues are flagged even when the video
        // length is unknown.
        if (timing.Cues < 5)
        {
            return L.T($"doar {timing.Cues} replici", $"only {timing.Cues} lines");
        }

        if (videoDuration is not { } duration || duration <= TimeSpan.Zero || timing.LastCueEnd is not { } last)
        {
            return null;
        }

        // Example with a 1:30:00 video and 30 s tolerance: a last cue at 1:30:40 is flagged as
        // late. One at 0:40:00 is under the half-way mark of 0:45:00 and is flagged as early,
        // which has no tolerance. One at 1:10:00 passes.
        if (last > duration + tolerance)
        {
            return L.T(
                $"ultima replică la {Format(last)}, după sfârșitul video ({Format(duration)})",
                $"last line at {Format(last)}, after the end of the video ({Format(duration)})");
        }

        if (last < TimeSpan.FromTicks(duration.Ticks / 2))
        {
            return L.T(
                $"ultima replică la {Format(last)}, mult înainte de sfârșitul video ({Format(duration)})",
                $"last line at {Format(last)}, long before the end of the video ({Format(duration)})");
        }

        return null;
    }

    /// <summary>
    /// Hours appear only from one hour up: 3725 s prints as 1:02:05, 95 s as 1:35.
    /// </summary>
    private static string Format(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");

    /// <summary>
    /// Applies to each match call on the regexes below; going over it throws
    /// RegexMatchTimeoutException, which ReadTiming catches.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Hours are optional on both sides, so mm:ss.fff times match. The fraction may follow a comma
    /// or a dot and has one to three digits.
    /// </summary>
    private static readonly Regex SrtTime = new(
        @"(?:(\d{1,2}):)?(\d\d):(\d\d)[,.](\d{1,3})[ \t]*-->[ \t]*(?:(\d{1,2}):)?(\d\d):(\d\d)[,.](\d{1,3})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    // Dialogue: Layer,Start,End,... → grupurile 1-4 = Start (h,m,s,cs); End e 5-8.
    private static readonly Regex AssDialogue = new(
        @"^Dialogue:[ \t]*\d{1,4},(\d{1,2}):(\d\d):(\d\d)\.(\d\d),(\d{1,2}):(\d\d):(\d\d)\.(\d\d),",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    private static readonly Regex MicroDvd = new(
        @"^\{(\d{1,9})\}\{(\d{1,9})\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>
    /// A rate declaration needs {0} or {1} as both frames, followed only by a number.
    /// </summary>
    private static readonly Regex MicroDvdFps = new(
        @"^\{[01]\}\{[01]\}[ \t]*(\d{1,3}(?:[.,]\d{1,6})?)[ \t]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>
    /// 5 × 1024 × 1024 characters, checked against the string length before any parsing.
    /// </summary>
    public const int MaxTextLength = 5_242_880;
    private const int MaxTimingLine = 400;

}
