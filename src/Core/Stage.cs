namespace ObvaVia.Core;

/// <summary>The mode a snapshot is in, so the screen reads what the engine is doing instead of guessing.</summary>
internal enum Stage
{
    Loading,
    Idle,
    Checking,
    Downloading,
    Patching,
    Failed,
}
