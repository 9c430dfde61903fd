using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;

namespace Rosub.Archive;

/// <summary>
/// Citirea arhivelor RAR și 7z prin SharpCompress, cu limite: număr de intrări, dimensiunea
/// arhivelor solide, dimensiunea fiecărei intrări și bugetul de decompresie.
/// </summary>
internal static class SharpCompressSupport
{
    /// <summary>
    /// Reads RAR or 7z only, choosing 7z by signature and otherwise RAR; every subtitle entry is
    /// read fully into memory before the archive is disposed.
    /// </summary>
    public static List<ArchiveEntry> List(byte[] data)
    {
        var stream = new MemoryStream(data);
        IArchive archive = SubtitleArchive.DetectFormat(data) == "7z"
            ? SevenZipArchive.Open(stream)
            : RarArchive.Open(stream);

        using (archive)
        {
            // tăiem la MaxEntries + 1: peste limită, bugetul respinge arhiva
            var raw = archive.Entries.Take(SubtitleArchive.MaxEntries + 1).ToList();
            var budget = new SubtitleArchive.Budget();
            budget.CountEntries(raw.Count);

            // Solid archives must be decompressed sequentially, so total declared size is capped
            // at 50 MiB; negative unknown sizes count as 0.
            if (archive.IsSolid && raw.Sum(e => Math.Max(0, e.Size)) > SubtitleArchive.MaxSolidDeclaredBytes)
                throw new InvalidDataException(Localization.L.T("Arhivă solidă prea mare.", "Solid archive too large."));

            var entries = new List<ArchiveEntry>();
            foreach (var e in raw)
            {
                // Skips folders, empty entries, non-subtitle names and entries over 5 MiB by
                // declared size before opening any stream.
                if (e.IsDirectory || e.Key == null || e.Size == 0 || e.Size > SubtitleArchive.MaxEntryBytes || !SubtitleArchive.IsSubtitleName(e.Key))
                    continue;

                using var source = e.OpenEntryStream();
                var bytes = budget.Read(source);
                // A null result means the entry went over the decompression budget and is skipped.
                if (bytes is null) continue;
                // The bytes are captured already read, so Read on the entry works after the
                // archive is closed.
                entries.Add(new ArchiveEntry(e.Key, bytes.Length, () => bytes));
            }
            return entries;
        }
    }
}

/// <summary>
/// O intrare extrasă: calea normalizată cu '/', dimensiunea și conținutul deja citit.
/// </summary>
public sealed class ArchiveEntry
{
    private readonly Func<byte[]> _read;
    /// <summary>
    /// Backslashes become '/' so Folder and FileName work the same for archives made on Windows.
    /// </summary>
    public ArchiveEntry(string path, long size, Func<byte[]> read) { Path = path.Replace('\\', '/'); Size = size; _read = read; }
    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);
    public string Folder { get { var i = Path.LastIndexOf('/'); return i < 0 ? string.Empty : Path[..i]; } }
    public string Extension => System.IO.Path.GetExtension(Path).TrimStart('.').ToLowerInvariant();
    public long Size { get; }
    public byte[] Read() => _read();
}
