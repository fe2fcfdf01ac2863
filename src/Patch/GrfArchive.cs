/*
 * Reads and rebuilds GRF 2.0 archives, which hold a 46-byte header, the entry payloads, and a
 * zlib-compressed file table found through an offset in the header. Open checks the header,
 * inflates and parses the table, and keeps the stream open so ReadCompressedEntryData can fetch
 * payloads until Dispose. MergeFromThor writes a new archive to a temporary file. It copies
 * existing payloads unchanged, swaps in or drops the entries a ThorArchive lists, and appends its
 * new files. The table comes next and the header last, and the result then replaces the target.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ObvaVia.Patch;

internal sealed class GrfArchive : IDisposable
{
    /// <summary>
    /// 16 magic bytes, plus 14 key bytes, plus four 4-byte fields (table offset, reserved count,
    /// file count, version) make 46. Every stored offset is counted from this point.
    /// </summary>
    public const int HeaderSize = 46; 
    private static readonly byte[] HeaderMagic = Encoding.ASCII.GetBytes("Master of Magic\0");
    /// <summary>
    /// Written into every merged header, while Open skips the same 14 bytes without checking them.
    /// </summary>
    private static readonly byte[] FixedKey = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14];
    private static readonly Encoding ArchiveEncoding = Encoding.GetEncoding(1252);
    private readonly FileStream _stream;
    private readonly List<GrfEntry> _entriesInOrder;
    private readonly Dictionary<string, GrfEntry> _entriesByPath;
    private GrfArchive(FileStream stream, int major, int minor, List<GrfEntry> entries)
    {
        _stream = stream;
        VersionMajor = major;
        VersionMinor = minor;
        _entriesInOrder = entries;
        // Lookups ignore case, and paths that differ only by case make ToDictionary throw, so Open
        // fails on such an archive.
        _entriesByPath = entries.ToDictionary(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase);
    }
    public int VersionMajor { get; }
    public int VersionMinor { get; }
    public IReadOnlyList<GrfEntry> Entries => _entriesInOrder;
    public static GrfArchive Open(string path)
    {
        // The returned archive owns this stream and keeps it open for payload reads, so it is
        // disposed here only when parsing fails.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            using var reader = new BinaryReader(stream, ArchiveEncoding, leaveOpen: true);
            var header = reader.ReadBytes(HeaderMagic.Length);
            if (!header.SequenceEqual(HeaderMagic))
                throw new InvalidOperationException("Invalid GRF archive header.");
            reader.ReadBytes(FixedKey.Length); 
            var tableOffset = reader.ReadUInt32();
            var reservedFiles = reader.ReadInt32();
            var footerFileCount = reader.ReadInt32();
            var version = reader.ReadUInt32();
            // Major is bits 8–15 and minor bits 0–7, so the 0x200 that MergeFromThor writes reads
            // back as 2.0.
            var major = (int)((version >> 8) & 0xFF);
            var minor = (int)(version & 0xFF);
            if (major != 2 || minor != 0)
                throw new InvalidOperationException($"Unsupported GRF version {major}.{minor}. Only 2.0 is supported.");
            // The stored count includes reserved files plus a bias of 7. A footer of 17 with 0
            // reserved gives 10 entries, matching the Count + 7 written on merge.
            var fileCount = footerFileCount - reservedFiles - 7;
            if (fileCount < 0)
                throw new InvalidOperationException("Invalid GRF file count.");
            // The offset is counted from the header end, so a stored 1000 means absolute position
            // 1046. The table begins with its compressed and inflated lengths.
            stream.Position = HeaderSize + tableOffset;
            var compressedSize = reader.ReadUInt32();
            var decompressedSize = reader.ReadUInt32();
            if (compressedSize == 0 || decompressedSize == 0 || fileCount == 0)
                return new GrfArchive(stream, major, minor, []);
            var compressedTable = reader.ReadBytes((int)compressedSize);
            var tableData = DecompressZlib(compressedTable);
            if (tableData.Length != decompressedSize)
                throw new InvalidOperationException("GRF file table decompressed to an unexpected size.");
            var entries = ParseEntries(tableData, fileCount);
            return new GrfArchive(stream, major, minor, entries);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }
    public bool TryGetEntry(string relativePath, out GrfEntry entry) => _entriesByPath.TryGetValue(relativePath, out entry!);
    public byte[] ReadCompressedEntryData(GrfEntry entry)
    {
        // Reads SizeCompressedAligned bytes from the absolute Offset and returns them exactly as
        // stored, without inflating them; zero or negative sizes give an empty array.
        var aligned = entry.SizeCompressedAligned;
        if (aligned <= 0)
            return [];
        _stream.Position = entry.Offset;
        var data = new byte[aligned];
        if (_stream.Read(data, 0, data.Length) != data.Length)
            throw new InvalidOperationException($"Failed to read GRF entry '{entry.RelativePath}'.");
        return data;
    }
    public void Dispose() => _stream.Dispose();
    public static void MergeFromThor(string grfPath, ThorArchive thorArchive)
    {
        // Only patch entries that are not internal take part. Each is removed from this map once
        // an existing path consumes it, so whatever is left afterwards counts as new files.
        var thorEntries = thorArchive.Entries.Where(entry => !entry.IsInternal).ToDictionary(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase);
        var directory = Path.GetDirectoryName(grfPath) ?? AppContext.BaseDirectory;
        Directory.CreateDirectory(directory);
        // The temporary file sits beside the target so the final replace or move stays in one
        // directory. A leftover from an earlier run is deleted because CreateNew refuses an
        // existing file.
        var tempPath = grfPath + ".zalrono-new";
        if (File.Exists(tempPath))
            File.Delete(tempPath);
        using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        using (var writer = new BinaryWriter(output, ArchiveEncoding, leaveOpen: true))
        {
            // Zeros reserve the header, whose values are known only after the payloads and table
            // are written.
            writer.Write(new byte[HeaderSize]);
            var finalEntries = new List<GrfEntry>();
            // Keyed by a patch entry's offset in the Thor archive, so several paths that point at
            // one patch payload share a single copy in the output.
            var payloadOffsets = new Dictionary<long, GrfEntry>();
            GrfEntry WritePatchPayload(string relativePath, ThorEntry patchEntry)
            {
                if (payloadOffsets.TryGetValue(patchEntry.Offset, out var written))
                    return new GrfEntry(relativePath, written.SizeCompressed, written.SizeCompressedAligned, written.Size, written.EntryType, written.Offset);
                var raw = thorArchive.ReadEntryRawData(patchEntry);
                var entry = WriteThorRawEntry(output, relativePath, raw, patchEntry.Size);
                payloadOffsets[patchEntry.Offset] = entry;
                return entry;
            }
            // Existing entries whose stored bytes have the same SHA-256 and the same uncompressed
            // size are written once, and every later duplicate points at that first offset.
            var seenPayloads = new Dictionary<(string Sha256, int Size), GrfEntry>();
            using (var existing = File.Exists(grfPath) ? Open(grfPath) : null)
            {
                if (existing is not null)
                {
                    foreach (var entry in existing.Entries)
                    {
                        // A path listed in the patch takes the patch payload at its original place
                        // in entry order, or is dropped when flagged removed. Either way it is
                        // neither copied nor appended again.
                        if (thorEntries.TryGetValue(entry.RelativePath, out var patchEntry))
                        {
                            if (!patchEntry.IsRemoved)
                                finalEntries.Add(WritePatchPayload(entry.RelativePath, patchEntry));
                            thorEntries.Remove(entry.RelativePath);
                            continue;
                        }
                        var data = existing.ReadCompressedEntryData(entry);
                        var fingerprint = (Convert.ToHexString(SHA256.HashData(data)), entry.Size);
                        if (seenPayloads.TryGetValue(fingerprint, out var shared))
                        {
                            finalEntries.Add(new GrfEntry(entry.RelativePath, shared.SizeCompressed, shared.SizeCompressedAligned, shared.Size, shared.EntryType, shared.Offset));
                            continue;
                        }
                        // The copy keeps the source sizes and type, and only the offset moves to
                        // the new position.
                        var copied = CopyCompressedEntry(output, entry, data);
                        seenPayloads[fingerprint] = copied;
                        finalEntries.Add(copied);
                    }
                }
                // New patch files follow all existing entries, sorted by path ignoring case.
                foreach (var patchEntry in thorEntries.Values.OrderBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase))
                {
                    if (!patchEntry.IsRemoved)
                        finalEntries.Add(WritePatchPayload(patchEntry.RelativePath, patchEntry));
                }
            }
            // The table directly follows the last payload and holds the compressed length, the
            // uncompressed length, then the zlib data.
            var tableOffset = output.Position;
            var table = BuildTable(finalEntries);
            var compressedTable = CompressZlib(table);
            writer.Write((uint)compressedTable.Length);
            writer.Write((uint)table.Length);
            writer.Write(compressedTable);
            // Rewinds to overwrite the placeholder. The fields must keep the exact order Open
            // reads them in, and with 0 reserved files the count is entries + 7.
            output.Position = 0;
            writer.Write(HeaderMagic);
            writer.Write(FixedKey);
            writer.Write((uint)(tableOffset - HeaderSize));
            writer.Write(0); 
            writer.Write(finalEntries.Count + 7);
            writer.Write(0x200u);
            writer.Flush();
            // Flushes to disk before the file is swapped in.
            output.Flush(true);
        }
        if (File.Exists(grfPath))
        {
            var backup = grfPath + ".bak";
            // Swaps the new file in, keeping the old one as .bak, which is then deleted.
            File.Replace(tempPath, grfPath, backup, ignoreMetadataErrors: true);
            if (File.Exists(backup))
                File.Delete(backup);
        }
        else
        {
            File.Move(tempPath, grfPath);
        }
    }
    /// <summary>
    /// Each record is a zero-terminated code-page 1252 name followed by 17 bytes: three u32 sizes,
    /// a type byte, and a u32 offset that is made absolute by adding HeaderSize.
    /// </summary>
    private static List<GrfEntry> ParseEntries(byte[] table, int fileCount)
    {
        var result = new List<GrfEntry>(fileCount);
        using var ms = new MemoryStream(table, writable: false);
        using var reader = new BinaryReader(ms, ArchiveEncoding, leaveOpen: false);
        for (var i = 0; i < fileCount; i++)
        {
            var path = new List<byte>(64);
            while (ms.Position < ms.Length)
            {
                var value = reader.ReadByte();
                if (value == 0)
                    break;
                path.Add(value);
            }
            var name = ArchiveEncoding.GetString([.. path]);
            var compressed = reader.ReadUInt32();
            var aligned = reader.ReadUInt32();
            var size = reader.ReadUInt32();
            var type = reader.ReadByte();
            var offset = reader.ReadUInt32();
            result.Add(new GrfEntry(name, (int)compressed, (int)aligned, (int)size, type, HeaderSize + offset));
        }
        return result;
    }
    private static GrfEntry WriteCompressedEntry(Stream output, string relativePath, byte[] content)
    {
        var compressed = CompressZlib(content);
        var offset = output.Position;
        output.Write(compressed, 0, compressed.Length);
        return new GrfEntry(relativePath, compressed.Length, compressed.Length, content.Length, 1, offset);
    }
    /// <summary>
    /// Patch bytes are written unchanged; the aligned size equals the raw length and the type is 1.
    /// </summary>
    private static GrfEntry WriteThorRawEntry(Stream output, string relativePath, byte[] rawCompressedData, int uncompressedSize)
    {
        var offset = output.Position;
        output.Write(rawCompressedData, 0, rawCompressedData.Length);
        return new GrfEntry(relativePath, rawCompressedData.Length, rawCompressedData.Length, uncompressedSize, 1, offset);
    }
    private static GrfEntry CopyCompressedEntry(Stream output, GrfEntry sourceEntry, byte[] compressedContent)
    {
        var offset = output.Position;
        output.Write(compressedContent, 0, compressedContent.Length);
        return new GrfEntry(sourceEntry.RelativePath, sourceEntry.SizeCompressed, sourceEntry.SizeCompressedAligned, sourceEntry.Size, sourceEntry.EntryType, offset);
    }
    /// <summary>
    /// Mirrors ParseEntries field by field, subtracting HeaderSize to turn offsets back into
    /// header-relative values.
    /// </summary>
    private static byte[] BuildTable(IEnumerable<GrfEntry> entries)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms, ArchiveEncoding, leaveOpen: true);
        foreach (var entry in entries)
        {
            writer.Write(ArchiveEncoding.GetBytes(entry.RelativePath));
            writer.Write((byte)0);
            writer.Write((uint)entry.SizeCompressed);
            writer.Write((uint)entry.SizeCompressedAligned);
            writer.Write((uint)entry.Size);
            writer.Write(entry.EntryType);
            writer.Write((uint)(entry.Offset - HeaderSize));
        }
        writer.Flush();
        return ms.ToArray();
    }
    private static byte[] CompressZlib(byte[] input)
    {
        using var output = new MemoryStream();
        // The compressor is disposed before ToArray so the final zlib block and checksum are in
        // the buffer.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(input, 0, input.Length);
        return output.ToArray();
    }
    private static byte[] DecompressZlib(byte[] input)
    {
        using var source = new MemoryStream(input, writable: false);
        using var zlib = new ZLibStream(source, CompressionMode.Decompress);
        using var destination = new MemoryStream();
        zlib.CopyTo(destination);
        return destination.ToArray();
    }
}
