using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRex.Tracks;

/// <summary>
/// Merges an observed circuit file into the one shipped with the app.
///
/// Every value is compared before it is taken, so merging the same observation again
/// is a no-op rather than a silent rewrite of the shipped file.
/// </summary>
public static class TrackMerge
{
    public static readonly IReadOnlyList<string> PreparedFields =
    [
        "outline", "pitLane.path", "corners", "detectionLoops", "direction",
        "name", "notes", "primaryCode", "venue",
    ];

    /// <summary>Pit-lane distance and speed fields that may be adopted from the observation.</summary>
    internal static readonly string[] PitTouchKeys =
    {
        "entryDistanceMetres", "entryDistance", "pitLineDistanceMetres", "pitLineDistance",
        "exitDistanceMetres", "exitDistance", "lengthMetres", "length",
        "speedLimitKmh", "speedLimit",
    };

    /// <summary>Per-loop fields that may be copied into an existing loop.</summary>
    internal static readonly string[] LoopFields =
    {
        "type", "passType", "expectedDistanceMetres",
    };

    /// <summary>Control-line fields taken from a calibrated observation.</summary>
    private static readonly string[] PreservedTopK = { "startFinish", "finishLine", "sectorLines" };

    /// <summary>
    /// With a baseline, a team value counts as changed when it differs from the baseline's; without
    /// one, only when the observation's learned block differs from the shipped one, so an unchanged
    /// observation adopts nothing.
    /// </summary>
    public static (JsonObject Merged, IReadOnlyList<string> Learned) Combine(
        JsonObject shipped,
        JsonObject installed,
        JsonObject? baseline = null)
    {
        var learnedChanged = installed["learned"] is JsonObject learned
            && !JsonNode.DeepEquals(learned, shipped["learned"]);
        // Pace is compared per series against the baseline's pace, or the shipped pace when there
        // is no baseline.
        return Combine(shipped, installed,
            (team, select) => team is not null
                && (baseline is not null ? !JsonNode.DeepEquals(team, select(baseline)) : learnedChanged),
            baseline is null ? null : TrackIdentity.NormalizedCodes(baseline),
            (series, team) => !JsonNode.DeepEquals(team, ((baseline ?? shipped)["pace"] as JsonObject)?[series]));
    }

    /// <summary>Merges a sparse delta without allowing absence to erase shipped values.</summary>
    public static (JsonObject Merged, IReadOnlyList<string> Learned) CombineDelta(
        JsonObject shipped,
        JsonObject delta)
        => Combine(shipped, delta,
            (team, _) => team is not null,
            null,
            (_, team) => team is not null);

    /// <summary>
    /// Receives the observation's value and a selector that reads the same field from the baseline
    /// or shipped file.
    /// </summary>
    private delegate bool IsChanged(JsonNode? teamValue, Func<JsonObject, JsonNode?> selectFromBaselineOrShipped);

    private static (JsonObject Merged, IReadOnlyList<string> Learned) Combine(
        JsonObject shipped,
        JsonObject installed,
        IsChanged changed,
        List<string>? baselineCodes,
        Func<string, JsonNode?, bool> paceChanged)
    {
        // The shipped copy is the base, so everything it has that the observation
        // doesn't is carried over untouched.
        var merged = (JsonObject)shipped.DeepClone();
        var appliedFacts = new List<string>();

        // ── Identity ──────────────────────────────────────────────────────────
        // Codes are compared by SET, not order, so an identical claim in a different
        // order is not reported as a change.
        var baselineList = CodesOf(shipped);
        var teamCodes = CodesOf(installed);
        var codes = new List<string>(baselineList);
        if (baselineCodes is not null)
        {
            // Only codes that were in the baseline and are gone from the observation
            // are removed; only codes new since the baseline are added.
            var removed = baselineCodes
                .Where(code => !teamCodes.Contains(code, StringComparer.OrdinalIgnoreCase))
                .ToList();
            // Removal runs before addition, so a code both dropped and re-added since the baseline
            // ends up present.
            codes.RemoveAll(existing => removed.Contains(existing, StringComparer.OrdinalIgnoreCase));
            codes.AddRange(teamCodes.Where(code => !baselineCodes.Contains(code, StringComparer.OrdinalIgnoreCase)));
        }
        else
        {
            // Without a baseline nothing is removed; codes are only added, so absence in a sparse
            // delta never erases a shipped code.
            codes.AddRange(teamCodes);
        }

        codes = codes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var shippedCode = NormalizedCode(TrackJson.Str(shipped["code"]));
        // The shipped primary code is kept while it survives the merge; otherwise the first
        // remaining code is promoted, shipped codes first. For example, shipped [A, B] with A
        // removed gives code B and no aliases.
        var code = shippedCode is not null && codes.Contains(shippedCode, StringComparer.OrdinalIgnoreCase)
            ? shippedCode
            : codes.FirstOrDefault();
        var demoted = codes.Where(existing => !string.Equals(existing, code, StringComparison.OrdinalIgnoreCase)).ToList();
        // Ordinal comparison here means a case-only difference from the shipped code is still
        // written and reported.
        if (!string.Equals(code, shippedCode, StringComparison.Ordinal))
        {
            LearnedWriter.Set(merged, "code", code is null ? null : JsonValue.Create(code), "venue", "primaryCode", "$comment");
            // An empty code set clears the code, which is reported as the circuit moving
            // elsewhere.
            appliedFacts.Add(code is null ? "no code (moved to another circuit)" : $"code {code}");
        }

        var baselineDemoted = baselineList.Where(alias => !string.Equals(alias, shippedCode, StringComparison.OrdinalIgnoreCase)).ToList();
        // Aliases are compared in order against the shipped aliases, so a reordering is rewritten
        // and reported.
        if (!demoted.SequenceEqual(baselineDemoted, StringComparer.OrdinalIgnoreCase))
        {
            var aliasArray = new JsonArray();
            foreach (var alias in demoted) aliasArray.Add(alias);
            LearnedWriter.Set(merged, "aliases", aliasArray, "code", "venue", "primaryCode", "$comment");
            appliedFacts.Add(demoted.Count > 0 ? $"codes {string.Join(", ", demoted)}" : "no other codes");
        }

        foreach (var operatorsKey in TrackIdentity.CodeDefinitionKeys)
        {
            // Definition arrays are replaced whole and are not listed among the adopted facts.
            if (installed[operatorsKey] is JsonArray definitions
                && changed(definitions, (JsonObject on) => on[operatorsKey])
                && !JsonNode.DeepEquals(definitions, merged[operatorsKey]))
                merged[operatorsKey] = definitions.DeepClone();
        }

        if (changed(installed["natsoftName"], (JsonObject on) => on["natsoftName"]))
        {
            var name = NormalizedCode(TrackJson.Str(installed["natsoftName"]));
            // A blank or whitespace name is ignored, so it cannot clear the shipped name.
            if (name is not null)
            {
                LearnedWriter.Set(merged, "natsoftName", JsonValue.Create(name), "name", "code");
                appliedFacts.Add("natsoftName");
            }
        }

        // The second test keeps a value that already matches the merged file from being reported
        // again.
        if (changed(installed["lengthMetres"], (JsonObject on) => on["lengthMetres"]) &&
            !JsonNode.DeepEquals(installed["lengthMetres"], merged["lengthMetres"]))
        {
            LearnedWriter.Set(merged, "lengthMetres", installed["lengthMetres"]!.DeepClone(),
                                  "natsoftName", "name", "code");
            appliedFacts.Add("lengthMetres");
        }

        if (MergeDetectionLoops(merged, installed, changed)) appliedFacts.Add("loops");

        if (installed["sectors"] is JsonArray teamSectors)
        {
            if (changed(teamSectors, (JsonObject rj) => rj["sectors"]) &&
                !JsonNode.DeepEquals(teamSectors, merged["sectors"]))
            {
                LearnedWriter.Set(merged, "sectors", teamSectors.DeepClone(), "loops");
                appliedFacts.Add("sectors");
            }
        }

        // Only the pit-lane distance and speed fields are taken; everything else in
        // the pit lane stays as shipped.
        if (installed["pitLane"] is JsonObject pitLane)
        {
            var teamPitTouched = false;
            foreach (var key in PitTouchKeys)
            {
                var teamValue = pitLane[key];
                if (teamValue is not null &&
                    changed(teamValue, (JsonObject rk) => (rk["pitLane"] as JsonObject)?[key]))
                {
                    var pit = merged["pitLane"] as JsonObject;
                    if (pit is null)
                    {
                        pit = new JsonObject();
                        LearnedWriter.Set(merged, "pitLane", pit, "startFinish", "lengthMetres");
                    }
                    if (!JsonNode.DeepEquals(pit[key], teamValue))
                    {
                        pit[key] = teamValue.DeepClone();
                        teamPitTouched = true;
                    }
                }
            }
            if (teamPitTouched) appliedFacts.Add("pit lane numbers");
        }

        // ── Timing memory: taken whole when the observation's copy has changed ──
        if (installed["learned"] is JsonObject overlay
            && changed(overlay, (JsonObject rl) => rl["learned"]))
        {
            // Timing memory is replaced whole, not merged key by key, and is not reported on its
            // own.
            merged["learned"] = overlay.DeepClone();
        }

        // Pace is merged per series; numbers are never blended across series.
        if (MergePace(merged, installed, paceChanged)) appliedFacts.Add("track memory");

        // A calibrated control line in the observation is taken as it stands.
        if (IsCalibrated(installed))
        {
            // Runs last, so calibrated control lines override anything earlier steps wrote to
            // these keys; absent keys leave the shipped value.
            foreach (var key in PreservedTopK)
            {
                var v = installed[key];
                if (v is not null) merged[key] = v.DeepClone();
            }
            // Reported on every merge of a calibrated observation, even when the copied values
            // were already equal.
            appliedFacts.Add("calibrated control line");
        }

        return (merged, appliedFacts);
    }

    /// <summary>Adds missing detection loops (replacing one of the same type) and copies
    /// changed per-loop fields into loops that already exist.</summary>
    private static bool MergeDetectionLoops(JsonObject merged, JsonObject teamCodes, IsChanged changed)
    {
        // An empty or absent loop list never removes shipped loops.
        if (teamCodes["loops"] is not JsonArray teamLoops || teamLoops.Count == 0) return false;

        var mergedLoops = merged["loops"] as JsonArray;
        if (mergedLoops is null)
        {
            mergedLoops = new JsonArray();
            LearnedWriter.Set(merged, "loops", mergedLoops, "pitLane", "lengthMetres");
        }

        var touched = false;
        foreach (var team in teamLoops.OfType<JsonObject>())
        {
            // Loops without an integer natsoftId cannot be matched and are skipped.
            if (TrackJson.Int(team["natsoftId"]) is not int id) continue;
            if (FindLoop(mergedLoops, id) is not { } existing)
            {
                if (changed(team, h => FindLoop(h["loops"], id)))
                {
                    var type = TrackJson.Str(team["type"]);
                    // A new loop replaces the first existing loop of the same type, compared
                    // without regard to case, so a type is not duplicated under a new id; an
                    // untyped loop is appended.
                    var replacement = type is null ? null
                        : mergedLoops.OfType<JsonObject>().FirstOrDefault(o => string.Equals(TrackJson.Str(o["type"]), type, StringComparison.OrdinalIgnoreCase));
                    if (replacement is not null)
                        mergedLoops[mergedLoops.IndexOf(replacement)] = team.DeepClone();
                    else
                        mergedLoops.Add(team.DeepClone());
                    touched = true;
                }
                continue;
            }

            foreach (var key in LoopFields)
            {
                if (team[key] is not { } teamValue) continue;
                // Per-field change is judged against the matching loop in the baseline or shipped
                // file, by natsoftId.
                if (!changed(teamValue, h => FindLoop(h["loops"], id)?[key])) continue;
                if (!JsonNode.DeepEquals(existing[key], teamValue))
                {
                    LearnedWriter.Set(existing, key, teamValue.DeepClone(), "type", "natsoftId");
                    touched = true;
                }
            }
        }
        return touched;
    }

    private static string? NormalizedCode(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim();

    private static bool MergePace(JsonObject merged, JsonObject teamCodes, Func<string, JsonNode?, bool> changed)
    {
        if (teamCodes["pace"] is not JsonObject pace || pace.Count == 0) return false;

        var touched = false;
        foreach (var (seriesKey, team) in pace)
            if (team is not null && changed(seriesKey, team))
            {
                // The pace object is created only when a series is actually adopted.
                if (merged["pace"] is not JsonObject mergedPace)
                {
                    mergedPace = new JsonObject();
                    merged["pace"] = mergedPace;
                }
                if (!JsonNode.DeepEquals(mergedPace[seriesKey], team))
                {
                    mergedPace[seriesKey] = team.DeepClone();
                    touched = true;
                }
            }

        return touched;
    }

    /// <summary>
    /// Only the exact lowercase source "calibrated" counts; either control line being calibrated is
    /// enough.
    /// </summary>
    public static bool IsCalibrated(JsonObject root) =>
        TrackJson.Str((root["startFinish"] as JsonObject)?["source"]) == "calibrated"
        || TrackJson.Str((root["finishLine"] as JsonObject)?["source"]) == "calibrated";

    /// <summary>Applies the identity rule to a file, so the importer and the merge agree
    /// by construction rather than by parallel implementations.</summary>
    public static List<string> CodesOf(JsonObject root) => TrackIdentity.NormalizedCodes(root);

    /// <summary>
    /// Returns the first loop with that id; a non-array yields null.
    /// </summary>
    internal static JsonObject? FindLoop(JsonNode? loops, int natsoftId) =>
        loops is JsonArray array
            ? array.OfType<JsonObject>().FirstOrDefault(o => TrackJson.Int(o["natsoftId"]) == natsoftId)
            : null;
}
