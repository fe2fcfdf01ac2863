namespace ObvaVia.Core;

/// <summary>
/// What start-up hands the window: where the exe runs, its settings, the demo fixture if any, and
/// the callback that drops the single-instance lock before a new copy starts.
/// </summary>
internal sealed record LaunchContext(
    string ExePath,
    string ExeDir,
    PatcherSettings Settings,
    LauncherIni Ini,
    string? Demo,
    Action ReleaseInstance);
