/*
 * Downloads and applies client patches listed by a remote server. UpdateAsync reads the remote INI
 * through the fetcher, honours its force-start and allow flags, then fetches the patch list and
 * keeps entries whose index is above the locally saved index. Each pending patch is downloaded to
 * a temporary file and applied to the client folder, either by merging into a GRF or by writing
 * individual entries. The saved index advances after every applied patch, so an interrupted run
 * resumes at the first unapplied one. Archive paths are resolved through InsideClient, which
 * rejects anything outside the base directory.
 */
using ObvaVia.Core;
using ObvaVia.Sources;

namespace ObvaVia.Patch;

internal sealed record RemotePatchConfig(string PatchDataPath, string PatchListPath, bool IsPatchAllowed, bool ForceStart, string PolicyMessage);
internal sealed record PatchListItem(int Index, string FileName);
internal sealed record PatchProgress(string Title, string Detail, int Percent);

internal sealed class PatchService
{
    private readonly IFileFetcher _fetch;
    private readonly string _baseDirectory;
    private readonly string _remoteConfigFile;
    private readonly string? _rootUrl;

    public PatchService(IFileFetcher patchFetcher, string baseDirectory, string remoteConfigFile = "main.ini", string? rootUrl = null)
    {
        _fetch = patchFetcher;
        // Kept as a full path because InsideClient checks candidate paths against it by string
        // prefix.
        _baseDirectory = Path.GetFullPath(baseDirectory);
        _remoteConfigFile = remoteConfigFile;
        _rootUrl = rootUrl;
    }

    public async Task<int> GetRemotePatchIndexAsync(CancellationToken ct)
    {
        var remote = await GetRemoteConfigAsync(ct).ConfigureAwait(false);
        var patches = await GetPatchListAsync(remote, ct).ConfigureAwait(false);
        // The list is sorted ascending, so the last item holds the highest index; an empty list
        // yields 0.
        return patches.Count == 0 ? 0 : patches[^1].Index;
    }

    public async Task UpdateAsync(IProgress<PatchProgress> progress, CancellationToken ct)
    {
        progress.Report(new PatchProgress("Checking for updates", "main.ini", 0));
        var remote = await GetRemoteConfigAsync(ct).ConfigureAwait(false);
        // Force start returns before the allow check and without fetching the patch list.
        if (remote.ForceStart)
        {
            progress.Report(new PatchProgress("Ready", remote.PolicyMessage, 100));
            return;
        }

        if (!remote.IsPatchAllowed)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(remote.PolicyMessage) ? "Patching is disabled by the server." : remote.PolicyMessage);

        var state = LauncherState.Load(_baseDirectory);
        var patches = await GetPatchListAsync(remote, ct).ConfigureAwait(false);
        // Only strictly newer indices are pending; for example, with a saved index of 5, entries 3
        // and 5 are skipped and 6 is applied.
        var pending = patches.Where(p => p.Index > state.LastPatchIndex).ToList();
        if (pending.Count == 0)
        {
            progress.Report(new PatchProgress("Up to date", string.Empty, 100));
            return;
        }

        for (var i = 0; i < pending.Count; i++)
        {
            var patch = pending[i];
            // Percent reached before patch i starts; with 3 pending, i = 1 gives round(33.33) =
            // 33.
            var startPercent = (int)Math.Round((double)i * 100 / pending.Count);
            progress.Report(new PatchProgress("Downloading update", $"{patch.FileName} ({i + 1}/{pending.Count})", startPercent));
            // A fresh GUID name per patch avoids collisions, and the finally block deletes the
            // file whether applying succeeds or throws.
            var tempPath = Path.Combine(Path.GetTempPath(), $"zalrono-{Guid.NewGuid():N}.thor");
            try
            {
                var bytes = await _fetch.GetBytesAsync(remote.PatchDataPath + patch.FileName, ct).ConfigureAwait(false);
                await File.WriteAllBytesAsync(tempPath, bytes, ct).ConfigureAwait(false);
                progress.Report(new PatchProgress("Applying update", $"{patch.FileName} ({i + 1}/{pending.Count})", startPercent));
                ApplyThorPatch(_baseDirectory, tempPath);
                // Saving after each patch records progress, so a later failure does not cause
                // earlier patches to be reapplied.
                state.LastPatchIndex = patch.Index;
                state.Save(_baseDirectory);
            }
            finally { File.Delete(tempPath); }
        }

        progress.Report(new PatchProgress("Up to date", string.Empty, 100));
    }

    private async Task<RemotePatchConfig> GetRemoteConfigAsync(CancellationToken ct)
    {
        var ini = IniFile.Parse(await _fetch.GetTextAsync(_remoteConfigFile, ct).ConfigureAwait(false));
        var patchDataPath = RelativeDir(ini.GetRequired("Main", "file_url"), _rootUrl);
        // Leading slashes are removed so the path is passed to the fetcher in relative form.
        var patchListPath = ini.GetRequired("Patch", "PatchList").TrimStart('/');
        return new RemotePatchConfig(
            patchDataPath,
            patchListPath,
            ParseBoolean(ini.GetOptional("Main", "allow"), defaultValue: true),
            ParseBoolean(ini.GetOptional("Main", "Force_Start"), defaultValue: false),
            ini.GetOptional("Main", "policy_msg") ?? string.Empty);
    }

    private async Task<List<PatchListItem>> GetPatchListAsync(RemotePatchConfig config, CancellationToken ct)
    {
        var text = await _fetch.GetTextAsync(config.PatchListPath, ct).ConfigureAwait(false);
        // Removing carriage returns handles CRLF text, lines starting with // are treated as
        // comments, and sorting by index makes the file's line order irrelevant.
        return text.Replace("\r", string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith("//"))
            .Select(ParsePatchLine)
            .OrderBy(item => item.Index)
            .ToList();
    }

    private static PatchListItem ParsePatchLine(string line)
    {
        // A null separator splits on any whitespace; columns after the second are ignored.
        var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !int.TryParse(parts[0], out var index))
            throw new InvalidOperationException("Invalid patch list line: " + line);
        return new PatchListItem(index, parts[1]);
    }

    private static string RelativeDir(string value, string? rootUrl)
    {
        value = value.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out var absolute))
        {
            Uri? rootUri = rootUrl is null ? null : new Uri(rootUrl.EndsWith('/') ? rootUrl : rootUrl + "/");
            if (rootUri is null || absolute.Scheme != rootUri.Scheme || !string.Equals(absolute.Host, rootUri.Host, StringComparison.OrdinalIgnoreCase)
                || absolute.Port != rootUri.Port || !absolute.AbsolutePath.StartsWith(rootUri.AbsolutePath, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("main.ini file_url must be relative to the patch root.");
            }

            value = absolute.AbsolutePath[rootUri.AbsolutePath.Length..];
        }
        var relative = value.TrimStart('/');
        // A trailing slash is added so a file name can be appended directly; an empty value stays
        // empty, which leaves just the bare file name.
        return relative.Length == 0 || relative.EndsWith('/') ? relative : relative + "/";
    }

    internal static void ApplyThorPatch(string baseDirectory, string patchPath)
    {
        baseDirectory = Path.GetFullPath(baseDirectory);
        var archive = ThorArchive.Open(patchPath);
        // Integrity is checked before any client file is touched.
        archive.ValidateIntegrity();

        if (archive.UseGrfMerging)
        {
            var grfName = string.IsNullOrWhiteSpace(archive.TargetGrfName) ? "patch.grf" : archive.TargetGrfName;
            GrfArchive.MergeFromThor(InsideClient(baseDirectory, grfName), archive);
            return;
        }

        foreach (var entry in archive.Entries)
        {
            // Internal entries are not written to the client folder.
            if (entry.IsInternal) continue;
            var destination = InsideClient(baseDirectory, entry.RelativePath);
            if (entry.IsRemoved) { File.Delete(destination); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllBytes(destination, archive.ReadEntryContent(entry));
        }
    }

    private static string InsideClient(string baseDirectory, string relativePath)
    {
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(baseDirectory, normalized));
        // Appending the separator stops a sibling folder such as "client2" from passing as
        // "client", and it also rejects a path equal to the base directory itself.
        if (!full.StartsWith(baseDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Blocked path outside the client folder: " + relativePath);
        return full;
    }

    private static bool ParseBoolean(string? value, bool defaultValue)
        => string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim().ToLowerInvariant() is "true" or "yes" or "on" or "1";
}
