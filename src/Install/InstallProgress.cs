/*
 * Immutable progress snapshot: bytes done, manifest total bytes, and the phase label.
 */
namespace ObvaVia.Install;

internal sealed record InstallProgress(long Done, long Total, string Phase);
