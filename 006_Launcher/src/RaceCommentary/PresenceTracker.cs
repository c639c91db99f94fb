namespace RaceCommentary;

/// <summary>Remembers the last list of entries and tracks whether a given entry is present.</summary>
internal sealed class PresenceTracker
{
    /// <summary>
    /// Rebuilt on each pick or reset; entries compare through ButtonRef's own equality, so
    /// duplicates in a list collapse to one.
    /// </summary>
    private HashSet<ButtonRef> active = [];

    /// <summary>True if the last updated entry was set and present.</summary>
    public bool Held { get; private set; }

    /// <summary>Returns the first entry that was not in the previous list, then remembers this list.</summary>
    public ButtonRef? PickFirstUnseen(IReadOnlyList<ButtonRef> bindings)
    {
        // Runs against the previous set before it is replaced, so an entry counts as unseen only
        // relative to the last list.
        var result = bindings.FirstOrDefault(IsActive);
        HashSet<ButtonRef> set = [];
        foreach (var binding in bindings)
        {
            set.Add(binding);
        }
        active = set;
        // An unset default from an empty or fully seen list yields null.
        return result.IsSet ? result : null;
    }

    /// <summary>Remembers the given list as seen.</summary>
    public void ResetSeen(IReadOnlyList<ButtonRef> bindings)
    {
        HashSet<ButtonRef> set = [];
        foreach (var binding in bindings)
        {
            set.Add(binding);
        }
        active = set;
    }

    /// <summary>Records whether an entry is present; 1 or -1 if the state changed, else 0.</summary>
    public int UpdatePresence(ButtonRef trigger, IReadOnlyList<ButtonRef> bindings)
    {
        var now = trigger.IsSet && bindings.Contains(trigger);
        // Reports only edges: 1 when newly present, -1 when it drops out, 0 while unchanged.
        var change = now == Held ? 0 : now ? 1 : -1;
        Held = now;
        return change;
    }

    private bool IsActive(ButtonRef trigger) => !active.Contains(trigger);
}
