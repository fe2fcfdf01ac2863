/*
 * Checks the launcher's core decisions without any network: one test feeds flag combinations to
 * LauncherFlow.Decide and reads off which primary action wins, the other loads the settings
 * embedded in the core assembly and checks the endpoints derived from them. The assembly attribute
 * turns off parallel runs for every test class in this project, so tests that change shared state,
 * such as the current Loc language, never overlap.
 */
using System.Text.Json;
using ObvaVia.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvaVia.Tests;

public class FlowTests
{
    [Fact]
    public void DecideFollowsItsPriorityOrder()
    {
        // The defaults describe a settled install: game present, launcher current, last and remote
        // patch index both 4, no maintenance, no failure. Each case names only the flags it flips.
        static PrimaryAction Decide(bool outdated = false, bool belowMin = false, bool present = true, int last = 4, int remote = 4,
            bool maintenance = false, bool failed = false) =>
            LauncherFlow.Decide(new FlowInputs(outdated, belowMin, present, last, remote, maintenance, failed));

        // Each case sets the winning flag together with lower-ranked ones, which gives the order:
        // below-minimum launcher, then failure, then missing game, then maintenance, then a
        // pending patch (remote 5 above last 4), then an outdated launcher. A last index ahead of
        // remote (6 against 5) still gives Play.
        Assert.Equal(PrimaryAction.UpdateLauncher, Decide(belowMin: true, failed: true, present: false, maintenance: true));
        Assert.Equal(PrimaryAction.Retry, Decide(failed: true, present: false));
        Assert.Equal(PrimaryAction.DownloadFull, Decide(present: false, maintenance: true, outdated: true));
        Assert.Equal(PrimaryAction.Maintenance, Decide(maintenance: true, remote: 5));
        Assert.Equal(PrimaryAction.Update, Decide(remote: 5, outdated: true));
        Assert.Equal(PrimaryAction.UpdateLauncher, Decide(outdated: true));
        Assert.Equal(PrimaryAction.Play, Decide(last: 6, remote: 5));
    }

    [Fact]
    public void EndpointsComeFromTheShippedSettings()
    {
        // The settings come from the assembly's manifest resource rather than the exe folder, so
        // the values checked are the shipped ones.
        using var stream = typeof(PatcherSettings).Assembly.GetManifestResourceStream(PatcherSettings.FileName)!;
        var shipped = JsonSerializer.Deserialize<PatcherSettings>(stream, PatcherSettings.JsonOptions)!;

        var endpoints = Endpoints.From(shipped);

        Assert.Equal("https://patch.zalrono.gameserver.example/", endpoints.Root);
        Assert.Equal("launcher/launcher.json", endpoints.LauncherJson);
        Assert.Equal("launcher/notices.json", endpoints.NoticesJson);
        Assert.Equal("ZalroNo.exe", shipped.ClientExecutable);
        // A notices URL on another host is not taken as given, and NoticesJson stays
        // launcher/notices.json.
        Assert.Equal("launcher/notices.json", Endpoints.From(shipped.LauncherUrl, "https://elsewhere.example/n.json").NoticesJson);
        // When both URLs share a folder, Root is that folder and each path is relative to it.
        Assert.Equal(new Endpoints("https://cdn.example/zr/", "zr.json", "news/n.json"),
            Endpoints.From("https://cdn.example/zr/zr.json", "https://cdn.example/zr/news/n.json"));
    }
}
