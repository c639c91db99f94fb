/*
 * Defines the fixed catalogue of spotter call definitions and the record for a call once it is
 * produced. Each definition carries an id, the overlay it belongs to, label and example text, a
 * level, a priority, whether it starts enabled, a cooldown in seconds and whether it may fire on
 * pit road. SpotterCalls keeps the definitions in one fixed order and indexes them by id once,
 * when the class is first used. Callers can then look up one definition by id or take every
 * definition of one overlay. A produced call stands apart from its definition: it copies id,
 * overlay, priority and level, and adds the text to speak and a Tod value.
 */
namespace WeldeRex.Connectors.IRacing.Spotter;

/// <summary>Every call we know — the catalogue that people switch on and off and that goes to the connector as the enable set. Order in the list is the order in the settings UI.</summary>
public sealed record SpotterCallDef(
    string Id, string Overlay, string Label, string Example,
    SpotterLevel Level, SpotterPriority Priority, bool DefaultOn, double CooldownS, bool InPits = false);

/// <summary>
/// Links to its definition only by Id; Overlay, Priority and Level are copied values rather than a
/// reference to the SpotterCallDef, so later changes to the catalogue do not alter calls already
/// built.
/// </summary>
public sealed record SpotterCall(string Id, string Overlay, SpotterPriority Priority, SpotterLevel Level, string Text, double Tod)
{
    /// <summary>
    /// Not among the positional parameters, so it can only be set through an object initializer and
    /// is null otherwise; as a record member it still takes part in value equality and in the
    /// generated ToString.
    /// </summary>
    public string? Fallback { get; init; }
}

public static class SpotterCalls
{
    /// <summary>
    /// Entries that leave out InPits take the default false; only session.pit_limiter, session.pits
    /// and pitbox.stall pass true. fuel.ok is the only entry with a CooldownS of 0. Five entries
    /// start switched off: relative.faster_class, fuel.ok, delta.thirds, laptimes.lap and
    /// session.pits. Every Id must stay unique, because ById is built from this list.
    /// </summary>
    public static readonly IReadOnlyList<SpotterCallDef> All =
    [
        new SpotterCallDef("radar.car_left",        "radar", "Car left",                              "Car left",                SpotterLevel.Essential, SpotterPriority.Safety, true,  0.8),
        new SpotterCallDef("radar.car_right",       "radar", "Car right",                             "Car right",               SpotterLevel.Essential, SpotterPriority.Safety, true,  0.8),
        new SpotterCallDef("radar.three_wide",      "radar", "Three wide / two left or right",        "Three wide",              SpotterLevel.Essential, SpotterPriority.Safety, true,  0.8),
        new SpotterCallDef("radar.clear",           "radar", "Clear",                                 "Clear left",              SpotterLevel.Essential, SpotterPriority.Safety, true,  0.8),
        new SpotterCallDef("relative.closing_behind","relative","Car closing behind",                 "Car closing behind, 0.8", SpotterLevel.Normal,    SpotterPriority.Info,   true, 45),
        new SpotterCallDef("relative.faster_class", "relative", "Faster class behind",                "Faster class behind",     SpotterLevel.Normal,    SpotterPriority.Info,   false, 30),
        new SpotterCallDef("standings.position",    "standings","Position changes",                   "Up to P3",                SpotterLevel.Normal,    SpotterPriority.Info,   true,  2),
        new SpotterCallDef("standings.two_to_go",   "standings","Two laps to go",                     "Two laps to go",          SpotterLevel.Essential, SpotterPriority.Info,   true, 60),
        new SpotterCallDef("fuel.box",              "fuel", "Box this lap for fuel",                  "Box this lap for fuel",   SpotterLevel.Essential, SpotterPriority.Info,   true, 30),
        new SpotterCallDef("fuel.critical",         "fuel", "Fuel critical",                          "Fuel critical, 2 laps",   SpotterLevel.Essential, SpotterPriority.Info,   true, 30),
        new SpotterCallDef("fuel.to_finish",        "fuel", "Fuel to finish (once a lap after halfway)","Need 3 litres to finish",SpotterLevel.Normal,   SpotterPriority.Info,   true, 20),
        new SpotterCallDef("fuel.ok",               "fuel", "Fuel OK to the end",                     "Fuel OK to the end",      SpotterLevel.Normal,    SpotterPriority.Info,   false,  0),
        new SpotterCallDef("trackmap.stopped_ahead","trackmap","Car stopped or off ahead",            "Car stopped ahead, Big Bend", SpotterLevel.Essential, SpotterPriority.Safety, true, 15),
        new SpotterCallDef("flags.green",           "flags","Green",                                  "Green flag",              SpotterLevel.Essential, SpotterPriority.Info,   true, 10),
        new SpotterCallDef("flags.yellow",          "flags","Yellow",                                 "Yellow flag",             SpotterLevel.Essential, SpotterPriority.Safety, true,  5),
        new SpotterCallDef("flags.full_course",     "flags","Full course yellow",                     "Full course yellow",      SpotterLevel.Essential, SpotterPriority.Safety, true, 10),
        new SpotterCallDef("flags.blue",            "flags","Blue",                                   "Blue flag",               SpotterLevel.Essential, SpotterPriority.Info,   true, 10),
        new SpotterCallDef("flags.black",           "flags","Black",                                  "Black flag",              SpotterLevel.Essential, SpotterPriority.Safety, true, 10),
        new SpotterCallDef("flags.meatball",        "flags","Meatball (repairs)",                     "Meatball flag, repairs needed", SpotterLevel.Essential, SpotterPriority.Safety, true, 10),
        new SpotterCallDef("flags.furled",          "flags","Furled black (warning)",                 "Warning, furled black flag",    SpotterLevel.Essential, SpotterPriority.Info, true, 10),
        new SpotterCallDef("flags.white",           "flags","White (last lap)",                       "White flag",              SpotterLevel.Essential, SpotterPriority.Info,   true, 10),
        new SpotterCallDef("flags.chequered",       "flags","Chequered",                              "Chequered flag",          SpotterLevel.Essential, SpotterPriority.Info,   true, 10),
        new SpotterCallDef("flags.red",             "flags", "Red",                                   "Red flag",                SpotterLevel.Essential, SpotterPriority.Safety, true, 10),
        new SpotterCallDef("delta.personal_best",   "delta","Personal best lap",                      "Personal best, 1 00.42",  SpotterLevel.Normal,    SpotterPriority.Info,   true,  5),
        new SpotterCallDef("delta.thirds",          "delta","Up or down at a third and two thirds of the lap", "Up two tenths",   SpotterLevel.Everything,SpotterPriority.Info,   false,  1),
        new SpotterCallDef("laptimes.lap",          "laptimes","Lap time at the line",                "1 00.84, plus 0.42",      SpotterLevel.Everything,SpotterPriority.Info,   false,  5),
        new SpotterCallDef("session.minutes",       "session","10, 5 and 1 minutes to go",            "Five minutes",            SpotterLevel.Essential, SpotterPriority.Info,   true, 30),
        new SpotterCallDef("session.last_lap",      "session","Last lap",                             "Last lap",                SpotterLevel.Essential, SpotterPriority.Info,   true, 60),
        new SpotterCallDef("session.incidents",     "session","Incidents (and the limit)",            "Incidents 12 of 17",      SpotterLevel.Normal,    SpotterPriority.Info,   true,  3),
        new SpotterCallDef("session.pit_limiter",   "session", "Pit limiter reminder",                "Pit limiter",             SpotterLevel.Essential, SpotterPriority.Safety, true,  6, true),
        new SpotterCallDef("session.pits",          "session","Pits open or closed",                  "Pits closed",             SpotterLevel.Normal,    SpotterPriority.Info,   false, 20, true),
        new SpotterCallDef("pitbox.stall",          "pitbox","Your pit box coming up (100 m, then here)","Pit box in 100",       SpotterLevel.Essential, SpotterPriority.Info,   true, 20, true),
        new SpotterCallDef("weather.rain",          "weather","Rain starting",                        "Rain starting",           SpotterLevel.Normal,    SpotterPriority.Info,   true, 120),
        new SpotterCallDef("weather.wetness",       "weather","Track getting wetter or drying",       "Track getting wetter",    SpotterLevel.Normal,   SpotterPriority.Info,   true,  90),
        new SpotterCallDef("weather.declared_wet",  "weather","Wet declared",                         "Wet declared",            SpotterLevel.Essential, SpotterPriority.Info,   true, 60),
    ];

    /// <summary>
    /// Static field initializers run in textual order, so All must stay declared above this line or
    /// ToDictionary would receive null. A duplicate Id makes ToDictionary throw, which surfaces as
    /// a TypeInitializationException on the first use of SpotterCalls. Ordinal comparison makes
    /// lookups case-sensitive, so "Radar.car_left" finds nothing.
    /// </summary>
    private static readonly Dictionary<string, SpotterCallDef> ById = All.ToDictionary(c => c.Id, StringComparer.Ordinal);
    /// <summary>
    /// Returns null instead of throwing when the id is not in the catalogue: Get("radar.car_left")
    /// yields the first entry, while Get("radar.car_up") yields null.
    /// </summary>
    public static SpotterCallDef? Get(string id) => ById.GetValueOrDefault(id);
    /// <summary>
    /// The filter is lazy and runs again on each enumeration. It keeps catalogue order and compares
    /// overlay names ordinally, so case matters. Of("radar") yields the four radar entries in list
    /// order; an unknown overlay yields an empty sequence rather than null.
    /// </summary>
    public static IEnumerable<SpotterCallDef> Of(string overlay) => All.Where(c => c.Overlay == overlay);
}
