namespace ObvaVia.Core;

/// <summary>What the primary button does when clicked; LauncherFlow.Decide picks one at rest.</summary>
internal enum PrimaryAction
{
    Play,
    DownloadFull,
    Update,
    UpdateLauncher,
    Retry,
    Maintenance,
}
