/*
 * Holds one row of classification data as an immutable record. Its values can be set only through
 * object initializers or with-expressions. Nearly every member is nullable, so a value an
 * initializer leaves out stays null instead of taking a default.
 */
using System;
using System.Collections.Generic;

namespace WeldeRex.Contracts.Events;

/// <summary>
/// As a record it compares by value, but the dictionary and list members compare by reference, so
/// two rows built with separate but equal collections are not equal.
/// </summary>
public sealed record ClassificationRow
{
    /// <summary>
    /// Defaults to an empty string, so it is never null unless an initializer sets it to null.
    /// </summary>
    public string CompId { get; init; } = "";
    public string DriverId { get; init; }
    public int? Line { get; init; }
    public int? LiveLine { get; init; }
    public int? Pos { get; init; }
    public int? LivePos { get; init; }
    public string? PosStatus { get; init; }
    public int? LastLap { get; init; }
    public double? LastTime { get; init; }
    public bool? LastInvalid { get; init; }
    public double? LastTod { get; init; }
    public double? LastSec1Time { get; init; }
    public double? LastSec2Time { get; init; }
    public double? LastSec3Time { get; init; }
    public double? LastInt1Time { get; init; }
    public double? LastInt2Time { get; init; }
    public string? LastLine { get; init; }
    public bool? LastPit { get; init; }
    public bool? OutLap { get; init; }
    public double? RaceTime { get; init; }
    public int? FastLap { get; init; }
    public double? FastTime { get; init; }
    public double? FastTod { get; init; }
    public double? FastSec1Time { get; init; }
    public double? FastSec2Time { get; init; }
    public double? FastSec3Time { get; init; }
    public int? GapLeadLaps { get; init; }
    public double? GapLeadTime { get; init; }
    public int? GapNextLaps { get; init; }
    public double? GapNextTime { get; init; }
    public int? PitStops { get; init; }
    public double? PitStopTime { get; init; }
    public string? PitLaneFlag { get; init; }
    public double? PitLaneIn { get; init; }
    public double? PitLaneTime { get; init; }
    public int? LapsLastPit { get; init; }
    public int? LapsDriverChange { get; init; }
    public int? LapsDriver { get; init; }
    public int? SpeedTrap { get; init; }
    public bool? ShortCut { get; init; }
    public int? ShortCutCount { get; init; }
    public bool? CurbHop { get; init; }
    public int? CurbHopCount { get; init; }
    /// <summary>
    /// Maps integer keys to integer counts and stays null when not set, unlike Unknown, so readers
    /// must check it before a lookup.
    /// </summary>
    public IReadOnlyDictionary<int, int>? CurbHopsByLoop { get; init; }
    public IReadOnlyDictionary<int, int>? ShortCutsByLoop { get; init; }
    public string? LastPosLine { get; init; }
    public string? Info { get; init; }
    public int? InfoLaps { get; init; }
    public double? PenaltySecondsNotApplied { get; init; }
    public string? Tyre { get; init; }
    public string? TyreType { get; init; }
    public int? PointsMeeting { get; init; }
    public int? LivePointsMeeting { get; init; }
    /// <summary>
    /// Defaults to a shared empty array, so enumerating it needs no null check unless an
    /// initializer assigns null explicitly.
    /// </summary>
    public IReadOnlyList<string> Unknown { get; init; } = Array.Empty<string>();
}
