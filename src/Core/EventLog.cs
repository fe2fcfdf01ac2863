/*
 * Appends one JSON object per line to launcher-events.jsonl, falling back to the user's local app
 * data folder when the install folder's log directory can't be created. Write stamps each event
 * with UTC time and name, merges the data's properties, and rotates the file to .1 near MaxBytes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObvaVia.Core;

/// <summary>
/// JSONL activity log, kept under LauncherData\logs.
/// </summary>
internal sealed class EventLog
{
    public const long MaxBytes = 2 * 1024 * 1024;
    private readonly string _path;
    private readonly object _gate = new();

    public EventLog(string baseDirectory)
    {
        string dir;
        try
        {
            dir = Path.Combine(baseDirectory, "LauncherData", "logs");
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // The install folder is read-only: keep the log in the user profile instead.
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaVia", "logs");
            Directory.CreateDirectory(dir);
        }
        _path = Path.Combine(dir, "launcher-events.jsonl");
    }

    public void Write(string evt, object? data = null)
    {
        var line = new JsonObject { ["ts"] = DateTime.UtcNow.ToString("O"), ["evt"] = evt };
        // Only data that serializes to a JSON object is merged, and its keys can overwrite ts or
        // evt. DeepClone is needed because a node can't belong to two parents.
        if (data is not null && JsonSerializer.SerializeToNode(data) is JsonObject obj)
            foreach (var (k, v) in obj) line[k] = v?.DeepClone();
        var text = line.ToJsonString() + "\n";
        lock (_gate)
        {
            try
            {
                var fi = new FileInfo(_path);
                // A 2,097,100-byte file plus a 60-character line exceeds the cap, so the file
                // replaces any older .1 and a fresh file starts.
                if (fi.Exists && fi.Length + text.Length > MaxBytes) File.Move(_path, _path + ".1", overwrite: true);
                File.AppendAllText(_path, text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
