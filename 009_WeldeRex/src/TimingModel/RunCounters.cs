using System.Collections.Generic;

namespace TimingModel;

/// <summary>
/// Counts of override commands by outcome, with a bounded list of notes.
/// </summary>
internal sealed class RunCounters
{
    public long Set { get; set; }

    public long Confirmed { get; set; }

    public long Differed { get; set; }

    public long Retracted { get; set; }

    public long Dropped { get; set; }

    /// <summary>
    /// Exposed as a mutable List, so adding through it directly bypasses the 50-note cap.
    /// </summary>
    public List<string> Notes { get; } = new List<string>();

    /// <summary>
    /// Adds a note while fewer than 50 are kept.
    /// </summary>
    public void AddNote(string note)
    {
        // Fixed cap of 50 notes; later notes are dropped without error, while the counters keep
        // counting every command.
        if (Notes.Count < 50)
        {
            Notes.Add(note);
        }
    }
}
