/*
 * Reads and writes launcher settings as key=value lines in launcher.ini under a given directory. A
 * missing file yields the defaults. Save rewrites the whole file under a [Launcher] header, which
 * Load skips because that line has no '='.
 */
using System.IO;

namespace ObvaVia.Core;

internal sealed class LauncherIni
{
    public const string FileName = "launcher.ini";

    public string Language { get; set; } = "en";
    public bool Motion { get; set; } = true;
    public bool CloseOnPlay { get; set; } = true;
    public string? GameDir { get; set; }

    public static LauncherIni Load(string baseDirectory)
    {
        LauncherIni result = new();
        string path = Path.Combine(baseDirectory, FileName);
        if (!File.Exists(path))
            return result;

        foreach (string line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            // Lines with no '=' or with '=' first are skipped, so an empty key never matches;
            // unknown keys are ignored.
            if (eq <= 0)
                continue;
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1).Trim();
            switch (key)
            {
                case "Language":
                    result.Language = value.Length > 0 ? value : result.Language;
                    break;
                case "Motion":
                    // Any value other than exactly "0" counts as true, so "false" still enables
                    // it; Save writes 1 or 0.
                    result.Motion = value != "0";
                    break;
                case "CloseOnPlay":
                    result.CloseOnPlay = value != "0";
                    break;
                case "GameDir":
                    // An empty value becomes null, matching Save, which writes "GameDir=" when
                    // GameDir is null.
                    result.GameDir = value.Length > 0 ? value : null;
                    break;
            }
        }
        return result;
    }

    public void Save(string baseDirectory)
    {
        string path = Path.Combine(baseDirectory, FileName);
        File.WriteAllLines(path, new[]
        {
            "[Launcher]",
            "Language=" + Language,
            $"Motion={(Motion ? 1 : 0)}",
            $"CloseOnPlay={(CloseOnPlay ? 1 : 0)}",
            "GameDir=" + GameDir,
        });
    }
}
