using System.Diagnostics;
using System.Net.Http;
using ObvaVia.Install;
using ObvaVia.Patch;
using ObvaVia.Services;
using ObvaVia.Sources;
using ObvaVia.ViewModels;

namespace ObvaVia.Core;

/// <summary>
/// Runs the start-up check and every action of the primary button and the tools, and publishes
/// what it finds through the view model. Free of WPF, so the whole flow runs without the window;
/// the window calls it on the UI thread.
/// </summary>
internal sealed class LauncherEngine
{
    private readonly LaunchContext _ctx;
    private readonly LauncherViewModel _vm;
    private readonly Action<string> _startLauncher;
    private readonly Endpoints _endpoints;
    private readonly HttpSource _root;
    private readonly HttpSource _client;
    private readonly HttpSource _patch;
    private readonly HttpSource _changelog;
    private readonly string _changelogFile;
    private readonly EventLog _log;
    // Progress arrives on worker threads; it is handed to the thread that made the engine, in order.
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private string _gameDir;
    // What Retry runs again: the check or the action that failed last.
    private (string Name, Func<Task> Work)? _failed;

    /// <param name="startLauncher">Starts the swapped-in launcher after a self-update.</param>
    /// <param name="backoff">The download retry pacing; HttpSource's own when null.</param>
    public LauncherEngine(LaunchContext ctx, LauncherViewModel vm, Action<string> startLauncher, Func<int, TimeSpan>? backoff = null)
    {
        _ctx = ctx;
        _vm = vm;
        _startLauncher = startLauncher;
        _endpoints = Endpoints.From(ctx.Settings);
        var http = new HttpClient();
        HttpSource Source(string baseUrl) => new(http, baseUrl, backoff, HttpSource.TwinZone);
        _root = Source(_endpoints.Root);
        _client = Source(ctx.Settings.ClientUrl);
        _patch = Source(ctx.Settings.PatchUrl);
        var cut = ctx.Settings.ChangelogUrl.LastIndexOf('/') + 1;
        _changelog = Source(ctx.Settings.ChangelogUrl[..cut]);
        _changelogFile = ctx.Settings.ChangelogUrl[cut..];
        _log = new EventLog(ctx.ExeDir);
        _gameDir = InstallDir.Detect(ctx.ExeDir, ctx.Settings.ClientExecutable);
    }

    /// <summary>Raised when the game has started, so the window closes or hides in the tray.</summary>
    public event Action? GameStarted;

    /// <summary>Raised when an install has finished, so the window makes the Desktop shortcut.</summary>
    public event Action? Installed;

    /// <summary>The bucket root's source, which the banners are read through.</summary>
    public IFileFetcher Root => _root;

    public Task CheckAsync() => Run("check", () => CheckCoreAsync(verified: false));

    /// <summary>Runs what the primary button offers.</summary>
    public Task RunAsync(PrimaryAction action) => action switch
    {
        PrimaryAction.DownloadFull => Run("install", InstallAsync),
        PrimaryAction.Update => Run("update", () => PatchAsync(flow => flow.UpdateAsync(Patching(), CancellationToken.None))),
        PrimaryAction.Play => Run("play", Play),
        PrimaryAction.UpdateLauncher => Run("selfupdate", SelfUpdateAsync),
        // A failure runs again what failed; Decide's Retry is an interrupted install, resumed.
        PrimaryAction.Retry when _vm.Current.Stage == Stage.Failed => _failed is { } failed ? Run(failed.Name, failed.Work) : CheckAsync(),
        PrimaryAction.Retry => Run("install", InstallAsync),
        _ => Task.CompletedTask,
    };

    /// <summary>Re-verifies every file and fetches what differs; player-owned files are left.</summary>
    public Task RepairAsync() => Run("repair", SyncAsync);

    public Task RepatchAsync() => Run("repatch", () => PatchAsync(flow => flow.RepatchAsync(Patching(), CancellationToken.None)));

    private async Task Run(string name, Func<Task> work)
    {
        _log.Write("action", new { action = name });
        try
        {
            await work();
            _failed = null;
        }
        catch (Exception ex)
        {
            _failed = (name, work);
            var help = ErrorHelp.KeyFor(ex);
            _log.Write("failure", new { action = name, error = ex.Message, help });
            _vm.Update(new Snapshot(Stage.Failed) { Error = ex.Message, HelpKey = help });
        }
    }

    private async Task CheckCoreAsync(bool verified)
    {
        var ct = CancellationToken.None;
        _vm.Update(new Snapshot(Stage.Loading));
        var feed = Notices.LoadBaked();
        try { feed = Notices.Parse(await _root.GetTextAsync(_endpoints.NoticesJson, ct)); }
        catch (Exception ex) { _log.Write("notices_failed", new { error = ex.Message }); }
        try { feed = feed.WithChangelog(ChangelogNews.Parse(await _changelog.GetTextAsync(_changelogFile, ct), _ctx.Settings.ChangelogUrl)); }
        catch (Exception ex) { _log.Write("changelog_failed", new { error = ex.Message }); }
        _vm.RegisterUrl = feed.Links?.Register;
        _vm.SetNotices(feed);

        LauncherJson? launcher = null;
        try { launcher = LauncherUpdate.Parse(await _root.GetTextAsync(_endpoints.LauncherJson, ct)); }
        catch (Exception ex) { _log.Write("launcher_json_failed", new { error = ex.Message }); }
        _vm.SetServerOnline(launcher is not null);
        var (outdated, belowMin) = launcher is null ? (false, false)
            : LauncherUpdate.Compare(typeof(LauncherEngine).Assembly.GetName().Version!, launcher);

        _gameDir = InstallDir.Detect(_ctx.ExeDir, _ctx.Settings.ClientExecutable);
        // The settings page offers to open the folder only once it exists.
        _vm.SetGameDir(Directory.Exists(_gameDir) ? _gameDir : string.Empty);
        _vm.SetClientVersion((await _client.GetTextAsync("latest.txt", ct)).Trim());

        var flow = Flow();
        var present = flow.ClientPresent(_ctx.Settings.ClientExecutable);
        var now = DateTime.UtcNow;
        var inputs = new FlowInputs(
            outdated,
            belowMin,
            present,
            LauncherState.Load(_gameDir).LastPatchIndex,
            present ? await flow.RemotePatchIndexAsync(ct) : 0,
            feed.InMaintenance(now),
            File.Exists(Path.Combine(_gameDir, InstallEngine.ResumeFileName)));
        _vm.Update(new Snapshot(Stage.Idle)
        {
            Action = LauncherFlow.Decide(inputs),
            MaintenanceLeft = feed.MaintenanceLeft(now),
            Verified = verified,
        });
    }

    private async Task InstallAsync()
    {
        await SyncAsync();
        Installed?.Invoke();
    }

    /// <summary>Fetches the client into the game folder, the default one when none is set, then the patches.</summary>
    private async Task SyncAsync()
    {
        _vm.Update(new Snapshot(Stage.Loading));
        var clock = Stopwatch.StartNew();
        var install = new Reporter<InstallProgress>(_ui, p =>
        {
            var rate = clock.Elapsed.TotalSeconds > 0 ? (long)(p.Done / clock.Elapsed.TotalSeconds) : 0;
            _vm.Update(new Snapshot(p.Phase == InstallEngine.CheckingPhase ? Stage.Checking : Stage.Downloading)
            {
                Action = PrimaryAction.DownloadFull,
                Progress = p.Total > 0 ? (double)p.Done / p.Total : 0,
                BytesPerSecond = rate,
                Eta = rate > 0 ? TimeSpan.FromSeconds((p.Total - p.Done) / (double)rate) : null,
                Detail = p.Phase,
            });
        });
        await Flow().SyncClientAsync(install, Patching(), CancellationToken.None);
        await CheckCoreAsync(verified: true);
    }

    private async Task PatchAsync(Func<LauncherFlow, Task> patch)
    {
        await patch(Flow());
        await CheckCoreAsync(verified: false);
    }

    private Task Play()
    {
        var result = GameLauncher.Play(_ctx.Settings, _gameDir);
        if (!result.Started) throw new InvalidOperationException(result.Message);
        GameStarted?.Invoke();
        return Task.CompletedTask;
    }

    private async Task SelfUpdateAsync()
    {
        _vm.Update(new Snapshot(Stage.Loading));
        var launcher = LauncherUpdate.Parse(await _root.GetTextAsync(_endpoints.LauncherJson, CancellationToken.None));
        await LauncherUpdate.ApplyAsync(_root, launcher, _ctx.ExePath, _startLauncher, CancellationToken.None);
    }

    private LauncherFlow Flow() => new(_client, _patch, _gameDir, _ctx.ExePath, _ctx.Settings.PatchUrl);

    private Reporter<PatchProgress> Patching() => new(_ui, p => _vm.Update(new Snapshot(Stage.Patching)
    {
        Progress = p.Percent / 100.0,
        Detail = p.Detail.Length > 0 ? $"{p.Title}: {p.Detail}" : p.Title,
    }));

    /// <summary>
    /// Like Progress&lt;T&gt;, but with no context to post to (the tests) it reports at once, so no
    /// report can land after the snapshot that ends the action.
    /// </summary>
    private sealed class Reporter<T>(SynchronizationContext? ui, Action<T> report) : IProgress<T>
    {
        public void Report(T value)
        {
            if (ui is null) report(value);
            else ui.Post(_ => report(value), null);
        }
    }
}
