using System.Text.Json;

namespace ObvaVia.Core;

/// <summary>
/// patcher.settings.json beside the exe: where the patch server's files are and which client to
/// start. Kept in a file so that a server move needs no new build.
/// </summary>
internal sealed class PatcherSettings
{
    public const string FileName = "patcher.settings.json";

    /// <summary>The one set of options that every JSON file here is read and written with.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string LauncherUrl { get; init; } = "";
    public string NoticesUrl { get; init; } = "";
    public string ClientUrl { get; init; } = "";
    public string PatchUrl { get; init; } = "";
    public string ChangelogUrl { get; init; } = "";
    public string ClientExecutable { get; init; } = "ZalroNo.exe";
    public string ClientArguments { get; init; } = "";

    public static PatcherSettings Load(string baseDirectory) =>
        JsonSerializer.Deserialize<PatcherSettings>(File.ReadAllText(Path.Combine(baseDirectory, FileName)), JsonOptions)
        ?? throw new InvalidDataException($"{FileName} is empty.");
}
