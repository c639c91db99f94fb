using System.Collections.Generic;

namespace WeldeRex.Tracks;

/// <summary>
/// Pit/T37 parameters read from a track record file's <c>### Figures</c>
/// block, plus its per-loop distances when present (contract set by
/// <c>Docs/design/design.md</c> §7.4). Every value is optional;
/// <see cref="Loops"/> defaults to empty.
/// </summary>
public sealed record FileFigures
{
    /// <summary>
    /// One lap of the circuit, metres.
    /// </summary>
    public double? LapLength { get; init; }

    /// <summary>
    /// Distance from lap start to the pit-entry line, metres.
    /// </summary>
    public double? PitEntry { get; init; }

    /// <summary>
    /// Distance from lap start to the pit line, metres.
    /// </summary>
    public double? PitLine { get; init; }

    /// <summary>
    /// Distance from lap start to the pit-exit line, metres.
    /// </summary>
    public double? PitExit { get; init; }

    /// <summary>
    /// Pit-lane length, metres.
    /// </summary>
    public double? PitLength { get; init; }

    /// <summary>
    /// Pit-lane speed limit, metres per second.
    /// </summary>
    public double? PitSpeed { get; init; }

    /// <summary>
    /// The measured pit speed used for T37, metres per second.
    /// </summary>
    public double? PitSpeedMeasured { get; init; }

    /// <summary>
    /// Per-loop distances, in file order; empty when the block carries no
    /// <c>Loop=</c> lines.
    /// </summary>
    public IReadOnlyList<FileFigureLoop> Loops { get; init; } = [];

    /// <summary>
    /// Whether learned values overlay these figures.
    /// </summary>
    public bool Learned { get; init; }

    /// <summary>
    /// Learn-tier provenance for the pit fields (<see cref="PitEntry"/>
    /// …<see cref="PitSpeedMeasured"/>): whether they came from the
    /// learn table rather than the file record, so the UI can mark them
    /// (design.md §15.9). Distinct from <see cref="Learned"/>.
    /// </summary>
    public bool PitLearned { get; init; }
}

/// <summary>
/// One numbered loop distance (design.md §7.4's named per-loop
/// construct): <c>Loop = &lt;id&gt;; Type = &lt;type&gt;; Distance =
/// &lt;metres&gt;</c>. <paramref name="Type"/> is kept as written
/// (e.g. <c>pit entry</c>, <c>pit</c>, <c>pit exit</c>).
/// </summary>
public sealed record FileFigureLoop(int Id, string Type, double? Distance);
