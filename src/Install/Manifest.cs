/*
 * Parses manifest text line by line into directories, files and their chunks, after checking that
 * the first line is the format header. Chunk lines attach to the most recent file line, and each
 * chunk's offset is the sum of the sizes of the chunks before it in that file. Every directory and
 * file path goes through SafePath, which turns separators into backslashes and rejects paths that
 * would leave the target folder.
 */
using System.IO;

namespace ObvaVia.Install;

/// <summary>Parsed manifest: one "file &lt;size&gt; &lt;path&gt;" line followed by its "chunk &lt;hash&gt; &lt;size&gt;" lines, "total &lt;bytes&gt;" for the whole tree, "patchindex &lt;n&gt;" for the pak archives.</summary>
internal sealed class Manifest
{
    public string Version { get; private set; } = "";
    public long Total { get; private set; }
    public int PatchIndex { get; private set; }
    public List<string> Dirs { get; } = [];
    public List<FileEntry> Files { get; } = [];

    public static Manifest Parse(string text)
    {
        Manifest m = new();
        FileEntry? current = null;
        string[] lines = text.Replace("\r", "").Split('\n');
        // Even an empty text splits into one element, so lines[0] exists and simply fails this
        // check.
        if (lines[0] != "ZALRONO-MANIFEST 1")
            throw new InvalidDataException("Unknown manifest format.");
        // Lines matching no prefix, including the header and blank lines, are ignored.
        foreach (string line in lines)
        {
            switch (line)
            {
                case var _ when line.StartsWith("version "):
                    m.Version = line[8..]; break;
                case var _ when line.StartsWith("total "):
                    m.Total = long.Parse(line[6..]); break;
                case var _ when line.StartsWith("patchindex "):
                    m.PatchIndex = int.Parse(line[11..]); break;
                case var _ when line.StartsWith("dir "):
                    m.Dirs.Add(SafePath(line[4..])); break;
                case var _ when line.StartsWith("file "):
                    // The size ends at the first space after "file "; the path is everything after
                    // it, so it may contain spaces. E.g. "file 42 data/a b.txt" gives size 42 and
                    // path data\a b.txt.
                    int sep = line.IndexOf(' ', 5);
                    current = new FileEntry { Size = long.Parse(line[5..sep]), Path = SafePath(line[(sep + 1)..]) };
                    m.Files.Add(current);
                    break;
                case var _ when line.StartsWith("chunk "):
                    if (current is null) throw new InvalidDataException("Chunk before any file in manifest.");
                    string[] p = line.Split(' ');
                    // Offsets are cumulative: chunks of 4, 4 and 2 bytes sit at offsets 0, 4 and
                    // 8.
                    long offset = current.Chunks.Sum(c => (long)c.Size);
                    current.Chunks.Add(new Chunk { Hash = p[1], Size = int.Parse(p[2]), Offset = offset, File = current });
                    break;
            }
        }
        return m;
    }

    /// <summary>Manifest paths become local paths: forward slashes to backslashes, and never anything that escapes the game folder.</summary>
    private static string SafePath(string p)
    {
        string[] parts = p.Replace('\\', '/').Split('/');
        // Splitting on normalized separators means a "..", "." or empty segment is refused
        // whichever slash style is used, as are rooted paths and any colon.
        if (p.Length == 0 || Path.IsPathRooted(p) || p.Contains(':') ||
            parts.Any(s => s is ".." or "." or ""))
            throw new InvalidDataException($"Bad path in manifest: {p}");
        return string.Join('\\', parts);
    }
}

internal sealed class FileEntry
{
    public required string Path { get; init; }
    public required long Size { get; init; }
    public List<Chunk> Chunks { get; } = [];
}

internal sealed class Chunk
{
    public required string Hash { get; init; }
    public required long Offset { get; init; }
    public required int Size { get; init; }
    public required FileEntry File { get; init; }
    public string Key => $"{File.Path}|{Offset}|{Hash}"; // one line per completed chunk in the resume file
}
