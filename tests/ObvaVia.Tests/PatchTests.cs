/*
 * Tests the patch layer: applying THOR archives built with the SampleBucket helpers, main.ini
 * policy, merging THOR contents into a GRF archive, and the INI parser. Each test instance gets
 * its own temp folder as the client folder.
 */
using ObvaVia.Core;
using ObvaVia.Patch;
using ObvaVia.Stubs;
using Xunit;
using static ObvaVia.Stubs.SampleBucket;

namespace ObvaVia.Tests;

public class PatchTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The archive goes into a separate temp folder, so it is never one of the client files being
    /// patched.
    /// </summary>
    private string Write(byte[] thor)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "p.thor");
        File.WriteAllBytes(path, thor);
        return path;
    }

    [Fact]
    public void APatchWithABadCrcOrAnEscapingPathLeavesTheClientAsItWas()
    {
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "old");
        // The integrity entry names a checksum that does not match "new", so applying throws and
        // a.txt still holds "old".
        var badCrc = Write(Thor(false, "", ("a.txt", Text("new")), ("data.integrity", Text("a.txt=0x00000000"))));
        Assert.Contains("Integrity check failed", Assert.Throws<InvalidOperationException>(() => PatchService.ApplyThorPatch(_dir, badCrc)).Message);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_dir, "a.txt")));

        // An entry named with "../" is refused, and nothing is written beside the client folder.
        var escape = Write(Thor(false, "", ("../evil.txt", Text("x"))));
        Assert.Contains("Blocked path", Assert.Throws<InvalidOperationException>(() => PatchService.ApplyThorPatch(_dir, escape)).Message);
        Assert.False(File.Exists(Path.Combine(_dir, "..", "evil.txt")));

        // WithIntegrity adds a matching integrity entry, so the same content now applies.
        var good = Write(Thor(false, "", WithIntegrity(("a.txt", Text("new")))));
        PatchService.ApplyThorPatch(_dir, good);
        Assert.Equal("new", File.ReadAllText(Path.Combine(_dir, "a.txt")));
    }

    [Fact]
    public async Task MainIniPolicyGovernsPatching()
    {
        // Only the main.ini text changes between cases. The list names one patch at index 1, under
        // a loopback root whose folder is /patch/.
        Task Update(string main) => new PatchService(new MemoryFetcher(new Dictionary<string, string>
        {
            ["main.ini"] = main,
            ["list.txt"] = "1 one.thor",
        }), _dir, rootUrl: "http://127.0.0.1:9/patch/").UpdateAsync(new Progress<PatchProgress>(), CancellationToken.None);

        // allow=false refuses, and policy_msg becomes the exception message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Update("[Main]\nfile_url=data/\nallow=false\npolicy_msg=Closed for the festival\n[Patch]\nPatchList=list.txt"));
        Assert.Equal("Closed for the festival", refused.Message);

        // allow=off with Force_Start=yes finishes without error but applies nothing, so
        // LastPatchIndex stays 0 even though the list names patch 1.
        await Update("[Main]\nfile_url=data/\nallow=off\nForce_Start=yes\n[Patch]\nPatchList=list.txt");
        Assert.Equal(0, LauncherState.Load(_dir).LastPatchIndex);

        // An absolute file_url outside the root's /patch/ folder is refused.
        var outside = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Update("[Main]\nfile_url=http://127.0.0.1:9/other/\n[Patch]\nPatchList=list.txt"));
        Assert.Contains("relative to the patch root", outside.Message);
    }

    [Fact]
    public void GrfMergeKeepsUntouchedEntriesSharesIdenticalPayloadsAndDropsRemovals()
    {
        var grf = Path.Combine(_dir, "data.grf");
        // The first merge creates data.grf from three entries, two of which have identical
        // content.
        GrfArchive.MergeFromThor(grf, ThorArchive.Open(Write(Thor(true, "data.grf",
            ("data\\a.txt", Text("same")), ("data\\b.txt", Text("same")), ("data\\gone.txt", Text("x"))))));
        byte[] before;
        using (var first = GrfArchive.Open(grf))
        {
            Assert.True(first.TryGetEntry("data\\a.txt", out var a));
            // The compressed bytes of a.txt are kept so the test can show the second merge leaves
            // them untouched.
            before = first.ReadCompressedEntryData(a);
        }

        // A null payload marks gone.txt for removal, and c.txt is added.
        GrfArchive.MergeFromThor(grf, ThorArchive.Open(Write(Thor(true, "data.grf",
            ("data\\gone.txt", null), ("data\\c.txt", Text("new"))))));

        using var merged = GrfArchive.Open(grf);
        // After the merge, a and b remain, gone is dropped and c is appended, in that order.
        Assert.Equal(["data\\a.txt", "data\\b.txt", "data\\c.txt"], merged.Entries.Select(e => e.RelativePath));
        Assert.True(merged.TryGetEntry("data\\a.txt", out var keptA));
        Assert.True(merged.TryGetEntry("data\\b.txt", out var keptB));
        Assert.Equal(before, merged.ReadCompressedEntryData(keptA));
        // The identical payloads of a and b share one stored copy at the same offset.
        Assert.Equal(keptA.Offset, keptB.Offset);
    }

    [Fact]
    public void IniReadsSectionsCommentsQuotesAndTreatsBlanksAsMissing()
    {
        // The input mixes CRLF line ends, ; and // comments, quoted values, a whitespace-only
        // value, a line without '=', and a second section header that differs only in case.
        var ini = IniFile.Parse("top=1\r\n; note\r\n// note=2\r\n[Main]\r\nfile_url = \"data/\"\r\nallow='yes'\r\nblank=  \r\nnoequals\r\n[main]\r\nextra=2\r\n");

        // Keys before any section header are filed under the empty section name.
        Assert.Equal("1", ini.GetOptional("", "top"));
        // Section names ignore case, the spaces around '=' are trimmed and the quotes are
        // stripped. The later [main] adds to [Main], so extra is found there.
        Assert.Equal("data/", ini.GetRequired("MAIN", "file_url"));
        Assert.Equal("yes", ini.GetOptional("Main", "allow"));
        Assert.Equal("2", ini.GetOptional("Main", "extra"));
        // A line starting with // is a comment, not a key.
        Assert.Null(ini.GetOptional("", "// note"));
        // A whitespace-only value counts as missing: GetOptional gives null and GetRequired
        // throws, the same as for an absent section.
        Assert.Null(ini.GetOptional("Main", "blank"));
        Assert.Throws<InvalidOperationException>(() => ini.GetRequired("Main", "blank"));
        Assert.Throws<InvalidOperationException>(() => ini.GetRequired("Patch", "PatchList"));
    }
}
