/*
 * Immutable view of a session grid: slot list, a separate list of entries not on the grid, and
 * qualifying details.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

public sealed record SessionGridView
{
    public string Source { get; init; } = "";
    /// <summary>
    /// Starts null, unlike the other strings' empty defaults.
    /// </summary>
    public string PoleSide { get; init; } = null!;
    public string Race { get; init; } = "";
    public GridQualifyingView Qualifying { get; init; } = null!;
    public IReadOnlyList<GridSlotView> Slots { get; init; } = Array.Empty<GridSlotView>();
    public IReadOnlyList<GridSlotView> NotOnGrid { get; init; } = Array.Empty<GridSlotView>();
}
