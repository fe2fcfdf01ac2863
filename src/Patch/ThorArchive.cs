/*
 * Reads a THOR archive fully into memory, parses its header and entry table, and returns entry
 * bytes by zlib-inflating slices of the cached buffer. Open checks the magic text and reads the
 * merge flag, entry count, mode and target name. It then builds a case-insensitive map from path
 * to entry, either from one inline header or from a zlib-compressed table at a stored offset.
 * ValidateIntegrity and the read methods depend on that map and on the whole-file byte array the
 * instance keeps, and entry offsets are absolute positions in that array.
 */
using System.IO.Compression;
using System.Text;

namespace ObvaVia.Patch;

internal sealed record ThorEntry(string RelativePath, int Size, int SizeCompressed, long Offset, bool IsRemoved)
{
    /// <summary>
    /// True only for data.integrity in any letter case, the entry that ValidateIntegrity parses as
    /// a list of expected checksums.
    /// </summary>
    public bool IsInternal => string.Equals(RelativePath, "data.integrity", StringComparison.OrdinalIgnoreCase);
}

internal sealed class ThorArchive
{
    private const string Magic = "ASSF (C) 2007 Aeomin DEV";
    private const short SingleFileMode = 33;
    private const short MultipleFilesMode = 48;
    private const string IntegrityFileName = "data.integrity";
    private static readonly Encoding ArchiveEncoding = Encoding.GetEncoding(1252);
    private readonly byte[] _bytes;
    /// <summary>
    /// Keyed without regard to case, so differently cased names share one slot; a name repeated in
    /// the table keeps only its last record.
    /// </summary>
    private readonly Dictionary<string, ThorEntry> _entries;
    private ThorArchive(byte[] bytes, bool useGrfMerging, string targetGrfName, Dictionary<string, ThorEntry> entries)
    { _bytes = bytes; UseGrfMerging = useGrfMerging; TargetGrfName = targetGrfName; _entries = entries; }
    public bool UseGrfMerging { get; }
    public string TargetGrfName { get; }
    public IReadOnlyCollection<ThorEntry> Entries => _entries.Values;

    public static ThorArchive Open(string path)
    {
        var bytes = File.ReadAllBytes(path);
        using var ms = new MemoryStream(bytes, writable: false);
        using var reader = new BinaryReader(ms, ArchiveEncoding, leaveOpen: true);
        // The magic is read as exactly as many bytes as the constant has characters, and any
        // mismatch throws before the rest of the header is read.
        if (!string.Equals(ArchiveEncoding.GetString(reader.ReadBytes(Magic.Length)), Magic, StringComparison.Ordinal))
            throw new InvalidOperationException("Invalid THOR archive magic.");
        var useGrf = reader.ReadByte() == 1;
        var count = reader.ReadUInt32();
        var mode = reader.ReadInt16();
        // Strings are prefixed by a one-byte length, so a name is at most 255 bytes.
        var targetGrf = ArchiveEncoding.GetString(reader.ReadBytes(reader.ReadByte()));
        var entries = new Dictionary<string, ThorEntry>(StringComparer.OrdinalIgnoreCase);
        if (mode == SingleFileMode)
        {
            // In the single-file layout one byte sits before the two sizes and is skipped.
            reader.ReadByte();
            var compressed = reader.ReadInt32();
            var size = reader.ReadInt32();
            var entryName = ArchiveEncoding.GetString(reader.ReadBytes(reader.ReadByte()));
            // The entry data starts right after this header, so the current stream position is its
            // absolute offset.
            var offset = ms.Position;
            entries[entryName] = new ThorEntry(entryName, size, compressed, offset, false);
        }
        else if (mode == MultipleFilesMode)
        {
            var tableCompressed = reader.ReadInt32();
            var tableOffset = reader.ReadInt32();
            // The table offset is absolute in the file, and the table is inflated before count
            // records are read from it.
            ms.Position = tableOffset;
            using var tms = new MemoryStream(DecompressZlib(reader.ReadBytes(tableCompressed)), writable: false);
            using var tr = new BinaryReader(tms, ArchiveEncoding, leaveOpen: false);
            for (uint i = 0; i < count; i++)
            {
                var name = ArchiveEncoding.GetString(tr.ReadBytes(tr.ReadByte()));
                var type = tr.ReadByte();
                // The low bit of type marks a deletion, so type 3 gives a removed entry with zero
                // size and offset, and no further fields are read for it.
                if ((type & 1) == 1) { entries[name] = new ThorEntry(name, 0, 0, 0, true); continue; }
                var offset = tr.ReadUInt32();
                var compressed = tr.ReadInt32();
                var size = tr.ReadInt32();
                entries[name] = new ThorEntry(name, size, compressed, offset, false);
            }
        }
        else throw new InvalidOperationException($"Unsupported THOR archive mode: {mode}");
        return new ThorArchive(bytes, useGrf, targetGrf, entries);
    }

    public void ValidateIntegrity()
    {
        if (!_entries.TryGetValue(IntegrityFileName, out var integrity)) return;
        // Carriage returns are stripped so that CRLF and LF text split into the same lines.
        var lines = ArchiveEncoding.GetString(ReadEntryContent(integrity)).Replace("\r", string.Empty).Split('\n', StringSplitOptions.None);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;
            var split = line.IndexOf('=');
            // Skips lines with no '=' and lines that begin with it, such as "=1A".
            if (split <= 0) continue;
            var name = line[..split].Trim();
            var expected = line[(split + 1)..].Trim();
            if (!_entries.TryGetValue(name, out var entry)) throw new InvalidOperationException($"Integrity entry '{name}' is missing from archive.");
            // The 0x prefix is optional, so "a.gat=0x1A2B" expects 6699; text that is not valid
            // hex makes Convert throw.
            var actual = Convert.ToUInt32(expected.Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase), 16);
            // Compares against the inflated content, so a removed or empty entry is checked as
            // zero bytes.
            if (Crc32.Compute(ReadEntryContent(entry)) != actual) throw new InvalidOperationException($"Integrity check failed for '{name}'.");
        }
    }

    public byte[] ReadEntryContent(ThorEntry entry)
    {
        // Removed entries and entries with zero compressed size both return an empty array without
        // reading the buffer.
        if (entry.IsRemoved || entry.SizeCompressed == 0) return Array.Empty<byte>();
        var compressed = new byte[entry.SizeCompressed];
        Buffer.BlockCopy(_bytes, (int)entry.Offset, compressed, 0, entry.SizeCompressed);
        var decompressed = DecompressZlib(compressed);
        // The inflated length must equal the recorded Size, otherwise reading throws.
        if (decompressed.Length != entry.Size) throw new InvalidOperationException($"Unexpected size while decompressing '{entry.RelativePath}'.");
        return decompressed;
    }

    /// <summary>
    /// Returns the stored compressed bytes unchanged, without inflating them.
    /// </summary>
    public byte[] ReadEntryRawData(ThorEntry entry)
    {
        if (entry.IsRemoved || entry.SizeCompressed == 0) return Array.Empty<byte>();
        var raw = new byte[entry.SizeCompressed];
        Buffer.BlockCopy(_bytes, (int)entry.Offset, raw, 0, entry.SizeCompressed);
        return raw;
    }

    private static byte[] DecompressZlib(byte[] compressed)
    {
        using var input = new MemoryStream(compressed, writable: false);
        // ZLibStream expects the zlib header and trailer around the deflate data.
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        zlib.CopyTo(output);
        return output.ToArray();
    }
}
