using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WeldeRex.Contracts.State
{
    /// <summary>
    /// One overall and in-class championship row for a driver, serialized with short camelCase
    /// names. Nullable points and position fields may be left unset and then come through as null.
    /// </summary>
    public sealed record PointsDriverView
    {
        /// <summary>
        /// Overall championship position, 1-based. Pos 3 with PosBefore 5 gives DeltaPos 2, a gain
        /// of two places.
        /// </summary>
        [JsonPropertyName("pos")]                public int Pos { get; init; }
        /// <summary>
        /// Null when there is no earlier position to compare with, and then DeltaPos can't be
        /// worked out either.
        /// </summary>
        [JsonPropertyName("posBefore")]          public int? PosBefore { get; init; }
        /// <summary>PosBefore - Pos, this round's overall position change (positive = gained).</summary>
        [JsonPropertyName("deltaPos")]           public int? DeltaPos { get; init; }
        /// <summary>
        /// The required modifier makes each object initializer set these, so the empty-string
        /// default applies only when a serializer skips that check.
        /// </summary>
        [JsonPropertyName("driver")]             public required string Driver { get; init; } = "";
        [JsonPropertyName("code")]               public required string Code { get; init; } = "";
        [JsonPropertyName("class")]              public required string Class { get; init; } = "";
        /// <summary>
        /// Ranks only among drivers of the same Class, so it can be 1 while Pos is far larger.
        /// </summary>
        [JsonPropertyName("classPos")]           public int ClassPos { get; init; }
        [JsonPropertyName("classPosBefore")]     public int? ClassPosBefore { get; init; }
        /// <summary>ClassPosBefore - ClassPos, this round's position change within
        /// just this driver's title class.</summary>
        [JsonPropertyName("classDeltaPos")]      public int? ClassDeltaPos { get; init; }
        /// <summary>Points gap, within just this driver's own title class, to the
        /// driver directly ahead of them in that class's championship table (ClassPos-1).
        /// Null for that class's own leader.</summary>
        [JsonPropertyName("classGapAhead")]      public int? ClassGapAhead { get; init; }
        /// <summary>Points gap, within just this driver's own title class, to the
        /// driver directly behind them. Null for that class's last-placed driver.</summary>
        [JsonPropertyName("classGapBehind")]     public int? ClassGapBehind { get; init; }
        /// <summary>
        /// Defaults to an empty list rather than null, so readers can enumerate it without a null
        /// check.
        /// </summary>
        [JsonPropertyName("cars")]               public required IReadOnlyList<string> Cars { get; init; } = Array.Empty<string>();
        /// <summary>Points scored in every other round of the championship.</summary>
        [JsonPropertyName("otherRounds")]        public int? OtherRounds { get; init; }
        /// <summary>
        /// Kept apart from the round totals so a deduction stays visible on its own.
        /// </summary>
        [JsonPropertyName("penalty")]            public int? Penalty { get; init; }
        /// <summary>Points already secured earlier in the currently loaded meeting.</summary>
        [JsonPropertyName("meeting")]            public int? Meeting { get; init; }
        /// <summary>
        /// Running total while the race is Live, set beside Total, which holds the pre-race
        /// reference until the result is Official.
        /// </summary>
        [JsonPropertyName("liveTotal")]          public int? LiveTotal { get; init; }
        /// <summary>Championship total including the loaded round once the loaded
        /// race is Official; remains the pre-race reference while Live.</summary>
        [JsonPropertyName("total")]              public int? Total { get; init; }
        /// <summary>Points scored in the loaded round.</summary>
        [JsonPropertyName("thisRace")]           public int? ThisRace { get; init; }
    }

    /// <summary>
    /// Team-title counterpart of PointsDriverView, with the same field names and nullability, so
    /// both tables can share rendering logic.
    /// </summary>
    public sealed record PointsTeamView
    {
        [JsonPropertyName("pos")]                public int Pos { get; init; }
        [JsonPropertyName("posBefore")]          public int? PosBefore { get; init; }
        /// <summary>See <see cref="PointsDriverView.DeltaPos"/>.</summary>
        [JsonPropertyName("deltaPos")]           public int? DeltaPos { get; init; }
        /// <summary>
        /// Identifies the team, while Name is the display label.
        /// </summary>
        [JsonPropertyName("teamCode")]           public required string TeamCode { get; init; } = "";
        [JsonPropertyName("name")]               public required string Name { get; init; } = "";
        [JsonPropertyName("class")]              public required string Class { get; init; } = "";
        [JsonPropertyName("classPos")]           public int ClassPos { get; init; }
        [JsonPropertyName("classPosBefore")]     public int? ClassPosBefore { get; init; }
        /// <summary>See <see cref="PointsDriverView.ClassDeltaPos"/>.</summary>
        [JsonPropertyName("classDeltaPos")]      public int? ClassDeltaPos { get; init; }
        /// <summary>Points gap, within just this team's own class, to the team
        /// directly ahead of them (ClassPos-1). Null for that
        /// class's own leader.</summary>
        [JsonPropertyName("classGapAhead")]      public int? ClassGapAhead { get; init; }
        /// <summary>Points gap, within just this team's own class, to the team
        /// directly behind them. Null for that class's last team.</summary>
        [JsonPropertyName("classGapBehind")]     public int? ClassGapBehind { get; init; }
        /// <summary>
        /// An empty list, not null, when the team has no cars listed.
        /// </summary>
        [JsonPropertyName("cars")]               public required IReadOnlyList<string> Cars { get; init; } = Array.Empty<string>();
        /// <summary>See <see cref="PointsDriverView.OtherRounds"/>.</summary>
        [JsonPropertyName("otherRounds")]        public int? OtherRounds { get; init; }
        [JsonPropertyName("penalty")]            public int? Penalty { get; init; }
        /// <summary>Points already secured earlier in the currently loaded meeting.</summary>
        [JsonPropertyName("meeting")]            public int? Meeting { get; init; }
        /// <summary>Team-title analogue of
        /// <see cref="PointsDriverView.LiveTotal"/>.</summary>
        [JsonPropertyName("liveTotal")]          public int? LiveTotal { get; init; }
        /// <summary>Championship total including the loaded round once final;
        /// remains the pre-race reference while Live.</summary>
        [JsonPropertyName("total")]              public int? Total { get; init; }
        /// <summary>Points scored in the loaded round — see
        /// <see cref="PointsDriverView.ThisRace"/>.</summary>
        [JsonPropertyName("thisRace")]           public int? ThisRace { get; init; }
    }
}
