using ObvaVia.Core;

namespace ObvaVia.ViewModels;

/// <summary>
/// The UI's single source of truth. Every render pass stamps a fresh
/// Snapshot -- never mutate a Snapshot in place.
/// </summary>
internal sealed record Snapshot(Stage Stage)
{
	/// <summary>
	/// Defaults to Play so a bare Snapshot(stage) reads as ready to launch.
	/// </summary>
	public PrimaryAction Action { get; init; } = PrimaryAction.Play;
	/// <summary>
	/// Fixtures store a fraction, e.g. 0.715 for 71.5%.
	/// </summary>
	public double Progress { get; init; }
	public string Detail { get; init; } = string.Empty;
	public long BytesPerSecond { get; init; }
	/// <summary>
	/// Null here, in Error and in MaintenanceLeft means no value to show.
	/// </summary>
	public TimeSpan? Eta { get; init; }
	public string? Error { get; init; }
	/// <summary>Rule id of the focused Help row, or the "general" body.</summary>
	public string HelpKey { get; init; } = "general";
	public TimeSpan? MaintenanceLeft { get; init; }
	public bool Verified { get; init; }
}
