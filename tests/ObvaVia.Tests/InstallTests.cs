/*
 * Tests manifest parsing and InstallEngine, with a MemoryFetcher standing in for downloads. A
 * chunk's key is the lowercase SHA-256 hex of its bytes, and the engine asks for it under
 * "objects/".
 */
using System.Security.Cryptography;
using ObvaVia.Install;
using Xunit;

namespace ObvaVia.Tests;

public class InstallTests
{
    [Fact]
    public void ManifestNeedsItsHeaderChainsChunkOffsetsAndRefusesEscapingPaths()
    {
        // Without the header line the text is refused, even though its other lines are well
        // formed.
        Assert.Throws<InvalidDataException>(() => Manifest.Parse("version 1\nfile 1 a"));

        var m = Manifest.Parse("ZALRONO-MANIFEST 1\nversion 7\ntotal 10\npatchindex 3\ndir sub/dir\nfile 10 sub/my file.dat\nchunk h1 4\nchunk h2 6\n");
        Assert.Equal(("7", 10L, 3), (m.Version, m.Total, m.PatchIndex));
        Assert.Equal(["sub\\dir"], m.Dirs);
        Assert.Equal("sub\\my file.dat", m.Files[0].Path);
        // Forward slashes become backslashes and spaces are kept. Chunk offsets add up the earlier
        // sizes: a 4-byte chunk at 0, then the next at 4.
        Assert.Equal([0L, 4L], m.Files[0].Chunks.Select(c => c.Offset));

        // Absolute, drive-relative, parent, dot, empty-segment, trailing-separator and empty paths
        // are all refused.
        foreach (var bad in new[] { "/etc/passwd", "C:evil", "a/../b", "./a", "a//b", "a\\", "" })
            Assert.Throws<InvalidDataException>(() => Manifest.Parse($"ZALRONO-MANIFEST 1\nfile 1 {bad}"));
        // A chunk line before any file line has no file to belong to and is refused.
        Assert.Throws<InvalidDataException>(() => Manifest.Parse("ZALRONO-MANIFEST 1\nchunk h1 4\nfile 4 a"));
    }

    [Fact]
    public async Task InstallHonoursTheResumeFileAndRemovesItWhenDone()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (first, second) = (new byte[] { 1, 2, 3 }, new byte[] { 4, 5 });
        var (h1, h2) = (Hash(first), Hash(second));
        var m = Manifest.Parse($"ZALRONO-MANIFEST 1\ntotal 5\nfile 5 game.dat\nchunk {h1} 3\nchunk {h2} 2\n");
        // The resume file marks the first chunk as done, so only the second is fetched. Its 2
        // bytes land at offset 3 of the 5-byte file, and the first 3 bytes stay zero.
        File.WriteAllLines(Path.Combine(dir, InstallEngine.ResumeFileName), [m.Files[0].Chunks[0].Key]);
        var fetch = new MemoryFetcher(new Dictionary<string, byte[]> { ["objects/" + h2] = second });

        await new InstallEngine(fetch, dir, null).RunAsync(m, new Progress<InstallProgress>(), CancellationToken.None);

        Assert.Equal(["objects/" + h2], fetch.Asked);
        Assert.Equal([0, 0, 0, 4, 5], File.ReadAllBytes(Path.Combine(dir, "game.dat")));
        Assert.False(File.Exists(Path.Combine(dir, InstallEngine.ResumeFileName)));
    }

    [Fact]
    public async Task AChunkThatFailsVerificationTwiceFailsTheInstall()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var hash = Hash([9, 9]);
        var m = Manifest.Parse($"ZALRONO-MANIFEST 1\ntotal 2\nfile 2 game.dat\nchunk {hash} 2\n");
        var fetch = new MemoryFetcher(new Dictionary<string, byte[]> { ["objects/" + hash] = [9, 8] });

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new InstallEngine(fetch, dir, null).RunAsync(m, new Progress<InstallProgress>(), CancellationToken.None));

        // The served bytes [9, 8] never match the hash of [9, 9], so the chunk is asked for twice
        // before the install fails. The resume file is left behind for a later run.
        Assert.Equal(2, fetch.Asked.Count);
        Assert.True(File.Exists(Path.Combine(dir, InstallEngine.ResumeFileName)));
    }

    private static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
