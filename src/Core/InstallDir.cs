using System.IO;

namespace ObvaVia.Core;

/// <summary>
/// Install locations under Program Files are flagged, since writes there need elevation.
/// The default install therefore lands in C:\ZalroNo Global.
/// </summary>
internal static class InstallDir
{
    public const string DefaultPath = @"C:\ZalroNo Global";
    /// <summary>
    /// 8 GiB = 8 * 1024^3 = 8,589,934,592 bytes.
    /// </summary>
    public const long MinFreeBytes = 8L * 1024 * 1024 * 1024;

    public static InstallDirCheck Check(string path, Func<string, long> freeBytes)
    {
        var full = Normalize(path);
        // The separator check keeps "C:\Program Files2" from matching "C:\Program Files" while
        // still catching subfolders.
        foreach (var root in ProgramFilesRoots())
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return InstallDirCheck.ProgramFiles;
        // Program Files takes precedence: such a path is never reported as LowSpace.
        return freeBytes(full) < MinFreeBytes ? InstallDirCheck.LowSpace : InstallDirCheck.Ok;
    }

    public static InstallDirCheck Check(string path) => Check(path, FreeBytes);

    /// <summary>
    /// The launcher sits in the client folder in this layout, so its own location is the client dir.
    /// Fall back to the configured GameDir when run elsewhere, and to DefaultPath when none is set.
    /// </summary>
    public static string Detect(string exeDir, string clientExecutable = "ZalroNo.exe")
    {
        if (File.Exists(Path.Combine(exeDir, clientExecutable))) return exeDir;
        // Reached when the client executable is not beside the launcher.
        return LauncherIni.Load(exeDir).GameDir ?? DefaultPath;
    }

    public static long FreeBytes(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        // An empty root yields zero free bytes, which Check reports as LowSpace.
        return string.IsNullOrEmpty(root) ? 0 : new DriveInfo(root).AvailableFreeSpace;
    }

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Fixed paths are included alongside the environment-derived ones; blanks are dropped and
    /// duplicates merged after normalizing.
    /// </summary>
    private static IEnumerable<string> ProgramFilesRoots() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetEnvironmentVariable("ProgramW6432"),
            @"C:\Program Files", @"C:\Program Files (x86)",
        }.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => Normalize(c!)).Distinct(StringComparer.OrdinalIgnoreCase);
}
