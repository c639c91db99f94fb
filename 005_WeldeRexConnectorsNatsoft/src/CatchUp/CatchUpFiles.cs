using System.IO;

namespace WeldeRex.Connectors.Natsoft.CatchUp;

/// <summary>
/// CatchUp's own file names: the feeder's <c>.catchup.nrs</c> copies and their
/// <c>.catchup.json</c> notes.
/// </summary>
/// <remarks>
/// Connector-local on purpose: nothing outside Natsoft needs to know how a CatchUp
/// copy names itself.
/// </remarks>
public static class CatchUpFiles
{
    public const string Suffix = ".catchup.nrs";
    public const string NoteSuffix = ".catchup.json";

    /// <summary>The sidecar companion of a recording.</summary>
    public static string SidecarOf(string recording)
        => BaseNameOf(recording) + Suffix;

    /// <summary>
    /// The CatchUp accumulation note for a recording, kept in the state folder and named
    /// after the recording without its <c>.nrs</c> extension.
    /// </summary>
    public static string NoteOf(string recording)
        => WeldeRex.Connectors.Natsoft.Recording.DataPaths.InState(
            recording, Path.GetFileName(BaseNameOf(recording)) + NoteSuffix);

    /// <summary>The older accumulation note, beside the recording rather than in the
    /// state folder.</summary>
    public static string LegacyNoteOf(string recording) => $"{BaseNameOf(recording)}{NoteSuffix}";

    /// <summary>True when <paramref name="path"/> is a CatchUp sidecar — the CatchUp
    /// service excludes these from its own tail, since a sidecar is never fed.</summary>
    public static bool IsSidecar(string path)
        => path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The sidecar that exists for <paramref name="recording"/>, or null.</summary>
    public static string? ExistingSidecarOf(string recording)
    {
        // A sidecar is not given a sidecar of its own, which would otherwise produce names like
        // "x.catchup.catchup.nrs".
        if (IsSidecar(recording))
        {
            return null;
        }
        string candidate = SidecarOf(recording);
        // The file may appear or vanish after this check, so callers still need to handle a
        // missing file when they open it.
        return File.Exists(candidate) ? candidate : null;
    }

    private static string BaseNameOf(string recording)
        => recording.EndsWith(".nrs", StringComparison.OrdinalIgnoreCase)
            ? recording[..^".nrs".Length]
            : recording;
}
