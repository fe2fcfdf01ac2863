/*
 * Chooses the launcher's main action from a snapshot of launcher, client and patch state, and runs
 * the install and patch work behind those actions. A full sync fetches the manifest, runs the
 * install engine, stores the manifest's patch index and version in the saved state, then patches.
 * Repatching resets the stored index to zero before patching.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ObvaVia.Install;
using ObvaVia.Patch;
using ObvaVia.Sources;

namespace ObvaVia.Core;

internal sealed record FlowInputs(
    bool LauncherOutdated,
    bool LauncherBelowMin,
    bool ClientPresent,
    int LastPatchIndex,
    int RemotePatchIndex,
    bool InMaintenance,
    bool LastRunFailed);

internal sealed class LauncherFlow
{
    private IFileFetcher _client;
    private readonly PatchService _patches;
    private string _clientDir;
    private string _selfExePath;

    public LauncherFlow(IFileFetcher client, IFileFetcher patch, string clientDir,
        string selfExePath, string? patchRootUrl = null)
    {
        _client = client;
        _clientDir = clientDir;
        _selfExePath = selfExePath;
        _patches = new PatchService(patch, _clientDir, "main.ini", patchRootUrl);
    }

    /// <summary>
    /// Arms are checked top to bottom, so their order is the priority. A launcher below the minimum
    /// version wins over everything, while a merely outdated launcher matters only once no patch is
    /// pending. Example: outdated launcher, last index 5, remote 7 gives Update, not
    /// UpdateLauncher.
    /// </summary>
    public static PrimaryAction Decide(FlowInputs i) =>
        i switch
        {
            { LauncherBelowMin: true } => PrimaryAction.UpdateLauncher,
            { LastRunFailed: true } => PrimaryAction.Retry,
            { ClientPresent: false } => PrimaryAction.DownloadFull,
            { InMaintenance: true } => PrimaryAction.Maintenance,
            _ when i.RemotePatchIndex > i.LastPatchIndex => PrimaryAction.Update,
            { LauncherOutdated: true } => PrimaryAction.UpdateLauncher,
            _ => PrimaryAction.Play,
        };

    public bool ClientPresent(string clientExecutable) =>
        File.Exists(Path.Combine(_clientDir, clientExecutable));

    public Task<int> RemotePatchIndexAsync(CancellationToken ct) =>
        _patches.GetRemotePatchIndexAsync(ct);

    public async Task SyncClientAsync(
        IProgress<InstallProgress> installProgress,
        IProgress<PatchProgress> patchProgress,
        CancellationToken ct)
    {
        Manifest manifest = await InstallEngine.FetchManifestAsync(_client, ct);
        var engine = new InstallEngine(_client, _clientDir, _selfExePath);
        await engine.RunAsync(manifest, installProgress, ct);

        var state = LauncherState.Load(_clientDir);
        // A manifest patch index of zero or less keeps the previously stored index.
        if (manifest.PatchIndex > 0)
            state.LastPatchIndex = manifest.PatchIndex;
        state.InstalledManifest = manifest.Version;
        state.Save(_clientDir);

        await UpdateAsync(patchProgress, ct);
    }

    public Task UpdateAsync(IProgress<PatchProgress>? progress, CancellationToken ct) =>
        _patches.UpdateAsync(progress ?? new Progress<PatchProgress>(), ct);

    public async Task RepatchAsync(IProgress<PatchProgress> progress, CancellationToken ct)
    {
        var state = LauncherState.Load(_clientDir);
        state.LastPatchIndex = 0;
        state.Save(_clientDir);
        await UpdateAsync(progress, ct);
    }
}
