/*
 * Tests for the launcher's core helpers, each run against a fresh temporary folder. They cover
 * saving and reloading settings and state with their fallbacks, the self-update version check and
 * exe swap, install-folder checks, log rotation, banner caching, and the messages for a failed
 * game start. MemoryFetcher serves fixed content instead of the network, and a delegate receives
 * the process start request, so nothing outside the temp folder is touched.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using ObvaVia.Core;
using Xunit;

namespace ObvaVia.Tests;

public class CoreTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test writes into its own newly
    /// created temp directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void IniAndStateReloadWhatWasSavedAndFallBackToDefaults()
    {
        // With nothing saved yet, Load must return the defaults: language "en", motion and
        // close-on-play on, and no game folder; Detect likewise falls back to DefaultPath.
        Assert.Equal(("en", true, true, (string?)null), Read(LauncherIni.Load(_dir)));
        Assert.Equal(InstallDir.DefaultPath, InstallDir.Detect(_dir));
        // Saving then loading must round-trip every field, including a GameDir that was null
        // before.
        new LauncherIni { Language = "fil", Motion = false, CloseOnPlay = false, GameDir = "D:\\Games\\ZalroNo" }.Save(_dir);
        Assert.Equal(("fil", false, false, "D:\\Games\\ZalroNo"), Read(LauncherIni.Load(_dir)));

        Assert.Equal(0, LauncherState.Load(_dir).LastPatchIndex);
        new LauncherState { LastPatchIndex = 7, InstalledManifest = "20261201" }.Save(_dir);
        // The second Save replaces the first rather than merging with it, so Load sees only index
        // 8 and its manifest.
        new LauncherState { LastPatchIndex = 8, InstalledManifest = "20261202" }.Save(_dir);
        var state = LauncherState.Load(_dir);
        Assert.Equal((8, "20261202"), (state.LastPatchIndex, state.InstalledManifest));
        // A state file that is not valid JSON must not throw; Load falls back to a default state
        // with index 0.
        File.WriteAllText(Path.Combine(_dir, LauncherState.FileName), "{ not json");
        Assert.Equal(0, LauncherState.Load(_dir).LastPatchIndex);

        // Flattens the four settings into a tuple so one Assert.Equal compares them all.
        static (string, bool, bool, string?) Read(LauncherIni i) => (i.Language, i.Motion, i.CloseOnPlay, i.GameDir);
    }

    [Fact]
    public async Task LauncherUpdateComparesVersionsAndCleansUpItsSwapFiles()
    {
        var json = LauncherUpdate.Parse("""{"version":"1.2.0","sha256":"","url":"x.exe","minVersion":"1.1.0"}""");
        Assert.Equal((true, true), LauncherUpdate.Compare(new Version(1, 0, 9), json));
        Assert.Equal((true, false), LauncherUpdate.Compare(new Version(1, 1, 0), json));
        Assert.Equal((false, false), LauncherUpdate.Compare(new Version(1, 2, 0, 0), json));

        var exe = Path.Combine(_dir, "L.exe");
        File.WriteAllText(exe, "v1");
        var fetch = new MemoryFetcher(new Dictionary<string, string> { ["x.exe"] = "v2" });
        // The expected digest is the SHA-256 of the served bytes, passed upper-cased below so the
        // hash comparison must ignore case.
        var sha = Convert.ToHexStringLower(SHA256.HashData("v2"u8));
        var started = new List<string>();
        // ApplyAsync must keep the previous exe as "L.exe.old", put the new bytes at the exe path
        // and pass that path to the start callback exactly once.
        await LauncherUpdate.ApplyAsync(fetch, json with { Sha256 = sha.ToUpperInvariant() }, exe, started.Add, CancellationToken.None);
        Assert.Equal(("v2", "v1"), (File.ReadAllText(exe), File.ReadAllText(exe + ".old")));
        Assert.Equal([exe], started);

        // A leftover ".new" file is created so CleanupOld must remove both swap files; the second
        // call checks that it tolerates them already being gone.
        File.WriteAllText(exe + ".new", "");
        LauncherUpdate.CleanupOld(exe);
        Assert.False(File.Exists(exe + ".old") || File.Exists(exe + ".new"));
        LauncherUpdate.CleanupOld(exe);
    }

    [Fact]
    public void ProgramFilesWinsOverLowSpaceAndASiblingIsNotProgramFiles()
    {
        // The Program Files result takes priority even with 0 bytes free.
        Assert.Equal(InstallDirCheck.ProgramFiles, InstallDir.Check(@"C:\Program Files", _ => 0));
        // "Program Files2" only shares a prefix, so it is not treated as Program Files; exactly
        // MinFreeBytes free is enough, and one byte less gives LowSpace.
        Assert.Equal(InstallDirCheck.Ok, InstallDir.Check(@"C:\Program Files2", _ => InstallDir.MinFreeBytes));
        Assert.Equal(InstallDirCheck.LowSpace, InstallDir.Check(@"C:\Program Files2", _ => InstallDir.MinFreeBytes - 1));
    }

    [Fact]
    public async Task EventLogRotatesAndBannersAreServedFromDisk()
    {
        var log = new EventLog(_dir);
        // One entry padded to MaxBytes pushes the log past its limit, so the next write rotates it
        // to ".1" and starts a new file holding only "small".
        log.Write("big", new { text = new string('x', (int)EventLog.MaxBytes) });
        log.Write("small");
        var logs = Path.Combine(_dir, "LauncherData", "logs", "launcher-events.jsonl");
        Assert.Contains("\"evt\":\"big\"", File.ReadAllText(logs + ".1"));
        Assert.Contains("\"evt\":\"small\"", Assert.Single(File.ReadAllLines(logs)));

        var fetch = new MemoryFetcher(new Dictionary<string, byte[]> { ["launcher/b.png"] = [1, 2, 3] });
        var cache = new BannerCache(_dir);
        var path = await cache.GetAsync(fetch, "launcher/b.png", CancellationToken.None);
        // A second cache over the same folder returns the same path, and Asked shows only one
        // fetch, so the file on disk is reused across instances.
        Assert.Equal(path, await new BannerCache(_dir).GetAsync(fetch, "launcher/b.png", CancellationToken.None));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path));
        Assert.Single(fetch.Asked);
    }

    [Fact]
    public void GameLauncherExplainsAFailedStart()
    {
        // Both of these codes must yield a message mentioning UAC, while other codes get "Could
        // not start <exe>: <system message>".
        Assert.Contains("UAC", GameLauncher.FailureMessage(new Win32Exception(740), "ZalroNo.exe"));
        Assert.Contains("UAC", GameLauncher.FailureMessage(new Win32Exception(1223), "ZalroNo.exe"));
        Assert.Equal("Could not start ZalroNo.exe: Access is denied.", GameLauncher.FailureMessage(new Win32Exception(5, "Access is denied."), "ZalroNo.exe"));

        File.WriteAllText(Path.Combine(_dir, "ZalroNo.exe"), "");
        ProcessStartInfo? seen = null;
        // The start delegate receives the ProcessStartInfo, which lets the test check the full exe
        // path, the arguments and the game folder as working directory.
        Assert.True(GameLauncher.Play(_dir, "ZalroNo.exe", "-x", psi => seen = psi).Started);
        Assert.Equal((Path.Combine(_dir, "ZalroNo.exe"), "-x", _dir), (seen!.FileName, seen.Arguments, seen.WorkingDirectory));
        // A Win32Exception thrown by the starter is caught by Play and turned into Started false
        // with a message.
        var blocked = GameLauncher.Play(_dir, "ZalroNo.exe", "", _ => throw new Win32Exception(1223));
        Assert.False(blocked.Started);
        Assert.Contains("blocked by Windows", blocked.Message);
    }
}
