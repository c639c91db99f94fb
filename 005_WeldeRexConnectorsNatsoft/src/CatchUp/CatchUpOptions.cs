using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.CatchUp;

/// <summary>Everything the catch-up needs beyond the record stream.</summary>
public sealed record CatchUpOptions
{
	/// <summary>In timed mode, how long after joining the decision is taken.</summary>
	public TimeSpan DecideAfter { get; init; }

	/// <summary>How long the copy waits from joining before acting at all.</summary>
	public TimeSpan LagWait { get; init; }

	/// <summary>How often the copy wakes to look at the lag between the head and what it has read.</summary>
	public TimeSpan LagPoll { get; init; }

	/// <summary>Gives up on a lag that has not cleared by then, rather than waiting forever.</summary>
	public TimeSpan Deadline { get; init; }

	/// <summary>How many events may queue between the socket reader and the copy.</summary>
	public int BatchEvents { get; init; }

	/// <summary>Whether the copy runs inline rather than on its own.</summary>
	public bool Inline { get; init; }

	/// <summary>
	/// Replaying a recording decides on events rather than a timer, copies inline and does not wait
	/// before acting; every other setting keeps the constructor default.
	/// </summary>
	public static CatchUpOptions ForRecordingReplay => CatchUpOptions.forRecordingReplay;

	private static readonly CatchUpOptions forRecordingReplay = new CatchUpOptions
	{
		TimedDecision = false,
		Inline = true,
		LagWait = TimeSpan.Zero
	};

	/// <summary>Whether the decision is taken after a fixed wait before joining, rather than waiting and deciding on events.</summary>
	public bool TimedDecision { get; init; }

	/// <summary>In timed mode, how many events count as decidable before the timer fires, so a startup burst decides early.</summary>
	public int DecideAfterEvents { get; init; }

	/// <summary>How many sequence mismatches are tolerated.</summary>
	public int SeqMismatchCount { get; init; }

	/// <summary>How far, in seconds, the time of day may differ on a sequence mismatch.</summary>
	public double SeqMismatchTodSeconds { get; init; }

	/// <summary>
	/// Defaults decide 3 s after joining, or earlier once 1000 events arrive. They poll the lag
	/// every 100 ms, give up after 10 s and queue at most 2000 events.
	/// </summary>
	public CatchUpOptions()
	{
		DecideAfter = TimeSpan.FromSeconds(3);
		TimedDecision = true;
		DecideAfterEvents = 1000;
		LagWait = TimeSpan.FromSeconds(3);
		LagPoll = TimeSpan.FromMilliseconds(100);
		Deadline = TimeSpan.FromSeconds(10);
		BatchEvents = 2000;
		SeqMismatchCount = 20;
		SeqMismatchTodSeconds = 60d;
	}
}
