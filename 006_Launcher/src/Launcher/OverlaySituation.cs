using System.Collections.Generic;

namespace Launcher;

/// <summary>One snapshot of the drive situation, evaluated per widget via <see cref="Matches(string)"/>
/// against its <c>ShowWhen</c> key (see <see cref="SituationNames"/>). Pure data.</summary>
internal sealed record OverlaySituation(bool OnTrack, bool InGarage, bool SimReplay, bool Replay,
    bool Race = false, bool FlagOut = false)
{
    /// <summary>Whether a widget with the given <c>ShowWhen</c> key should be visible; unknown keys are always visible.</summary>
    public bool Matches(string key) => key switch
    {
        "in_car" => InCar,
        "in_garage" => InGarage && !SimReplay,
        "replay" => SimReplay || Replay,
        "race" => InCar && Race,
        "not_race" => InCar && !Race,
        "flag" => InCar && FlagOut,
        _ => true,
    };

    /// <summary>in_car = (on_track && !in_garage) || sim_replay || (replay && !in_garage).</summary>
    private bool InCar => (OnTrack && !InGarage) || SimReplay || (Replay && !InGarage);

    /// <summary>
    /// "always" has no arm in Matches and falls to the default, so it is visible in every
    /// situation. Any name added here without its own arm there would behave the same way.
    /// </summary>
    public static readonly IReadOnlyList<string> SituationNames =
        ["always", "in_car", "in_garage", "replay", "race", "not_race", "flag"];
}
