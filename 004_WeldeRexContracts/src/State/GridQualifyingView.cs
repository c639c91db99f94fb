/*
 * Immutable record describing a grid's qualifying basis, its string fields defaulting to empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

public sealed record GridQualifyingView
{
    public string Key { get; init; } = "";
    public string Code { get; init; } = "";
    public string Description { get; init; } = "";
    public string Race { get; init; } = "";
    public string Rule { get; init; } = "";
    public string Origin { get; init; } = "";
    /// <summary>
    /// False unless set by an initializer.
    /// </summary>
    public bool Partial { get; init; }
}
