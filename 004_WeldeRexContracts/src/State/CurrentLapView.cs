/*
 * Immutable snapshot of the current lap: number, nullable segment, sector and micro values, start
 * and last-loop data, and in/out-lap flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State;

public sealed record CurrentLapView
{
    public int Lap { get; init; }
    public IReadOnlyList<double?> Segs { get; init; } = Array.Empty<double?>();
    /// <summary>
    /// Defaults to three null entries rather than an empty list.
    /// </summary>
    public IReadOnlyList<double?> Sectors { get; init; } = [null, null, null];
    public IReadOnlyList<double?> Micro { get; init; } = Array.Empty<double?>();
    public double Started { get; init; }
    public int LastLoop { get; init; }
    public double LastLoopTod { get; init; }
    public bool InLap { get; init; }
    public bool OutLap { get; init; }
}
