namespace RaceCommentary;

using System;
using System.Collections.Generic;

/// <summary>
/// Admission logic for spotter utterances: stale drop, safety preemption, queue.
/// Pure state, no clock or speech dependencies.
/// </summary>
internal sealed class UtteranceQueue
{
    public static readonly TimeSpan staleAfter = TimeSpan.FromSeconds(3);

    // Depth cap 6, drop-oldest: advice older than that is no longer current.
    public const int MaxWaiting = 6;

    private readonly List<Utterance> waiting = new();

    /// <summary>The utterance being spoken now; null when idle.</summary>
    public Utterance? Current { get; private set; }

    public IReadOnlyList<Utterance> Waiting
    {
        get
        {
            return waiting;
        }
    }

    /// <summary>
    /// Decide what to do with one utterance given the current state (mutates).
    /// Stale non-safety drops on arrival. An idle gate claims the slot here;
    /// safety takes the slot over; everything else waits.
    /// </summary>
    public SpotterDecision Enqueue(Utterance u, DateTime now)
    {
        // A safety line is never dropped for age, however old; the check is strict, so a line
        // exactly three seconds old is still admitted.
        if ((now - u.Utc) > staleAfter && !u.Safety)
        {
            return SpotterDecision.Drop;
        }

        // An idle gate claims the slot at once, so nothing waits while the speaker is free.
        if (Current == null)
        {
            Current = u;

            return SpotterDecision.Speak;
        }

        // Preemption replaces Current without touching the queue, so lines already waiting still
        // follow the safety call.
        if (u.Safety)
        {
            Current = u;

            return SpotterDecision.Preempt;
        }

        // A re-sent id replaces its earlier queued copy instead of occupying two places.
        waiting.RemoveAll(w => w.Id == u.Id);

        if (waiting.Count >= MaxWaiting)
        {
            // Drop the oldest.
            waiting.RemoveAt(0);
        }

        waiting.Add(u);

        return SpotterDecision.Queue;
    }

    /// <summary>
    /// Engine finished the current utterance; claim the next still-fresh one.
    /// Null when drained.
    /// </summary>
    public Utterance? TakeNext(DateTime now)
    {
        // The slot is cleared before the search, so a drained queue leaves the gate idle.
        Current = null;

        while (waiting.Count > 0)
        {
            Utterance next = waiting[0];

            waiting.RemoveAt(0);

            // Staleness is checked again at dequeue time, because a line can age past the limit
            // while it waits.
            if ((now - next.Utc) <= staleAfter)
            {
                Current = next;

                return next;
            }
        }

        return null;
    }

    public enum SpotterDecision
    {
        Speak, // free gate: start now
        Preempt, // safety: abandon current playback, start now
        Queue, // busy: wait
        Drop, // stale non-safety
    }
}
