using System.IO.Compression;
using Rosub.Localization;

namespace Rosub.Archive;

/// <summary>
/// Scoate fișiere .srt/.sub/.ass/.ssa/.vtt din arhive (.zip/.rar/.7z) descărcate de la
/// subs.ro. Totul e blocat din start: fișierul arhivat și solidul total, numărul de
/// intrări și mărimea fiecărui fișier.
/// </summary>
public static class SubtitleArchive
{
    /// <summary>Un singur fișier subtitrare, maxim 5 MB.</summary>
    public const long MaxEntryBytes = 5 * 1024 * 1024;
    /// <summary>Total per arhivă — nici zip-bombă RAR nu mănâncă RAM-ul serverului.</summary>
    public const long MaxTotalBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Entry-count cap; CountEntries rejects an archive with more entries than this, before
    /// anything is read.
    /// </summary>
    public const int MaxEntries = 500;
    /// <summary>RAR/7z sunt comprimate solid; peste asta nu intrăm.</summary>
    public const long MaxSolidDeclaredBytes = 50 * 1024 * 1024;
    /// <summary>Mărimea maximă a unei arhive descărcate.</summary>
    public const long MaxDownloadBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Compared against the lowercased extension without its dot, so every value here must be
    /// lowercase with no leading dot.
    /// </summary>
    public static readonly string[] SubtitleExtensions = ["srt", "sub", "ass", "ssa", "vtt"];

    /// <summary>
    /// Resurse partajate ale unei arhive în curs de dezarhivare: câți bytes totali au
    /// fost extrași și câte intrări are arhiva, cu limitele lor de securitate.
    /// </summary>
    internal sealed class Budget
    {
        /// <summary>
        /// Bytes already accepted from earlier entries of the same archive; only Read adds to it,
        /// so it never exceeds MaxTotalBytes.
        /// </summary>
        private long _total;

        /// <summary>
        /// Throws rather than truncating: an archive over MaxEntries is refused as a whole.
        /// </summary>
        public void CountEntries(int count)
        {
            if (count > MaxEntries)
            {
                throw new InvalidDataException(
                    L.T($"Arhiva are prea multe fișiere ({count}, maxim {MaxEntries}).",
                        $"The archive has too many files ({count}, max {MaxEntries})."));
            }
        }

        /// <summary>
        /// Null means this entry alone is over MaxEntryBytes and is skipped; if the remaining total
        /// budget is what was hit, it throws and the whole archive is abandoned.
        /// </summary>
        public byte[]? Read(Stream input)
        {
            // se oprește imediat la limita per-entry SAU de câte bytes mai avem voie
            // din întreaga arhivă — protecția anti zip-bomb
            var ceiling = MaxTotalBytes - _total;
            // Example: with 18 MB already taken, the ceiling is 2 MB, so a 3 MB entry throws even
            // though it is under the 5 MB per-entry cap.
            var data = ReadLimited(input, Math.Min(MaxEntryBytes, ceiling));
            if (data is null)
            {
                // When ceiling equals or exceeds MaxEntryBytes, the per-entry cap was the limit
                // that stopped the read, so only this entry is dropped.
                if (ceiling < MaxEntryBytes)
                {
                    throw new InvalidDataException(
                        L.T("Arhiva depășește limita totală de subtitrări (20 MB).",
                            "The archive exceeds the total subtitle limit (20 MB)."));
                }
                return null;
            }

            _total += data.Length;
            return data;
        }
    }

    /// <summary>
    /// Checks only leading signature bytes, so a truncated or corrupt body can still be classed as
    /// zip, rar or 7z and fail later when opened.
    /// </summary>
    public static string DetectFormat(byte[] data)
    {
        // The zip check also accepts empty (0x05) and spanned (0x07) signature variants, not just
        // local file headers.
        if (data.Length >= 4 && data[0] == 0x50 && data[1] == 0x4B
            && data[2] is 0x03 or 0x05 or 0x07)
        {
            return "zip";
        }

        if (data.Length >= 4 && data[0] == 0x52 && data[1] == 0x61
            && data[2] == 0x72 && data[3] == 0x21)
        {
            return "rar";
        }

        if (data.Length >= 6 && data[0] == 0x37 && data[1] == 0x7A && data[2] == 0xBC
            && data[3] == 0xAF && data[4] == 0x27 && data[5] == 0x1C)
        {
            return "7z";
        }

        return "unknown";
    }

    /// <summary>Magic bytes reale, nu extensia — serverul poate răspunde orice.</summary>
    public static List<ArchiveEntry> List(byte[] data)
    {
        return DetectFormat(data) switch
        {
            "zip" => ListZip(data),
            "rar" or "7z" => SharpCompressSupport.List(data),
            _ => throw new InvalidDataException(
                L.T("Arhiva nu e zip, rar sau 7z.", "The archive is not zip, rar or 7z.")),
        };
    }

    /// <summary>
    /// Backslashes are normalized first so archives written with Windows separators are matched the
    /// same way.
    /// </summary>
    public static bool IsSubtitleName(string path)
    {
        path = path.Replace('\\', '/');
        if (path.EndsWith('/'))
        {
            return false;
        }

        var name = Path.GetFileName(path);
        // Hidden dot-files and macOS resource-fork folders are never treated as subtitles, even
        // with a matching extension.
        if (name.Length == 0 || name.StartsWith('.' ) || path.Contains("__MACOSX", StringComparison.Ordinal))
        {
            return false;
        }

        var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        return SubtitleExtensions.Contains(ext);
    }

    /// <summary>
    /// Copie cu plafon: se oprește de îndată ce citirea depășește <paramref name="max"/>,
    /// fără să se bazeze pe mărimea declarată.
    /// </summary>
    public static byte[]? ReadLimited(Stream input, long max)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        long total = 0;
        int read;

        // The count is checked after each chunk, so at most max plus one buffer (80 KB) is held
        // before giving up.
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            if (total > max)
            {
                // Returning null, not a truncated array, keeps a partial subtitle from ever being
                // used.
                return null;
            }

            memory.Write(buffer, 0, read);
        }

        return memory.ToArray();
    }

    private static List<ArchiveEntry> ListZip(byte[] data)
    {
        using var archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
        var budget = new Budget();
        // Counts every entry, including non-subtitles and folders, against MaxEntries.
        budget.CountEntries(archive.Entries.Count);

        var entries = new List<ArchiveEntry>();
        foreach (var entry in archive.Entries)
        {
            // The declared length is only a first filter; Budget.Read still caps what is actually
            // decompressed.
            if (!IsSubtitleName(entry.FullName) || entry.Length == 0 || entry.Length > MaxEntryBytes)
            {
                continue; // declarat de headerul zip; copia cu plafon apasă în cazul mincinos
            }

            using var source = entry.Open();
            var bytes = budget.Read(source);
            if (bytes is null)
            {
                continue;
            }

            // The bytes are already in memory, so the lambda just returns the captured array
            // without rereading.
            entries.Add(new ArchiveEntry(entry.FullName, bytes.Length, () => bytes));
        }

        return entries;
    }
}
