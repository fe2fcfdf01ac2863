using System.Security.Cryptography;
using System.Text;

namespace ObvaVia.Core;

/// <summary>
/// One running launcher per install folder: a named mutex marks the running copy, and a named event
/// lets a second copy ask it to come forward before the second one exits. Both names derive from
/// the exe folder, so two installs never block each other.
/// </summary>
internal static class SingleInstance
{
    /// <summary>The mutex this copy now owns, or null when another copy holds it.</summary>
    public static Mutex? TryAcquire(string exeDir)
    {
        var mutex = new Mutex(initiallyOwned: true, Name(exeDir, "instance"), out var created);
        if (created) return mutex;
        mutex.Dispose();
        return null;
    }

    /// <summary>Signals the running copy, which restores its window, also from the tray.</summary>
    public static void FocusExisting(string exeDir)
    {
        if (EventWaitHandle.TryOpenExisting(Name(exeDir, "focus"), out var focus))
            using (focus) focus.Set();
    }

    /// <summary>Runs <paramref name="restore"/> each time another copy calls FocusExisting.</summary>
    public static RegisteredWaitHandle OnFocusRequested(string exeDir, Action restore)
    {
        var focus = new EventWaitHandle(false, EventResetMode.AutoReset, Name(exeDir, "focus"));
        return ThreadPool.RegisterWaitForSingleObject(focus, (_, _) => restore(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    private static string Name(string exeDir, string what) =>
        $"Local\\ZalroNo-{what}-{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(exeDir).ToLowerInvariant())))}";
}
