/*
 * Serializes overlay state into UTF-8 JSON messages. Frame writes a small envelope and then only
 * the sections chosen in an OverlayParts flag set. Roster serializes the roster, or a fixed empty
 * object when there is none. ParseParts turns a comma-separated query value into those flags.
 * Private helpers write JSON null for absent values and round floats so payloads stay short.
 */
using System.Buffers;
using System.Text.Json;
using WeldeRex.Connectors.IRacing.Overlay;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Overlays;

public static class OverlayJson
{
    /// <summary>
    /// One overlay message as UTF-8 bytes: the envelope (mode, roster version, whether a frame is present), then
    /// the requested payload parts. Sim values are rounded to a few decimals.
    /// </summary>
    public static byte[] Frame(SimFrame? f, SimRoster? roster, string mode, OverlayParts parts)
    {
        // The buffer starts at 1024 bytes and grows as the writer appends, so large car lists need
        // no pre-sizing.
        var buf = new ArrayBufferWriter<byte>(1024);
        // Disposing the writer at the end of this block flushes it, which is what makes
        // WrittenSpan complete when it is read after the block.
        using (var w = new Utf8JsonWriter(buf, new JsonWriterOptions()))
        {
            w.WriteStartObject();
            w.WriteString("mode", mode);
            // A missing roster reports version 0, the same version Roster(null) emits, so clients
            // see the two as matching.
            w.WriteNumber("roster", roster?.Version ?? 0);
            // Without a frame the message is only mode, roster and frame:false. Flush is called
            // explicitly because the bytes are read before the using block disposes the writer.
            if (f is null) { w.WriteBoolean("frame", false); w.WriteEndObject(); w.Flush(); return buf.WrittenSpan.ToArray(); }
            w.WriteBoolean("frame", true);
            w.WriteNumber("t", Math.Round(f.Tod, 3));
            w.WriteBoolean("on_track", f.OnTrack);
            w.WriteNumber("player", f.PlayerIdx);
            w.WriteNumber("cam", f.CamIdx);
            w.WriteBoolean("metric", f.Metric);
            if (parts.HasFlag(OverlayParts.Session))
            {
                w.WriteStartObject("session");
                w.WriteNumber("num", f.SessionNum);
                w.WriteNumber("state", f.SessionState);
                w.WriteNumber("time", Math.Round(f.SessionTime, 3));
                // Num and Int always emit the key and write null when there is no value, so
                // clients can rely on every session field existing.
                Num(w, "time_remain", f.TimeRemain);
                if (f.LapsRemain is { } lr) w.WriteNumber("laps_remain", lr); else w.WriteNull("laps_remain");
                w.WriteNumber("lap", f.Lap);
                w.WriteNumber("pct", R4(f.LapPct));
                w.WriteNumber("lap_time", R3(f.CurrentLapTime));
                w.WriteBoolean("on_pit", f.OnPitRoad);
                w.WriteBoolean("sim_replay", f.SimReplay);
                w.WriteNumber("flags", f.SessionFlags);
                w.WriteNumber("clr", f.CarLeftRight);
                Num(w, "delta_best", f.DeltaBest);
                Num(w, "delta_sb", f.DeltaSessionBest);
                Num(w, "delta_opt", f.DeltaOptimal);
                // Lap times are rounded only when present, so a missing time stays null rather
                // than becoming 0.
                Num(w, "last_lap", f.LastLapTime is { } ll ? Math.Round(ll, 3) : null);
                Num(w, "best_lap", f.BestLapTime is { } bl ? Math.Round(bl, 3) : null);
                w.WriteNumber("incidents", f.Incidents);
                w.WriteNumber("position", f.Position);
                w.WriteNumber("class_position", f.ClassPosition);
                w.WriteBoolean("pit_limiter", f.PitLimiter);
                w.WriteBoolean("pits_open", f.PitsOpen);
                Num(w, "air_temp", f.AirTemp is { } at ? Math.Round(at, 1) : null);
                Num(w, "track_temp", f.TrackTemp is { } tt ? Math.Round(tt, 1) : null);
                w.WriteNumber("wetness", f.TrackWetness);
                w.WriteNumber("speed", R3(f.Speed));
                w.WriteNumber("lap_dist", Math.Round(f.LapDist, 1));
                w.WriteBoolean("in_pit_stall", f.InPitStall);
                Int(w, "tyre_sets_left", f.TireSetsLeft);
                Int(w, "tyre_sets_used", f.TireSetsUsed);
                Int(w, "fast_repairs", f.FastRepairs);
                // This R3 overload also maps NaN and infinity to null, because Utf8JsonWriter
                // throws when asked to write a non-finite number.
                Num(w, "brake_bias", R3(f.BrakeBias));
                Int(w, "tc", f.TractionControl);
                Int(w, "abs_setting", f.AbsSetting);
                // The weather object is always written inside session, while energy below is left
                // out entirely when the frame has none.
                w.WriteStartObject("weather");
                Num(w, "wind_dir", R3(f.Weather.WindDir));
                Num(w, "wind_vel", R3(f.Weather.WindVel));
                Num(w, "precip", R3(f.Weather.Precipitation));
                Num(w, "humidity", R3(f.Weather.Humidity));
                Int(w, "skies", f.Weather.Skies);
                Num(w, "fog", R3(f.Weather.Fog));
                w.WriteBoolean("declared_wet", f.Weather.DeclaredWet);
                w.WriteEndObject();
                // When f.Energy is null the energy key does not appear at all, so clients must
                // test for the key, not for null.
                if (f.Energy is { } e)
                {
                    w.WriteStartObject("energy");
                    Num(w, "battery", R3(e.Battery));
                    Num(w, "mguk_kw", R3(e.MgukKw));
                    Num(w, "deploy_lap", R3(e.DeployLap));
                    Int(w, "deploy_mode", e.DeployMode);
                    Int(w, "p2p_count", e.P2PCount);
                    w.WriteBoolean("p2p_active", e.P2PActive);
                    Int(w, "drs", e.Drs);
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            if (parts.HasFlag(OverlayParts.Inputs))
            {
                w.WriteStartObject("inputs");
                w.WriteNumber("thr", R3(f.Throttle));
                w.WriteNumber("brk", R3(f.Brake));
                w.WriteNumber("clu", R3(f.Clutch));
                w.WriteNumber("steer", R3(f.Steer));
                w.WriteNumber("steer_max", R3(f.SteerMax));
                w.WriteNumber("gear", f.Gear);
                w.WriteNumber("rpm", Math.Round(f.Rpm));
                w.WriteNumber("speed", R3(f.Speed));
                w.WriteBoolean("abs", f.Abs);
                w.WriteNumber("sl_first", Math.Round(f.ShiftFirstRpm));
                w.WriteNumber("sl_shift", Math.Round(f.ShiftRpm));
                w.WriteNumber("sl_blink", Math.Round(f.ShiftBlinkRpm));
                // The redline comes from the roster's car data, not the frame; it reads 0 when no
                // roster is known.
                w.WriteNumber("redline", Math.Round(roster?.Car.RedLine ?? 0.0));
                // Dividing acceleration in m/s² by standard gravity gives g; for example 19.6133 /
                // 9.80665 = 2.0 g.
                w.WriteNumber("g_lat", Math.Round(f.LatAccel / 9.80665, 3));
                w.WriteNumber("g_lon", Math.Round(f.LongAccel / 9.80665, 3));
                w.WriteEndObject();
            }
            if (parts.HasFlag(OverlayParts.Fuel))
            {
                // Fuel figures are computed from the frame plus roster and serialized with the
                // contract options straight into this same writer, after its property name.
                var fuel = FuelMath.Compute(f, roster);
                w.WritePropertyName("fuel");
                JsonSerializer.Serialize(w, fuel, ContractInfo.Json);
            }
            if (parts.HasFlag(OverlayParts.Cars))
            {
                // Each car is a positional array of twelve values with no keys, so the order
                // written below is the format clients decode by index.
                w.WriteStartArray("cars");
                foreach (var c in f.Cars)
                {
                    w.WriteStartArray();
                    w.WriteNumberValue(c.Idx);
                    w.WriteNumberValue(R5(c.Pct));
                    w.WriteNumberValue(R3(c.Est));
                    w.WriteNumberValue(c.Lap);
                    w.WriteNumberValue(c.Pos);
                    w.WriteNumberValue(c.ClassPos);
                    // The pit flag is written as 1 or 0 so each car row holds only numbers.
                    w.WriteNumberValue(c.OnPit ? 1 : 0);
                    w.WriteNumberValue(c.Surface);
                    w.WriteNumberValue(R3(c.LastLap));
                    w.WriteNumberValue(R3(c.BestLap));
                    w.WriteNumberValue(c.LapsDone);
                    w.WriteNumberValue(c.Tyre);
                    w.WriteEndArray();
                }
                w.WriteEndArray();
            }
            w.WriteEndObject();
        }
        return buf.WrittenSpan.ToArray();
    }

    public static byte[] Roster(SimRoster? roster) =>
        roster is null ? "{\"version\":0,\"cars\":[]}"u8.ToArray() : JsonSerializer.SerializeToUtf8Bytes(roster, ContractInfo.Json);

    private static void Num(Utf8JsonWriter w, string name, double? v)
    { if (v is { } x) w.WriteNumber(name, x); else w.WriteNull(name); }
    private static void Int(Utf8JsonWriter w, string name, int? v)
    { if (v is { } x) w.WriteNumber(name, x); else w.WriteNull(name); }
    private static double R3(float v) => Math.Round(v, 3);
    /// <summary>
    /// Widening a float to double exposes trailing binary digits; rounding to four decimals first
    /// settles them before the final three-decimal round, which uses Math.Round's default to-even
    /// midpoint rule.
    /// </summary>
    private static double? R3(float? v) { if (v is not { } x || float.IsNaN(x) || float.IsInfinity(x)) return null; return Math.Round(Math.Round((double)x, 4), 3); }
    private static double R4(float v) => Math.Round(v, 4);
    private static double R5(float v) => Math.Round(v, 5);

    /// <summary>Which payload sections the caller wants (query <c>parts=</c>).</summary>
    public static OverlayParts ParseParts(string? text)
    {
        // A missing or blank parts value asks for every section.
        if (string.IsNullOrWhiteSpace(text))
            return OverlayParts.All;
        var parts = OverlayParts.None;
        // Names are trimmed, empty entries dropped and matching is case-insensitive; unknown names
        // add nothing. For example "Inputs, cars" gives Inputs|Cars.
        foreach (var name in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            parts |= name.ToLowerInvariant() switch
            {
                "session" => OverlayParts.Session,
                "inputs" => OverlayParts.Inputs,
                "fuel" => OverlayParts.Fuel,
                "cars" => OverlayParts.Cars,
                "all" => OverlayParts.All,
                _ => OverlayParts.None,
            };
        // If nothing recognised was named, such as "foo", the result falls back to All rather than
        // sending an envelope with no sections.
        return parts == OverlayParts.None ? OverlayParts.All : parts;
    }
}
