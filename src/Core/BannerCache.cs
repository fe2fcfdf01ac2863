/*
 * Maps each URL to a file named by the lowercase hex SHA-256 of its UTF-8 bytes, returning that
 * path when present and otherwise downloading through the fetcher first.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ObvaVia.Sources;

namespace ObvaVia.Core;

/// <summary>URL-keyed on-disk cache of launcher promo artwork.</summary>
internal sealed class BannerCache
{
    private readonly string _dir;

    public BannerCache(string baseDirectory) => _dir = Path.Combine(baseDirectory, "LauncherData", "cache", "banners");

    /// <summary>Path to the cached banner, downloading it on first use.</summary>
    public async Task<string> GetAsync(IFileFetcher fetch, string url, CancellationToken ct)
    {
        // Hashing the URL gives a fixed-length name with no path characters, so any URL maps to
        // one flat file name.
        string path = Path.Combine(_dir, $"{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)))}.bin");
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(_dir);
        string temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, await fetch.GetBytesAsync(url, ct), ct);
        // The bytes land at the final path only through this move, so the File.Exists check above
        // never sees a half-written download.
        File.Move(temp, path, overwrite: true);
        return path;
    }
}
