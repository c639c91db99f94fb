namespace WeldeRex.Connectors.IRacing.Overlay;

/// <summary>
/// Ordered store of <see cref="SimFrame"/>s with point-in-time lookup by <c>tod</c>.
/// <para>
/// End-biased: a cursor past the last frame returns the last one, and a cursor before
/// the first frame returns the first one.
/// </para>
/// </summary>
public sealed class SimTimeline
{
    private readonly List<SimFrame> frames = [];
    /// <summary>
    /// Each roster is keyed by the tod of the frame it arrived with. Entries stay in ascending tod
    /// order.
    /// </summary>
    private readonly List<(double tod, SimRoster roster)> rosters = [];

    public int Count => frames.Count;

    public double? FirstTod => frames.Count == 0 ? null : frames[0].Tod;
    public double? LastTod => frames.Count == 0 ? null : frames[^1].Tod;

    /// <summary>Appends in playback order. A frame whose tod lies before the last one
    /// drops the frames and rosters after it.</summary>
    public void Add(SimFrame frame, SimRoster? roster)
    {
        // After one truncation, the last tod is at or below frame.Tod, so the loop body runs at
        // most once. A frame with an equal tod is appended without truncating anything.
        while (frames.Count > 0 && frame.Tod < frames[^1].Tod)
        {
            // Frames at tods 1, 2, 3 plus a new frame at 2.5 give keep = 1, so the frame at 3 is
            // removed. A tod before every frame gives keep = -1, and all frames are removed.
            int keep = IndexOf(frame.Tod);
            frames.RemoveRange(keep + 1, frames.Count - keep - 1);
            // Rosters at exactly frame.Tod are kept, matching the frames kept by IndexOf.
            while (rosters.Count > 0 && rosters[^1].tod > frame.Tod)
                rosters.RemoveAt(rosters.Count - 1);
        }

        frames.Add(frame);

        // Relies on the reader returning the same roster instance while its content is unchanged.
        if (roster is not null && (rosters.Count == 0 || !ReferenceEquals(rosters[^1].roster, roster)))
            rosters.Add((frame.Tod, roster));
    }

    /// <summary>The frame current at <paramref name="tod"/> — the last frame at or before
    /// it, first frame before the start, null only when the timeline is empty.</summary>
    public SimFrame? At(double tod)
    {
        if (frames.Count == 0)
            return null;
        int i = IndexOf(tod);
        // Before the first frame IndexOf returns -1, so this clamps to the first frame.
        return frames[Math.Max(0, i)];
    }

    /// <summary>The roster in force at <paramref name="tod"/>; the first roster before
    /// its start, null when none was added.</summary>
    public SimRoster? RosterAt(double tod)
    {
        // Before the first roster's tod, the first roster is returned rather than null.
        SimRoster? r = rosters.Count > 0 ? rosters[0].roster : null;
        foreach ((double t, SimRoster ro) in rosters)
        {
            // Linear scan that stops at the first later entry, which is valid only because rosters
            // are in tod order.
            if (t > tod)
                break;
            r = ro;
        }

        return r;
    }

    /// <summary>Index of the last frame with <c>Tod &lt;= tod</c>, or -1 before the first.</summary>
    private int IndexOf(double tod)
    {
        int lo = 0, hi = frames.Count - 1, ans = -1;
        while (lo <= hi)
        {
            // The unsigned shift keeps the midpoint from overflowing on large indices.
            int mid = (lo + hi) >>> 1;
            if (frames[mid].Tod <= tod)
            {
                ans = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return ans;
    }
}
