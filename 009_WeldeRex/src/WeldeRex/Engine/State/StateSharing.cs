using System.Diagnostics.CodeAnalysis;

namespace WeldeRex.Engine.State;

/// <summary>
/// An object copier that shares the objects registered in <see cref="sharedObjects"/> and
/// clones every other object of the graph. The accounting is not reset with the table — it
/// accumulates across reloads.
/// </summary>
public sealed class StateSharing
{
    /// <summary>
    /// Null means no table is registered; Clear sets it back to null but leaves the Created, Reused
    /// and per-type counts as they are.
    /// </summary>
    internal Dictionary<object, object>? sharedObjects;

    /// <summary>
    /// The number of object occurrences encountered that the framework added to a
    /// registered table — a registered object appearing more than once contributes once
    /// per occurrence.
    /// </summary>
    public long Created { get; internal set; }

    /// <summary>
    /// The number of occurrences answered from a registered table — the objects taken over
    /// rather than copied.
    /// </summary>
    public long Reused { get; internal set; }

    /// <summary>
    /// The copied occurrences per type, as (created, reused).
    /// </summary>
    public Dictionary<string, (long Created, long Reused)> CreatedByType { get; set; }

    /// <summary>
    /// Whether registered <see cref="SegmentRegistrationList{TSegment}"/> instances are
    /// different from the registered object — normative for recording the version and fork
    /// states (only the version graph sets it; see the design notes, decision 2).
    /// </summary>
    public bool SegmentLists { get; set; }

    /// <summary>
    /// Removes the registered table.
    /// </summary>
    public void Clear()
    {
        // Only the table is dropped; the counters keep adding up across reloads, so consumers must
        // read differences rather than absolute values.
        sharedObjects = null;
    }
}

/// <summary>
/// Thrown when copying graph state the implementation cannot reconstruct through
/// serialization. Serialization cannot reconstruct arbitrary non-public runtime identity;
/// remember such objects under a portable id or clear the graph.
/// </summary>
public sealed class StateCopyException : NotSupportedException
{
    /// <summary>
    /// Derives from NotSupportedException, so existing handlers for that type also catch copy
    /// failures.
    /// </summary>
    public StateCopyException(string message) : base(message)
    {
    }
}

/// <param name="Path">The runtime breadcrumb: container types, member names and indices.</param>
/// <param name="Type">The type of the item or member at that location.</param>
/// <param name="Kind">
/// <c>NotSerializable</c> (the type declares no serialization support),
/// <c>Unsupported</c> (serialization calls the type wrong), <c>Cycle</c>,
/// <c>NonPublicConstructor</c>, <c>DeserializationFailed</c>, or
/// <c>Unknown:&lt;ExceptionType&gt;</c>.
/// </param>
public sealed record StateCopyAuditEntry(string Path, Type Type, string Kind, string Problem);
