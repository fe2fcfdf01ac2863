namespace ObvaVia.Sources;

/// <summary>
/// One download source: every path is relative to the source's base URL, so the install, the
/// patches and the launcher's own files can each live under a different root.
/// </summary>
internal interface IFileFetcher
{
    Task<string> GetTextAsync(string path, CancellationToken ct);

    Task<byte[]> GetBytesAsync(string path, CancellationToken ct);
}
