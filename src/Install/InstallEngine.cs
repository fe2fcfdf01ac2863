/*
 * Brings a directory in line with a manifest in two passes: checker workers hash existing chunks
 * and queue the ones that differ, then download workers fetch each queued chunk by its hash,
 * verify it, and write it at its offset. A resume file records the key of each written chunk, so
 * an interrupted run skips those chunks and a completed run deletes the file. The shared _done
 * counter feeds progress reports from both passes.
 */
using System.IO;
using System.Security.Cryptography;
using ObvaVia.Sources;

namespace ObvaVia.Install;

/// <summary>Downloads and verifies a manifest into a directory, resumably and in parallel.</summary>
internal sealed class InstallEngine
{
    public const string ResumeFileName = ".zalrono-install";
    /// <summary>The phase reported while existing files are checked, before any download.</summary>
    public const string CheckingPhase = "Checking files";
    private const int Downloads = 8;
    private const int Checkers = 4;

    private readonly IFileFetcher _fetch;
    private readonly string _dir;
    private readonly string? _selfExePath;
    /// <summary>
    /// Bytes counted as present or written so far; updated from parallel workers, so only through
    /// Interlocked.
    /// </summary>
    private long _done;

    public InstallEngine(IFileFetcher fetch, string dir, string? selfExePath)
    {
        _fetch = fetch;
        _dir = Path.GetFullPath(dir);
        // Stored as a full path so CheckFile can compare it with the combined install path and
        // skip the running executable.
        _selfExePath = selfExePath is null ? null : Path.GetFullPath(selfExePath);
    }

    /// <summary>Fetches latest.txt, then the manifest it points at.</summary>
    public static async Task<Manifest> FetchManifestAsync(IFileFetcher fetch, CancellationToken ct)
    {
        string version = (await fetch.GetTextAsync("latest.txt", ct)).Trim();
        return Manifest.Parse(await fetch.GetTextAsync($"manifests/{version}.txt", ct));
    }

    /// <summary>Files a verify pass must never restore over: saved logins and game settings.</summary>
    public static bool IsPlayerOwned(string path) =>
        path.StartsWith("savedata\\", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("Profile\\", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("gepard.register", StringComparison.OrdinalIgnoreCase) ||
        path.Equals("opensetup.ini", StringComparison.OrdinalIgnoreCase);

    public async Task RunAsync(Manifest m, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        void Report(string phase) => progress?.Report(new InstallProgress(Interlocked.Read(ref _done), m.Total, phase));
        _done = 0;
        Directory.CreateDirectory(_dir);
        // Besides the manifest's directories, these folders are created even when the manifest
        // lists no files in them.
        foreach (string d in m.Dirs.Concat(["Replay", "memo", "emblem", "ScreenShot"]))
            Directory.CreateDirectory(Path.Combine(_dir, d));

        string resumePath = Path.Combine(_dir, ResumeFileName);
        // Keys of chunks written in an earlier interrupted run; these count as done without
        // rehashing.
        HashSet<string> finished = new(File.Exists(resumePath) ? await File.ReadAllLinesAsync(resumePath, ct) : []);
        List<Chunk> queue = [];

        await Parallel.ForEachAsync(m.Files, new ParallelOptions { MaxDegreeOfParallelism = Checkers, CancellationToken = ct }, (f, token) =>
        {
            List<Chunk> missing = CheckFile(f, finished, token);
            // The queue is a plain List filled from several checker threads, so additions are
            // locked.
            lock (queue) queue.AddRange(missing);
            Report(CheckingPhase);
            return ValueTask.CompletedTask;
        });

        await using (StreamWriter resume = new(resumePath, append: true) { AutoFlush = true }) // crash-safe: every done chunk is flushed
        {
            object gate = new();
            // Chunks download up to eight at a time; the gate lock serializes lines written to the
            // shared resume writer.
            await Parallel.ForEachAsync(queue, new ParallelOptions { MaxDegreeOfParallelism = Downloads, CancellationToken = ct }, async (c, token) =>
            {
                await DownloadChunkAsync(c, token);
                lock (gate) resume.WriteLine(c.Key);
                Report("Downloading");
            });
        }

        // Reached only when every queued chunk finished; on cancellation or an exception the
        // resume file stays for the next run.
        File.Delete(resumePath);
        Report("Done");
    }

    /// <summary>Returns the chunks of <paramref name="f"/> that still need downloading.</summary>
    private List<Chunk> CheckFile(FileEntry f, HashSet<string> finished, CancellationToken ct)
    {
        string full = Path.Combine(_dir, f.Path);
        bool existed = File.Exists(full);
        // A player-owned file that does not exist yet is still downloaded.
        if (existed && IsPlayerOwned(f.Path) ||
            _selfExePath is not null && string.Equals(full, _selfExePath, StringComparison.OrdinalIgnoreCase))
        { Interlocked.Add(ref _done, f.Size); return []; } // player-owned settings/logins, and the running launcher itself: never replaced
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The length is read before the resize below, since bytes past the old end cannot already
        // match.
        long localLength = existed ? new FileInfo(full).Length : 0;
        try
        {
            using FileStream fs = new(full, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            // Presizing lets download workers write chunks at any offset in any order; a longer
            // file is truncated to the manifest size.
            if (fs.Length != f.Size) fs.SetLength(f.Size);
        }
        catch (IOException) { throw new IOException($"{f.Path} is in use. Close the game, then try again."); }

        List<Chunk> toDownload = [];
        foreach (Chunk c in f.Chunks)
        {
            // A chunk is done if the resume file lists it, or if its whole range exists on disk
            // and hashes to its SHA-256. E.g. with a 3 MiB local file and two 2 MiB chunks at 0
            // and 2 MiB, only the first is hashed; the second needs 4 MiB and is queued.
            bool done = finished.Contains(c.Key)
                        || existed && localLength >= c.Offset + c.Size && ChunkMatches(full, c, ct);
            if (done) Interlocked.Add(ref _done, c.Size);
            else toDownload.Add(c);
        }
        return toDownload;
    }

    private async Task DownloadChunkAsync(Chunk c, CancellationToken ct)
    {
        byte[]? data = null;
        // At most two fetches; a response is kept only if both its length and SHA-256 match the
        // chunk.
        for (int attempt = 0; attempt < 2 && data is null; attempt++)
        {
            byte[] bytes = await _fetch.GetBytesAsync($"objects/{c.Hash}", ct);
            if (bytes.Length == c.Size && Convert.ToHexStringLower(SHA256.HashData(bytes)) == c.Hash)
                data = bytes;
        }
        if (data is null)
            throw new InvalidDataException($"Downloaded data for {c.File.Path} failed verification. Try again later.");
        // Opens without creating, since CheckFile already created and sized the file; ReadWrite
        // sharing lets other workers write other chunks of the same file.
        await using FileStream fs = new(Path.Combine(_dir, c.File.Path), FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        fs.Position = c.Offset;
        await fs.WriteAsync(data, ct);
        Interlocked.Add(ref _done, c.Size);
    }

    /// <summary>Whether the chunk's bytes already on disk hash to its SHA-256, read in 1 MiB blocks.</summary>
    private static bool ChunkMatches(string full, Chunk c, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using FileStream fs = new(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        fs.Position = c.Offset;
        byte[] buffer = new byte[1 << 20];
        for (int remaining = c.Size; remaining > 0;)
        {
            int n = fs.Read(buffer, 0, Math.Min(buffer.Length, remaining));
            // A file ending inside the chunk's range cannot match.
            if (n <= 0) return false;
            sha.AppendData(buffer, 0, n);
            remaining -= n;
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset()) == c.Hash;
    }
}
