using System.IO;

namespace ObvaVia.Core;

internal sealed record ShortcutSpec(string LinkPath, string TargetPath, string WorkingDirectory);

/// <summary>
/// Creates the launcher's Desktop shortcut and retargets the shortcuts it already owns.
/// </summary>
internal static class DesktopShortcut
{
    public const string LinkName = "ZalroNo Global.lnk";

    /// <summary>The shortcut Create would write, as a pure value.</summary>
    public static ShortcutSpec Describe(string launcherPath, string desktopDir) =>
        new(Path.Combine(desktopDir, LinkName), launcherPath, Path.GetDirectoryName(launcherPath)!);

    public static void Create(string launcherPath) =>
        Write(Describe(launcherPath, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));

    /// <summary>
    /// Only links named LinkName in these two folders count; other shortcuts to the launcher are
    /// never touched.
    /// </summary>
    public static IReadOnlyList<string> ExistingLinks(string desktopDir, string programsDir) =>
        new[] { desktopDir, programsDir }.Select(d => Path.Combine(d, LinkName)).Where(File.Exists).ToList();

    /// <summary>
    /// Repoint every shortcut we own at the running launcher.
    /// </summary>
    public static int RetargetExisting(string launcherPath)
    {
        // Existing links are found before any are written, so a shortcut missing from a folder is
        // not created here.
        var links = ExistingLinks(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        foreach (var link in links)
            Write(new ShortcutSpec(link, launcherPath, Path.GetDirectoryName(launcherPath)!));
        // Returns how many links were rewritten; zero when none exist.
        return links.Count;
    }

    private static void Write(ShortcutSpec spec)
    {
        // WScript.Shell's TypeLib isn't declared in this project, so it is driven late-bound.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        // CreateShortcut opens an existing .lnk or starts a new one, so the same path serves both
        // creation and retargeting.
        dynamic link = shell.CreateShortcut(spec.LinkPath);
        link.TargetPath = spec.TargetPath;
        link.WorkingDirectory = spec.WorkingDirectory;
        // ",0" picks the first icon embedded in the target executable.
        link.IconLocation = spec.TargetPath + ",0";
        link.Save();
    }
}
