using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WeldeRex.Contracts;

namespace WeldeRex.Tracks;

/// <summary>
/// Maps a decoder-reported track feed onto a library file, first by timekeeper code,
/// then by circuit name, with a length check that vetoes files whose length does not
/// fit the feed.
/// </summary>
public static class TrackResolver
{
    /// <summary>
    /// Relative tolerance between the feed's declared Length and the file: ±5%.
    /// A file further off than this is rejected.
    /// </summary>
    public const double LengthTolerance = 0.05;

    /// <summary>
    /// Resolve a feed to a library file: code matches first, then name matches, each
    /// passed through the length gate and ordered by how close the lengths are.
    /// Every rejection goes to <paramref name="log"/> with the numbers.
    /// </summary>
    public static TrackResolution Resolve(
        TrackLibrary library, TrackFeed feed, Action<string>? log = null)
    {
        var code = feed.Code;

        // Notes collect rejections from both the code pass and the name pass, so a name match
        // still reports the code files that failed the gate.
        var notes = new List<string>();
        // An empty code skips the code pass entirely rather than matching every file.
        if (code.Length > 0)
        {
            var codeMatches = new List<TrackFile>();
            foreach (var file in library.Files.Where(
                f => f.TimekeeperCodes.Contains(code, StringComparer.OrdinalIgnoreCase)))
            {
                // A file that also carries the code as an operator code skips the length gate.
                if (!file.OperatorCodes.Contains(code, StringComparer.OrdinalIgnoreCase) &&
                    Rejection(file, feed, $"code {code}") is { } rejection)
                {
                    notes.Add(rejection);
                    log?.Invoke($"Track {code} \"{feed.Name}\": {rejection}");
                    continue;
                }
                codeMatches.Add(file);
            }
            if (codeMatches.Count > 0)
            {
                // The ordering keeps non-stub files first, then operator-code carriers, then files
                // whose own code is the feed's, then files named after the code, then the closest
                // length, and finally the file name, so the choice is repeatable.
                var byFeed = codeMatches
                    .OrderBy(f => f.IsCreatedStub)
                    .ThenBy(f => f.OperatorCodes.Contains(code, StringComparer.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(f => Frozen(f, code) ? 0 : 1)
                    .ThenBy(f =>
                        string.Equals(Path.GetFileNameWithoutExtension(f.FileName), code, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(f => Plausibility(f, feed.LengthMetres))
                    .ThenBy(f => f.FileName, StringComparer.OrdinalIgnoreCase)
                    .First();
                // A file matched through one of its timekeeper codes, but whose own code differs,
                // is reported as an alias and passes the code along; a frozen match carries no
                // alias code.
                return !Frozen(byFeed, code)
                    ? new TrackResolution(byFeed, "alias", code, Joined(notes), false, null)
                    : new TrackResolution(byFeed, "code", null, Joined(notes), false, null);
            }
        }

        if (feed.Name.Length > 0)
        {
            // A file answers to a feed name when the feed contains its Natsoft name,
            // or otherwise when the name rule from its code note matches the feed name.
            var namedMatches = new List<(TrackFile File, string Name)>();
            foreach (var file in library.Files)
            {
                // A Natsoft name that the feed contains takes precedence, and the name-rule note
                // is not consulted for that file.
                var rule = file.NatsoftName is { } natsoft && feed.Name.Contains(natsoft, StringComparison.OrdinalIgnoreCase)
                    ? natsoft
                    : NameRule.FromCodeNote(file.CodeNote)?.Match(feed.Name);
                if (rule != null)
                {
                    namedMatches.Add((file, rule));
                }
            }

            // A file that is not a created stub is preferred outright.
            if (namedMatches.Any(match => !match.File.IsCreatedStub))
            {
                // Stubs are dropped before the length gate, so a rejected real file can still
                // leave no match even though a stub would have passed.
                namedMatches.RemoveAll(match => match.File.IsCreatedStub);
            }

            var namedScored = new List<(TrackFile File, string Name)>();
            foreach (var match in namedMatches)
            {
                var result = Rejection(match.File, feed, $"name \"{match.Name}\"");
                if (result != null)
                {
                    notes.Add(result);
                    log?.Invoke($"Track {feed.Code} \"{feed.Name}\": {result}");
                    continue;
                }
                namedScored.Add(match);
            }

            if (namedScored.Count > 0)
            {
                var best = namedScored
                    .OrderBy(m => Plausibility(m.File, feed.LengthMetres))
                    .ThenBy(m => m.File.FileName, StringComparer.OrdinalIgnoreCase)
                    .First();

                // The gate text only explains the chosen match; an unknown length on either side
                // means the gate let it through without checking.
                var gate = feed.LengthMetres is { } fed && Length(best.File) is { } file2
                    ? $"feed {Metres(fed)} m, file {Metres(file2)} m"
                    : "length not checked: " +
                        (feed.LengthMetres is null ? "the feed has no Length" : "the file has no length");
                // Distinct guards against one file being listed twice, and the chosen file is
                // excluded by reference, not by name.
                var rivals = namedScored.Select(p => p.File).Where(f => !ReferenceEquals(f, best.File)).Distinct().Select(f => f.FileName).ToList();
                log?.Invoke($"Track {feed.Code} \"{feed.Name}\" matched {best.File.FileName} by name \"{best.Name}\" ({gate})" +
                    (rivals.Count > 0 ? "; also plausible: " + string.Join(", ", rivals) : ""));
                var notes3 = new List<string>(notes);
                if (rivals.Count > 0)
                {
                    notes3.Add($"{best.File.FileName} chosen by name, but {string.Join(", ", rivals)} " +
                        $"{(rivals.Count == 1 ? "is" : "are")} as plausible: " +
                        "nothing is saved until the circuit is confirmed (Choose circuit)");
                }
                // When rivals exist, the ambiguity flag is set so the caller can hold off saving
                // until the operator confirms.
                return new TrackResolution(best.File, "name", best.Name, Joined(notes3), rivals.Count > 0, null);
            }
        }

        // "Nothing mapped" and "mapped, but the proof was discarded" need opposite
        // responses from a car, so the caller must be able to tell them apart.
        return notes.Count > 0
            ? TrackResolution.None with { Note = Joined(notes) }
            : TrackResolution.None;
    }

    /// <summary>
    /// The length rule as one function: the decision and the explanation of it are the
    /// same numbers, so the sentence is returned for the log and the notes to quote.
    /// </summary>
    /// <returns>null while the file is acceptable - or when either length is unknown,
    /// which is an absence rather than evidence - or the reason it is not.</returns>
    private static string? Rejection(TrackFile file, TrackFeed feed, string how)
    {
        if (feed.LengthMetres is not { } fed || Length(file) is not { } actual)
        {
            return null;
        }

        // The ratio is taken against the file's length, not the feed's: a feed of 2000 m against a
        // 2200 m file gives 200/2200, about 9.1%.
        var relative = Math.Abs(fed - actual) / actual;
        // The negated comparison also accepts a NaN ratio (both lengths zero), and a file exactly
        // 5% off still passes; for example, a feed of 2100 m against a 2000 m file is 5% off and
        // accepted.
        return !(relative > LengthTolerance)
            ? null
            : $"{file.FileName} ({Metres(actual)} m) by {how} rejected: the feed's {Metres(fed)} m is {Metres(relative * 100)} % off (over {Metres(LengthTolerance * 100)} %)";
    }

    /// <summary>Whether the file's own code is the feed's code.</summary>
    private static bool Frozen(TrackFile file, string code) =>
        string.Equals(file.Code, code, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty list gives null rather than an empty string, so the caller can test for the
    /// presence of a note.
    /// </summary>
    private static string? Joined(List<string> notes) =>
        notes.Count == 0 ? null : string.Join("; ", notes) + ".";

    /// <summary>
    /// The length a library file is judged by, in metres - the DECLARED Length when the
    /// file has one, otherwise the distance at the end of its outline.
    /// </summary>
    /// <returns>
    /// The length, or null when the file declares no <c>Length</c> and has no usable outline.
    /// </returns>
    internal static double? Length(TrackFile file)
    {
        if (file.LengthMetres is { } declared)
        {
            return declared;
        }

        // An outline needs at least two points and a positive end distance; otherwise the file is
        // treated as having no length.
        return file.Outline is { Count: >= 2 } outline && outline[^1].D > 0
            ? outline[^1].D
            : null;
    }

    /// <summary>A length or percentage rendered with at most one decimal.</summary>
    private static string Metres(double metres) =>
        metres.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Several files may carry one timekeeper code (bundle numbering repeats).</summary>
    private static TrackFile PickBest(List<TrackFile> candidates, double? feedLength) =>
        candidates
            .OrderBy(f => Plausibility(f, feedLength))
            .ThenBy(f => f.FileName, StringComparer.OrdinalIgnoreCase)
            .First();

    private static double Plausibility(TrackFile file, double? feedLength) =>
        feedLength is { } want && file.LengthMetres is { } have
            ? Math.Abs(have - want)
            : double.MaxValue;
}
