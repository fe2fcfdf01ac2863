/*
 * Tests LauncherViewModel as the window drives it, fed from Demo fixtures and hand-built
 * Snapshots. It covers parsing of the --demo flag, the text shown while downloading and when
 * ready, the help panel after a failure, and transfer speed and ETA formatting.
 */
using ObvaVia.Core;
using ObvaVia.Services;
using ObvaVia.ViewModels;
using Xunit;

namespace ObvaVia.Tests;

public class ViewModelTests
{
    [Fact]
    public void DemoTakesOnlyAKnownNameAfterTheFlag()
    {
        // Other flags before --demo are skipped, and the name must come right after the flag and
        // be a known one. An unknown name, a trailing flag with no name, or a name without the
        // flag all give null.
        Assert.Equal("download", Demo.TryParse(["--shot", "x.png", "--demo", "download"]));
        Assert.Null(Demo.TryParse(["--demo", "broken"]));
        Assert.Null(Demo.TryParse(["ready", "--demo"]));
        Assert.Null(Demo.TryParse(["--page", "ready"]));
    }

    [Fact]
    public void DemoFixturesShowTheirStateAsTheWindowJoinsThem()
    {
        // The fixture is fed in this order: notices, then client version, then snapshot.
        LauncherViewModel Show(string name)
        {
            var vm = new LauncherViewModel();
            vm.SetNotices(Demo.Notices());
            vm.SetClientVersion(Demo.ClientVersion);
            vm.Update(Demo.Snapshot(name));
            return vm;
        }

        var download = Show("download");
        // While downloading, the button shows the "working" label and stays disabled.
        Assert.Equal("71.5%", download.ProgressPercentText);
        Assert.Equal($"42.3 MB/s  •  {Loc.Get("Ui_TransferEta")} 00:01:12", download.TransferText);
        Assert.Equal(Loc.Action("working"), download.PrimaryActionText);
        Assert.False(download.PrimaryActionEnabled);
        Assert.True(download.StepInstallActive);
        Assert.Equal("Lighter Mission Board Deliveries, Eswoo Rework", download.Notices[0].Title);
        Assert.Equal(Loc.Format("Status_Client", Demo.ClientVersion), download.PackageText);

        var ready = Show("ready");
        Assert.Equal("100.0%", ready.ProgressPercentText);
        Assert.Equal(Loc.Get("Status_Verified"), ready.TransferText);
        Assert.Equal(Loc.Action("play"), ready.PrimaryActionText);
        Assert.True(ready.StepReadyActive && ready.PrimaryActionHasIcon);
    }

    [Fact]
    public void FailureOffersRetryWithHelpThatClosesWhenItClears()
    {
        var vm = new LauncherViewModel();
        // A Failed stage turns the primary action into Retry even though the snapshot asks for
        // Play.
        vm.Update(new Snapshot(Stage.Failed) { Action = PrimaryAction.Play, Error = "boom", HelpKey = "transport" });
        Assert.Equal(PrimaryAction.Retry, vm.PrimaryAction);
        Assert.Equal(Loc.Action("retry"), vm.PrimaryActionText);
        Assert.EndsWith("repair.png", vm.PrimaryActionIconSource);
        Assert.Equal($"{Loc.Get("Error")}: boom", vm.ErrorText);
        Assert.Equal(Loc.Get("Help_transport_Title"), vm.ErrorHelpTitle);

        vm.ToggleErrorHelp();
        Assert.True(vm.ErrorHelpOpen);
        // A snapshot without an error closes the help panel, and toggling then keeps it closed.
        vm.Update(new Snapshot(Stage.Idle));
        Assert.False(vm.ErrorHelpOpen);
        vm.ToggleErrorHelp();
        Assert.False(vm.ErrorHelpOpen);
    }

    [Fact]
    public void TransferTextShowsKilobytesAndDashesBeforeAMeasurement()
    {
        var vm = new LauncherViewModel();
        var eta = Loc.Get("Ui_TransferEta");
        // 850,000 bytes per second shows as 850 KB/s, so the divisor is 1000 rather than 1024. An
        // ETA of 25 hours shows as 25:00:00, so hours do not wrap at 24.
        vm.Update(new Snapshot(Stage.Downloading) { BytesPerSecond = 850_000, Eta = TimeSpan.FromHours(25) });
        Assert.Equal($"850 KB/s  •  {eta} 25:00:00", vm.TransferText);
        // A snapshot with no rate or ETA shows dashes in both places.
        vm.Update(new Snapshot(Stage.Downloading));
        Assert.Equal($"—  •  {eta} —", vm.TransferText);
    }
}
