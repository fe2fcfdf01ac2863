/*
 * Persists the last applied patch index and installed manifest version as JSON. Load falls back to
 * a fresh state with index zero when the file is missing, holds null, or is not valid JSON.
 */
using System.IO;
using System.Text.Json;

namespace ObvaVia.Core;

internal sealed class LauncherState
{
    public const string FileName = "zalrono-patcher-state.json";

    public int LastPatchIndex { get; set; }
    public string? InstalledManifest { get; set; }

    public static LauncherState Load(string baseDirectory)
    {
        string path = Path.Combine(baseDirectory, FileName);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherState>(
                      File.ReadAllText(path), PatcherSettings.JsonOptions) ?? new LauncherState()
                : new LauncherState();
        }
        catch (JsonException)
        {
            return new LauncherState();
        }
    }

    public void Save(string baseDirectory)
    {
        string path = Path.Combine(baseDirectory, FileName);
        // The temporary file is replaced or moved over the real one, so the state file is swapped
        // whole rather than rewritten in place.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, PatcherSettings.JsonOptions));
        if (File.Exists(path))
            File.Replace(temp, path, destinationBackupFileName: null);
        else
            File.Move(temp, path);
    }
}
