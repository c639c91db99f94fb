/*
 * Immutable result pairing a success flag and error text with a track map view, its version string
 * and change strings.
 */
using System.Collections.Generic;

namespace WeldeRex.Tracks;

public sealed record CalibrationOutcome(
    bool Ok,
    string Error,
    WeldeRex.Contracts.State.TrackMapView Map,
    string MapVersion,
    IReadOnlyList<string> Changes);
