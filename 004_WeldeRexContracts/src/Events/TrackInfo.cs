/*
 * Immutable track description records: a TrackInfo holds scalar settings plus lists of TrackLoop
 * and TrackLimitLoop entries and up to three PitLine records, all set through object initializers
 * or deserialization and fixed afterwards. Strings default to empty and lists to empty arrays, so
 * readers can iterate or compare without null checks, while nullable numbers keep a missing value
 * apart from zero.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.Events
{
    /// <summary>
    /// Track definition.
    /// </summary>
    public sealed record TrackInfo
    {
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public double? LengthKm { get; init; }
        public int? MinLapSecs { get; init; }
        public string PitSpeed { get; init; } = "";
        public int? PitLengthMetres { get; init; }
        public int? DriveThruSecs { get; init; }
        public int? PosInt1 { get; init; }
        public int? PosInt2 { get; init; }
        public int? SafetyCarPitExitLoop { get; init; }
        public int? SafetyCarPitEntryLoop { get; init; }

        public string PolePos { get; init; } = "";

        /// <summary>
        /// Record equality compares this list by reference, so two TrackInfo values with identical
        /// loop contents but separate list instances are not equal.
        /// </summary>
        public IReadOnlyList<TrackLoop> Loops { get; init; } = Array.Empty<TrackLoop>();

        /// <summary>
        /// Each pit line stays null when it is not supplied, so callers must check before reading
        /// it.
        /// </summary>
        public PitLine? PitMain { get; init; }

        public PitLine? PitEntry { get; init; }

        public PitLine? PitExit { get; init; }

        /// <summary>
        /// CurbHops and ShortCuts share the TrackLimitLoop shape, so the list an entry sits in, not
        /// the entry itself, tells which kind of loop it is.
        /// </summary>
        public IReadOnlyList<TrackLimitLoop> CurbHops { get; init; } =
            Array.Empty<TrackLimitLoop>();

        public IReadOnlyList<TrackLimitLoop> ShortCuts { get; init; } =
            Array.Empty<TrackLimitLoop>();
    }


    /// <summary>
    /// A loop used for track-limit detection.
    /// </summary>
    public sealed record TrackLimitLoop
    {
        public int Id { get; init; }            
        public string Description { get; init; } = "";
    }



    /// <summary>
    /// A timing loop on the track.
    /// </summary>
    public sealed record TrackLoop
    {
        public int Id { get; init; }            
        public string Type { get; init; } = "";

        public string PassType { get; init; } = "";
        public int? FromMainMetres { get; init; }

        public string LimitType { get; init; } = "";      
        public string LimitDescription { get; init; } = "";
    }

    /// <summary>
    /// A pit-lane line.
    /// </summary>
    public sealed record PitLine
    {
        public string PassType { get; init; } = "";
        public int? FromMainMetres { get; init; }
        public int? LapMetres { get; init; }
        public string Reading { get; init; } = "";
    }
}
