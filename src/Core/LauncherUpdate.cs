/*
 * Self-updates the launcher executable from a JSON descriptor giving version, hash, download
 * location and minimum version. Compare yields both flags; ApplyAsync downloads, verifies the
 * SHA-256, swaps files and starts the result; CleanupOld removes leftover swap files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ObvaVia.Sources;

namespace ObvaVia.Core;

internal sealed record LauncherJson(string Version, string Sha256, string Url, string MinVersion);

internal static class LauncherUpdate
{
    public static LauncherJson Parse(string json) =>
        JsonSerializer.Deserialize<LauncherJson>(json, PatcherSettings.JsonOptions)
        ?? throw new InvalidDataException("launcher.json is empty.");

    /// <summary>
    /// Example: current 1.2, Version 1.3 and MinVersion 1.1 give (true, false).
    /// </summary>
    public static (bool HasUpdate, bool BelowMin) Compare(Version current, LauncherJson j) =>
        (current < Version.Parse(j.Version), current < Version.Parse(j.MinVersion));

    public static async Task ApplyAsync(
        IFileFetcher fetch, LauncherJson j, string exePath,
        Action<string> start, CancellationToken ct)
    {
        string newPath = exePath + ".new";
        string oldPath = exePath + ".old";

        byte[] bytes = await fetch.GetBytesAsync(j.Url, ct);
        string actual = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // Hex case is ignored, so an uppercase hash in the descriptor still matches.
        if (!string.Equals(actual, j.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The launcher update failed verification. Try again later.");

        await File.WriteAllBytesAsync(newPath, bytes, ct);
        // The current executable is renamed to .old, not deleted; if moving the new file in fails,
        // it is renamed back before rethrowing.
        File.Delete(oldPath);
        File.Move(exePath, oldPath);
        try
        {
            File.Move(newPath, exePath);
        }
        catch
        {
            File.Move(oldPath, exePath);
            throw;
        }
        start(exePath);
    }

    public static void CleanupOld(string exePath)
    {
        // IO and access errors are swallowed, so a locked leftover file never makes this throw.
        try
        {
            File.Delete(exePath + ".old");
            File.Delete(exePath + ".new");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
