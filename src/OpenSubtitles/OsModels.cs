/*
 * Plain data holders for one subtitle search result and one downloaded file, with a single helper
 * that builds a display string.
 */
namespace Rosub.OpenSubtitles;

/// <summary>Un rezultat din <c>/subtitles</c> (v1).</summary>
public sealed class OsSubtitle
{
    /// <summary>
    /// Defaults to an empty string, so Describe never gets a null id.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public int FileId { get; set; }
    public string? FileName { get; set; }
    public string? Release { get; set; }
    public string? Language { get; set; }

    /// <summary>Hash coincide (pozitiva sigura).</summary>
    public bool HashMatch { get; set; }
    public int DownloadCount { get; set; }
    public bool HearingImpaired { get; set; }
    public bool AiTranslated { get; set; }
    public bool MachineTranslated { get; set; }
    public bool FromTrusted { get; set; }
    public double Fps { get; set; }
    public DateTimeOffset? UploadDate { get; set; }
    public string? Uploader { get; set; }
    public string? FeatureType { get; set; }
    public string? Title { get; set; }
    public int? Year { get; set; }
    public int? Season { get; set; }
    public int? Episode { get; set; }

    /// <summary>
    /// Release is preferred over FileName, and the uploader is added only when present; Id "42",
    /// Release null, FileName "a.srt", Uploader "x" gives "#42 a.srt (x)", and with both names null
    /// gives "#42 ".
    /// </summary>
    public string Describe()
        => "#" + Id + " " + (Release ?? FileName) + (Uploader is not null ? " (" + Uploader + ")" : string.Empty);
}

/// <summary>Un download.</summary>
public sealed class OsDownload
{
    /// <summary>
    /// Starts as an empty array rather than null, so readers can take Length without a check.
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public string? FileName { get; set; }

    /// <summary>Descarcari ramase din cota.</summary>
    public int? Remaining { get; set; }
    public DateTimeOffset? ResetAt { get; set; }
}
