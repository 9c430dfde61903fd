/*
 * Computes a 64-bit file fingerprint: the file length plus the sums of 8-byte words read from the
 * first and last 64 KiB, returned as 16 lowercase hex digits. The path overload opens the file
 * with shared read/write access and hands the stream to the stream overload, which seeks twice and
 * calls Sum once for each block.
 */
namespace Rosub.OpenSubtitles;

/// <summary>Hash-ul OpenSubtitles.org (moviehash) — lungimea plus suma 64-bit a primilor si ultimilor 64 KiB.</summary>
public static class MovieHash
{
    private const int Chunk = 65536;

    public static string? Compute(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Compute(stream);
        }
        catch
        {
            // Any failure to open or read the file gives null instead of an exception.
            return null;
        }
    }

    public static string? Compute(Stream stream)
    {
        var length = stream.Length;
        // Files under 131072 bytes return null, so the head and tail blocks never overlap.
        if (length < Chunk * 2)
        {
            return null;
        }

        // The ulong additions run unchecked by default, so the hash wraps modulo 2^64 instead of
        // throwing.
        var hash = (ulong)length;
        var buffer = new byte[Chunk];

        stream.Seek(0, SeekOrigin.Begin);
        hash += Sum(stream, buffer);
        stream.Seek(length - Chunk, SeekOrigin.Begin);
        hash += Sum(stream, buffer);

        return hash.ToString("x16");
    }

    private static ulong Sum(Stream stream, byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0)
            {
                break;
            }

            read += n;
        }

        ulong sum = 0;
        // Bytes past the last whole 8-byte word are ignored; a short read of 65530 bytes sums 8191
        // words.
        for (var i = 0; i + 8 <= read; i += 8)
        {
            sum += BitConverter.ToUInt64(buffer, i);
        }

        return sum;
    }
}
