using System.Text;
using ObvaVia.Sources;

namespace ObvaVia.Tests;

/// <summary>An IFileFetcher over files held in memory, recording every path asked for; a missing one throws.</summary>
internal sealed class MemoryFetcher(Dictionary<string, byte[]> files) : IFileFetcher
{
    public readonly List<string> Asked = [];

    public MemoryFetcher(Dictionary<string, string> texts) : this(texts.ToDictionary(t => t.Key, t => Encoding.UTF8.GetBytes(t.Value))) { }

    public async Task<string> GetTextAsync(string path, CancellationToken ct) => Encoding.UTF8.GetString(await GetBytesAsync(path, ct));

    public Task<byte[]> GetBytesAsync(string path, CancellationToken ct)
    {
        lock (Asked) Asked.Add(path);
        return files.TryGetValue(path, out var bytes) ? Task.FromResult(bytes) : throw new FileNotFoundException(path);
    }
}
