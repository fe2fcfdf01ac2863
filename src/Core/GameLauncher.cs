using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace ObvaVia.Core;

internal sealed record PlayResult(bool Started, string Message);

internal static class GameLauncher
{
    // Windows error codes surfaced when the OS blocks or cancels an elevation prompt.
    private const int ErrorCancelled = 1223;
    private const int ErrorElevationRequired = 740;

    /// <summary>The process to start for the configured client build. Pure, so it can be unit-tested.</summary>
    public static ProcessStartInfo StartInfo(string clientDir, string executable, string arguments) =>
        new(Path.Combine(clientDir, executable), arguments) { WorkingDirectory = clientDir, UseShellExecute = true };

    /// <summary>
    /// The real start disposes the Process handle at once; the launcher does not track or wait for
    /// the game.
    /// </summary>
    public static PlayResult Play(PatcherSettings settings, string clientDir) =>
        Play(clientDir, settings.ClientExecutable, settings.ClientArguments, psi => Process.Start(psi)?.Dispose());

    /// <param name="start">
    /// Injection point for the actual process creation.
    /// </param>
    public static PlayResult Play(string clientDir, string executable, string arguments,
        Action<ProcessStartInfo> start)
    {
        var psi = StartInfo(clientDir, executable, arguments);
        // Checked before starting so a missing client gets a Repair hint instead of a raw Win32
        // message.
        if (!File.Exists(psi.FileName))
            return new PlayResult(false, $"{executable} was not found in {clientDir}. Run Repair to restore it.");
        // Any exception from start, not only Win32Exception, is turned into a failed result, so
        // Play never throws from the start call.
        try { start(psi); return new PlayResult(true, string.Empty); }
        catch (Exception ex) { return new PlayResult(false, FailureMessage(ex, executable)); }
    }

    /// <summary>
    /// Only 740 and 1223 get the prompt advice; every other error shows its own message, e.g.
    /// "Could not start X: Access is denied."
    /// </summary>
    public static string FailureMessage(Exception ex, string executable) => ex is Win32Exception { NativeErrorCode: ErrorElevationRequired or ErrorCancelled }
        ? $"Launch of {executable} was cancelled or blocked by Windows.\r\n\r\nIf there was a UAC, SmartScreen, Defender, or security prompt, allow the file first and try again."
        : $"Could not start {executable}: {ex.Message}";
}
