using ObvaVia.Core;

namespace ObvaVia.ViewModels;

/// <summary>
/// --demo NAME: screenshot fixtures. A fixture is a Stage value, never a
/// pixel tweak.
/// </summary>
internal static class Demo
{
	/// <summary>
	/// TryParse accepts only these names; one added here without its own switch arm renders the
	/// ready fixture.
	/// </summary>
	public static readonly string[] Names = ["ready", "download"];

	/// <summary>
	/// The client version a demo pretends to be at.
	/// </summary>
	public const string ClientVersion = "20261115";

	public static string? TryParse(IReadOnlyList<string> args)
	{
		// Stopping at Count - 1 keeps args[a + 1] in range, so a trailing "--demo" with no name
		// yields null. The first valid pair wins.
		for (var a = 0; a < args.Count - 1; a++)
			if (args[a] == "--demo" && Names.Contains(args[a + 1]))
				return args[a + 1];
		return null;
	}

	/// <summary>
	/// Any name but "download", unknown ones included, falls through to the idle, verified fixture.
	/// </summary>
	public static Snapshot Snapshot(string name) => name switch
	{
		"download" => new(Stage.Downloading)
		{
			Action = PrimaryAction.DownloadFull,
			Progress = 0.715,
			BytesPerSecond = 42_300_000,
			Eta = TimeSpan.FromSeconds(72),
			Detail = "vanronew.grf",
		},
		_ => new(Stage.Idle) { Action = PrimaryAction.Play, Verified = true },
	};

	/// <summary>
	/// The baked notices plus a fixture changelog card for the sidebar slot.
	/// Content is screenshot fixture, not a product notice.
	/// </summary>
	public static Notices Notices() => Core.Notices.LoadBaked().WithChangelog(
	[
		new(
			Id: "changelog-demo",
			Kind: "update",
			Date: "2026-11-11",
			Text: new Dictionary<string, NoticeText>
			{
				["en"] = new(
					"PATCH NOTES",
					"Lighter Mission Board Deliveries, Eswoo Rework",
					"Mission Board delivery items weigh 0.1 each, so a full Deliver 1,000 set is only 100 weight."),
			},
			Appearance: new("#0a8cff")),
	]);
}
