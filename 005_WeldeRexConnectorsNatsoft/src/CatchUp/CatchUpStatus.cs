using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.CatchUp;

/// <summary>What the catch-up did.</summary>
public sealed record CatchUpStatus
{
	/// <summary>The seed came from a recording of this session.</summary>
	public const string DisplayRecording = "display_recording";

	/// <summary>The seed came from a leaderboard instead.</summary>
	public const string LeaderboardSeed = "leaderboard_seed";

	/// <summary>No source seeded the session.</summary>
	public const string None = "none";

	/// <summary>Which source seeded the session: one of the constants above.</summary>
	public string Source { get; init; }

	/// <summary>The recording the seed was read from, if any.</summary>
	public string? File { get; init; }

	/// <summary>How many records the seed replayed.</summary>
	public long Records { get; init; }

	/// <summary>Why the catch-up did what it did, or what it gave up on.</summary>
	public string Note { get; init; }

	/// <summary>
	/// Defaults describe a catch-up that seeded nothing: Source is None and Note is empty rather
	/// than null.
	/// </summary>
	public CatchUpStatus()
	{
		Source = CatchUpStatus.None;
		Note = "";
	}
}
