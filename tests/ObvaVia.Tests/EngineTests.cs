/*
 * Scenario tests that drive LauncherEngine end to end. Each builds a Launcher fixture with a
 * served sample bucket, a game folder and the view model, then runs a check, install, update,
 * repair, repatch or play. Afterwards it inspects the files on disk, the saved LauncherState and
 * what the view model shows. Several tests edit the served files between calls to publish a new
 * patch, a maintenance window or a changed launcher manifest. The edit must land before the next
 * CheckAsync, because that call is what reads the bucket.
 */
using System.IO.Compression;
using System.Text;
using ObvaVia.Core;
using ObvaVia.Patch;
using ObvaVia.Services;
using ObvaVia.Stubs;
using Xunit;

namespace ObvaVia.Tests;

/// <summary>One test for each thing a player does, through LauncherEngine and LauncherViewModel against the sample bucket.</summary>
public class EngineTests
{
    [Fact]
    public async Task CheckWithoutClientOffersInstallWithChangelogFirst()
    {
        using var l = new Launcher();
        // A check alone, with no client on disk, must end Idle and offer a full download rather
        // than failing.
        await l.Engine.CheckAsync();

        Assert.Equal(Stage.Idle, l.Vm.Current.Stage);
        Assert.Equal(PrimaryAction.DownloadFull, l.Vm.PrimaryAction);
        // Changelog cards have generated ids, so they are collapsed to their prefix; the order
        // shows both changelog cards come ahead of the feed's own notices.
        Assert.Equal(["changelog-", "changelog-", "festival", "weekly", "phishing"],
            l.Vm.Feed!.Items.Select(n => n.Id.StartsWith("changelog-") ? "changelog-" : n.Id));
        Assert.Equal("Events", l.Vm.Notices[0].Title);
        Assert.Equal(Loc.Format("Status_Client", SampleBucket.ClientVersion), l.Vm.PackageText);
        Assert.True(l.Vm.ServerOnline);
        Assert.True(l.Vm.RegisterVisible);
    }

    [Fact]
    public async Task InstallFetchesTheClientAndAppliesEveryPatch()
    {
        using var l = new Launcher();
        var installed = 0;
        // Counts Installed so the test can require it to fire exactly once per install.
        l.Engine.Installed += () => installed++;
        await l.InstallAsync();

        // The client is downloaded and then every patch applied: readme.txt is rewritten, news.txt
        // added and old.txt deleted, and version.txt ends in "-p4", matching LastPatchIndex 4
        // below.
        Assert.Equal(SampleBucket.ClientFiles["ZalroNo.exe"], File.ReadAllBytes(l.Game("ZalroNo.exe")));
        Assert.Equal("ZalroNo client, patched\r\n", File.ReadAllText(l.Game("readme.txt")));
        Assert.True(File.Exists(l.Game("System/news.txt")));
        Assert.False(File.Exists(l.Game("old.txt")));
        Assert.Equal(SampleBucket.ClientVersion + "-p4", File.ReadAllText(l.Game("version.txt")));
        using (var grf = GrfArchive.Open(l.Game("data.grf")))
        {
            // Patches also rewrite data.grf: existing entries keep their order and the new one is
            // appended.
            Assert.Equal(["data\\info.txt", "data\\sprite\\poring.spr", "data\\new.txt"], grf.Entries.Select(e => e.RelativePath));
            Assert.True(grf.TryGetEntry("data\\info.txt", out var info));
            // The entry is stored zlib-compressed, so it is inflated before its text is compared.
            using var zlib = new ZLibStream(new MemoryStream(grf.ReadCompressedEntryData(info)), CompressionMode.Decompress);
            Assert.Equal("info v2", new StreamReader(zlib).ReadToEnd());
        }
        Assert.Equal(4, LauncherState.Load(l.GameDir).LastPatchIndex);
        // The resume file must be gone once the install completes.
        Assert.False(File.Exists(l.Game(Install.InstallEngine.ResumeFileName)));
        Assert.Equal(PrimaryAction.Play, l.Vm.PrimaryAction);
        Assert.True(l.Vm.Current.Verified);
        Assert.Equal(1, installed);
        // Assert.Subset only requires these three stages to appear among those reported; other
        // stages may appear too.
        Assert.Subset(l.Stages.ToHashSet(), new HashSet<Stage> { Stage.Checking, Stage.Downloading, Stage.Patching });
    }

    [Fact]
    public async Task UpdateAppliesAPatchPublishedAfterTheInstall()
    {
        using var l = new Launcher();
        await l.InstallAsync();
        // Publishes a fifth patch by writing a THOR file into the served bucket and appending its
        // "index filename" line to patchlist.txt.
        File.WriteAllBytes(l.Served("patch/data/0005_single.thor"), SampleBucket.ThorSingle("event.txt", SampleBucket.Text("new event")));
        File.AppendAllText(l.Served("patch/patchlist.txt"), "5 0005_single.thor\r\n");

        // Only a new check sees the larger index and offers Update; RunAsync then performs
        // whichever action the view model shows.
        await l.Engine.CheckAsync();
        Assert.Equal(PrimaryAction.Update, l.Vm.PrimaryAction);
        await l.Engine.RunAsync(l.Vm.PrimaryAction);

        Assert.Equal("new event", File.ReadAllText(l.Game("event.txt")));
        Assert.Equal(5, LauncherState.Load(l.GameDir).LastPatchIndex);
        Assert.Equal(PrimaryAction.Play, l.Vm.PrimaryAction);
    }

    [Fact]
    public async Task RepairRestoresACorruptFileAndKeepsThePlayersSetup()
    {
        using var l = new Launcher();
        await l.InstallAsync();
        // The exe is replaced with zeros of a different length so repair must notice it, while
        // opensetup.ini holds the player's own setup and must survive untouched.
        File.WriteAllBytes(l.Game("ZalroNo.exe"), new byte[10_000]);
        File.WriteAllText(l.Game("opensetup.ini"), "[Setup]\r\nWidth=1920\r\n");

        await l.Engine.RepairAsync();

        Assert.Equal(SampleBucket.ClientFiles["ZalroNo.exe"], File.ReadAllBytes(l.Game("ZalroNo.exe")));
        Assert.Equal("[Setup]\r\nWidth=1920\r\n", File.ReadAllText(l.Game("opensetup.ini")));
        Assert.Equal(PrimaryAction.Play, l.Vm.PrimaryAction);
    }

    [Fact]
    public async Task RepatchBringsBackADeletedPatchedFile()
    {
        using var l = new Launcher();
        await l.InstallAsync();
        File.Delete(l.Game("System/news.txt"));

        // RepatchAsync must reapply the patches to restore the deleted file while the saved index
        // stays at 4.
        await l.Engine.RepatchAsync();

        Assert.Equal("Winter Festival\r\n", File.ReadAllText(l.Game("System/news.txt")));
        Assert.Equal(4, LauncherState.Load(l.GameDir).LastPatchIndex);
    }

    [Fact]
    public async Task MaintenanceWindowBlocksPlayWithTheTimeLeft()
    {
        using var l = new Launcher();
        Directory.CreateDirectory(l.GameDir);
        // Any exe content counts as an installed client here, so the maintenance window decides
        // the primary action.
        File.WriteAllText(l.Game("ZalroNo.exe"), "client");
        var now = DateTime.UtcNow;
        // Inserts a window from one hour ago to two hours ahead before the "banners" key, written
        // as round-trip "O" timestamps.
        var feed = File.ReadAllText(l.Served("launcher/notices.json"))
            .Replace("\"banners\"", $"\"maintenance\": {{ \"start_utc\": \"{now.AddHours(-1):O}\", \"end_utc\": \"{now.AddHours(2):O}\" }},\n\"banners\"");
        File.WriteAllText(l.Served("launcher/notices.json"), feed);

        await l.Engine.CheckAsync();

        Assert.Equal(PrimaryAction.Maintenance, l.Vm.PrimaryAction);
        Assert.False(l.Vm.PrimaryActionEnabled);
        // Some time passes between building the window and the check, so the time left is just
        // under two hours and the text shows 01:59.
        Assert.InRange(l.Vm.Current.MaintenanceLeft!.Value, TimeSpan.FromHours(1.9), TimeSpan.FromHours(2));
        Assert.StartsWith(Loc.Format("Maintenance_Pattern", "01:59:"), l.Vm.PrimaryActionText);
    }

    [Fact]
    public async Task SelfUpdateSwapsTheExeOnlyWhenItsHashMatches()
    {
        using var l = new Launcher();
        // Raising the served version to 9.0.0 leaves the running launcher out of date; good keeps
        // the published 64-hex-digit digest so it can be restored later.
        var json = File.ReadAllText(l.Served("launcher/launcher.json")).Replace("\"1.0.0\"", "\"9.0.0\"");
        File.WriteAllText(l.Served("launcher/launcher.json"), json);
        var good = System.Text.RegularExpressions.Regex.Match(json, "[0-9a-f]{64}").Value;
        // With a different digest served, the update must fail with files_check help, leave the
        // old exe as it was and start nothing.
        File.WriteAllText(l.Served("launcher/launcher.json"), json.Replace(good, new string('0', 64)));

        await l.Engine.CheckAsync();
        Assert.Equal(PrimaryAction.UpdateLauncher, l.Vm.PrimaryAction);
        await l.Engine.RunAsync(l.Vm.PrimaryAction);
        Assert.Equal("files_check", l.Vm.Current.HelpKey);
        Assert.Equal("old build", File.ReadAllText(l.ExePath));
        Assert.Empty(l.Started);

        // Restoring the correct digest lets the same action swap in the served exe and start it
        // once.
        File.WriteAllText(l.Served("launcher/launcher.json"), json);
        await l.Engine.RunAsync(PrimaryAction.UpdateLauncher);
        Assert.Equal(File.ReadAllBytes(l.Served("launcher/" + SampleBucket.LauncherExe)), File.ReadAllBytes(l.ExePath));
        Assert.Equal([l.ExePath], l.Started);
    }

    [Fact]
    public async Task AServerThatIsDownFailsWithHelpAndRetryRecovers()
    {
        using var l = new Launcher();
        // The port is kept so a new server can come up at the same address after this one is
        // disposed.
        var port = l.Server.Port;
        l.Server.Dispose();

        // With no server the check fails with transport help, shows offline and offers Retry.
        await l.Engine.CheckAsync();
        Assert.Equal(Stage.Failed, l.Vm.Current.Stage);
        Assert.Equal("transport", l.Vm.Current.HelpKey);
        Assert.True(l.Vm.ServerOffline);
        Assert.Equal(PrimaryAction.Retry, l.Vm.PrimaryAction);

        l.Server = new StaticServer(l.Bucket, port);
        // Retry against the new server reruns the check, which now ends Idle with the install
        // offer.
        await l.Engine.RunAsync(l.Vm.PrimaryAction);
        Assert.Equal(Stage.Idle, l.Vm.Current.Stage);
        Assert.Equal(PrimaryAction.DownloadFull, l.Vm.PrimaryAction);
    }

    [Fact]
    public async Task PlayWithoutTheClientShowsItsMessage()
    {
        using var l = new Launcher();
        await l.Engine.CheckAsync();
        var started = false;
        // Subscribed after the check so only the Play attempt could raise the event.
        l.Engine.GameStarted += () => started = true;

        // Play without the exe must fail with a not-found message and never raise GameStarted.
        await l.Engine.RunAsync(PrimaryAction.Play);

        Assert.Equal(Stage.Failed, l.Vm.Current.Stage);
        Assert.Contains("ZalroNo.exe was not found", l.Vm.ErrorText);
        Assert.False(started);
    }
}
