using System.Text.RegularExpressions;
using Rosub.Archive;

namespace Rosub.Core;

/// <summary>
/// Verificări pentru căile de scriere: cod de limbă și tag validate, subtitrarea doar direct
/// lângă fișierul video.
/// </summary>
public static class SafePaths
{
    /// <summary>
    /// Matches lowercase codes like "ro" or "pt-br"; the timeout bounds regex time on hostile
    /// input.
    /// </summary>
    private static readonly Regex LanguageCode = new("^[a-z]{2,3}(-[a-z]{2})?$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Allows up to four alphanumeric segments of at most 16 chars joined by '.', '_' or '-', so no
    /// path separators or spaces can reach a file name.
    /// </summary>
    private static readonly Regex TagPart = new(@"^[A-Za-z0-9]{1,16}([._-][A-Za-z0-9]{1,16}){0,3}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// The length check rejects long strings before the regex runs.
    /// </summary>
    public static bool IsLanguageCode(string? code) => code is { Length: <= 6 } && LanguageCode.IsMatch(code);

    /// <summary>Tag de versiune: doar caractere sigure pentru nume de fișier.</summary>
    public static string? SafeTag(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        // Leading and trailing dots are stripped first, so ".." or ".hidden" cannot become part of
        // a file name.
        tag = tag.Trim().Trim('.');
        return tag.Length is > 0 and <= 40 && TagPart.IsMatch(tag) ? tag : null;
    }

    /// <summary>Calea se află exact în folderul dat, nu într-un subfolder.</summary>
    public static bool IsDirectlyIn(string folder, string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var parent = Path.GetDirectoryName(full);
            // Ordinal comparison of fully resolved paths: a subfolder, or ".." in the path,
            // produces a different parent and fails.
            return parent != null && string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Subtitrarea aparține exact fișierului video ales: folder identic, același nume de
    /// bază, extensie de subtitrare, fără legătură simbolică.</summary>
    public static bool IsSubtitleOf(string videoPath, string subtitlePath)
    {
        if (string.IsNullOrEmpty(videoPath) || string.IsNullOrEmpty(subtitlePath)) return false;
        var folder = Path.GetDirectoryName(Path.GetFullPath(videoPath));
        if (folder is null || !IsDirectlyIn(folder, subtitlePath)) return false;
        var fileName = Path.GetFileName(subtitlePath);
        var videoPrefix = Path.GetFileNameWithoutExtension(videoPath) + ".";
        var extension = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        // The prefix includes the dot, so "Movie.mkv" accepts "Movie.ro.srt" but not
        // "Movie2.ro.srt".
        if (!fileName.StartsWith(videoPrefix, StringComparison.Ordinal) || !SubtitleArchive.SubtitleExtensions.Contains(extension))
            return false;
        try
        {
            var info = new FileInfo(subtitlePath);
            // A file that does not exist yet is accepted; an existing one is rejected if it is a
            // symbolic link, so writing cannot follow it elsewhere.
            return !info.Exists || info.LinkTarget == null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Scriere atomică: fișier temporar nou în folderul țintă, apoi mutare peste țintă —
    /// niciodată un fișier pe jumătate scris.</summary>
    public static void WriteAtomic(string target, byte[] bytes)
    {
        // The temp file sits in the target folder so the final Move is a rename on the same
        // volume; the dot prefix and random name keep it out of sight and unique.
        var temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(target))!, "." + Guid.NewGuid().ToString("N") + ".rosub-tmp");
        var stored = false;
        try
        {
            // CreateNew fails if the name exists, so an existing file is never opened and
            // overwritten.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after the temp file exists, so cleanup never deletes a file this call
                // did not create.
                stored = true;
                output.Write(bytes, 0, bytes.Length);
            }
            File.Move(temp, target, overwrite: true);
        }
        catch when (stored)
        {
            try { File.Delete(temp); } catch (Exception) { /* curățenie best-effort */ }
            throw;
        }
    }
}
