/*
 * Builds one 7z archive with the external 7z tool and one RAR 4 archive by hand, lists both
 * through SubtitleArchive.List and checks that only subtitle entries come back, with forward-slash
 * paths and their bytes intact. It then checks that SharpCompress was loaded from memory rather
 * than from a file beside the tests. StoredRar writes the marker, a main header, a header plus raw
 * bytes per file and an end block; Block frames each header with a 16-bit checksum taken from
 * Crc32.
 */
using System.Text;
using Rosub.Archive;
using Xunit;

namespace Rosub.Tests;

/// <summary>RAR and 7z archives are read through SharpCompress, loaded from the plugin's own resource.</summary>
public class ArchiveTests
{
    private static readonly byte[] Subtitle = Encoding.UTF8.GetBytes("1\n00:00:01,000 --> 00:00:02,000\nSalut\n");

    [Fact]
    public void RarAndSevenZipListTheirSubtitlesWithTheEmbeddedSharpCompress()
    {
        var folder = Directory.CreateTempSubdirectory("rosub-7z-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Release.1080p-GRP"));
        File.WriteAllBytes(Path.Combine(folder, "Release.1080p-GRP", "Movie.srt"), Subtitle);
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "not a subtitle");
        // readme.txt sits beside the subtitle folder so the listing has a non-subtitle entry to
        // leave out.
        TestHost.Run("7z", ["a", "-bd", "archive.7z", "Release.1080p-GRP", "readme.txt"], folder);

        var fromSevenZip = SubtitleArchive.List(File.ReadAllBytes(Path.Combine(folder, "archive.7z")));
        var fromRar = SubtitleArchive.List(StoredRar(("Season/Show.S01E01.srt", Subtitle), ("notes.nfo", Subtitle), ("Show.S01E02.ass", Subtitle)));

        Assert.Equal("Release.1080p-GRP/Movie.srt", Assert.Single(fromSevenZip).Path);
        Assert.Equal(Subtitle, fromSevenZip[0].Read());
        // notes.nfo is dropped, the order is kept, and the backslashes written by StoredRar come
        // back as '/'.
        Assert.Equal(["Season/Show.S01E01.srt", "Show.S01E02.ass"], fromRar.Select(e => e.Path));
        Assert.Equal(Subtitle, fromRar[1].Read());
        var sharpCompress = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "SharpCompress");
        // An assembly loaded from a byte array has an empty Location, so this shows it came from
        // the embedded resource.
        Assert.Equal(string.Empty, sharpCompress.Location);
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "SharpCompress.dll")));
        Directory.Delete(folder, true);
    }

    /// <summary>A RAR 4 archive whose entries are stored (method 0x30), as rar itself would write it.</summary>
    private static byte[] StoredRar(params (string Name, byte[] Data)[] files)
    {
        using var output = new MemoryStream();
        output.Write([0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00]);
        Block(output, 0x73, 0, [0, 0, 0, 0, 0, 0]);
        foreach (var (name, data) in files)
        {
            // RAR 4 stores paths with backslashes; ASCII suffices because every name here is
            // ASCII.
            var encoded = Encoding.ASCII.GetBytes(name.Replace('/', '\\'));
            var header = new MemoryStream();
            var writer = new BinaryWriter(header);
            // Packed and unpacked sizes are equal because the data is stored uncompressed.
            writer.Write(data.Length);
            writer.Write(data.Length);
            writer.Write((byte)2);
            writer.Write(Crc32(data));
            writer.Write(0x5A210000);
            writer.Write((byte)20);
            writer.Write((byte)0x30);
            writer.Write((ushort)encoded.Length);
            writer.Write(0x20);
            writer.Write(encoded);
            Block(output, 0x74, 0x8000, header.ToArray());
            // Stored data follows its header directly, with nothing in between.
            output.Write(data);
        }

        Block(output, 0x7B, 0x4000, []);
        return output.ToArray();
    }

    private static void Block(Stream output, byte type, ushort flags, byte[] rest)
    {
        var body = new MemoryStream();
        var writer = new BinaryWriter(body);
        writer.Write(type);
        writer.Write(flags);
        // The size counts the whole header: 2 CRC bytes, the type byte, 2 flag bytes and 2 size
        // bytes make 7, plus rest, so an empty rest gives 7.
        writer.Write((ushort)(7 + rest.Length));
        writer.Write(rest);
        var bytes = body.ToArray();
        // Only the low 16 bits of the CRC-32 over type, flags, size and rest are kept, and they
        // are written before the bytes they cover.
        output.Write(BitConverter.GetBytes((ushort)(Crc32(bytes) & 0xFFFF)));
        output.Write(bytes);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
            {
                // Branch-free reflected step: -(int)(crc & 1) is all ones when the low bit is set
                // and zero otherwise, so the polynomial is XORed in only for odd values.
                crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
        }

        return ~crc;
    }
}
