using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.CatchUp;

/// <summary>
/// Notices from the events after the header whether a session is already under way: a car with laps
/// done, elapsed clock time, or a clock or flag status seen only while running.
/// </summary>
public sealed class JoinDetector
{
	private static readonly HashSet<string> ValuesSeenWhileUnderWay;

	/// <summary>The first session header seen; nothing else counts until it arrives.</summary>
	public SessionHeader? Header { get; private set; }

	/// <summary>Whether a full leaderboard has been seen since the header.</summary>
	public bool FullLeaderboardSeen { get; private set; }

	/// <summary>Whether a clock or flag state has been seen since the header.</summary>
	public bool StateSeen { get; private set; }

	/// <summary>
	/// Whether the session is known to be at its start: nothing showed it under way, and both a full
	/// leaderboard and a state were seen.
	/// </summary>
	public bool AtStartKnown => UnderWayReason == null && FullLeaderboardSeen && StateSeen;

	/// <summary>What showed the session under way, for the log; null while nothing has.</summary>
	public string? UnderWayReason { get; private set; }

	public bool UnderWay => UnderWayReason != null;

	/// <summary>Events examined since the header.</summary>
	public int EventsSinceHeader { get; private set; }

	public void Observe(TimingEvent e)
	{
		// Events before the first header are dropped, including clock and flag states.
		if (Header == null)
		{
			if (e is SessionHeader val)
			{
				Header = val;
			}
			return;
		}
		// Every event after the header is counted, including those that arrive after the session
		// is found under way.
		EventsSinceHeader++;
		// The first reason found is kept. After it, only the full-leaderboard flag still changes.
		if (UnderWayReason != null)
		{
			if (e is ClassificationUpdated { Full: true })
			{
				FullLeaderboardSeen = true;
			}
			return;
		}
		switch (e)
		{
		case ClockUpdated clockUpdated:
		{
			StateSeen = true;
			int? elapsed = clockUpdated.Elapsed;
			// A null or zero elapsed time is not evidence that the session is under way.
			if (elapsed.HasValue && elapsed.GetValueOrDefault() > 0)
			{
				UnderWayReason = $"clock elapsed {clockUpdated.Elapsed} s";
			}
			else if (ValuesSeenWhileUnderWay.Contains(clockUpdated.Status))
			{
				UnderWayReason = "clock status " + clockUpdated.Status;
			}
			break;
		}
		case FlagChanged flagChanged:
			StateSeen = true;
			if (ValuesSeenWhileUnderWay.Contains(flagChanged.Status))
			{
				UnderWayReason = "flag " + flagChanged.Status;
			}
			break;
		case ClassificationUpdated classificationUpdated:
		{
			foreach (ClassificationRow row in classificationUpdated.Rows)
			{
				// A car's lap count is the larger of LastLap and FastLap, so one lap in either
				// field counts. The break leaves only the row loop, so a full update still sets
				// the flag.
				int laps = Math.Max(row.LastLap ?? 0, row.FastLap ?? 0);
				if (laps > 0)
				{
					UnderWayReason = $"a car has done {laps} lap{((laps == 1) ? "" : "s")}";
					break;
				}
			}
			if (classificationUpdated.Full)
			{
				FullLeaderboardSeen = true;
			}
			break;
		}
		}
	}

	static JoinDetector()
	{
		// Matching ignores case, so "green" and "GREEN" both count.
		JoinDetector.ValuesSeenWhileUnderWay = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"Green", "Yellow", "Red", "Checkered", "Chequered", "Ended", "End", "Finished"
		};
	}
}
