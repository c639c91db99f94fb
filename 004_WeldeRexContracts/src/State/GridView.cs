/*
 * Immutable record describing one grid by race, rule and rows, with a partial flag.
 */
namespace WeldeRex.Contracts.State;

public sealed record GridView
{
    public string Race { get; init; } = "";
    public string Rule { get; init; } = "";
    public IReadOnlyList<GridRowView> Rows { get; init; } = [];
    public bool Partial { get; init; }
}
