namespace WeldeRex.Connectors.Sims.Readers;

/// <summary>Per-session timing sample (RealtimeUpdate).</summary>
public sealed record AccRealtime(
    int EventIndex, int SessionIndex, int SessionType, int Phase, double SessionTime,
    double SessionEndTime, int FocusedCar, bool Replay, double TimeOfDay, int AmbientTemp,
    int TrackTemp, AccLap BestSessionLap);

/// <summary>Track data (TrackData).</summary>
public sealed record AccTrackData(string Name, int Id, int Metres);

/// <summary>Broadcasting event (BroadcastingEvent).</summary>
public sealed record AccEvent(int Type, string Message, int TimeMs, int CarId);
