using System.IO;

namespace WeldeRex.Connectors.Natsoft.Recording;

/// <summary>
/// Where the data folder keeps things: a recording's working files go in the <c>state/</c> folder
/// beside it, and paths shown or queued are relative to a root with forward slashes.
/// </summary>
public static class DataPaths
{
    public const string StateFolder = "state";

    /// <summary>The path of <paramref name="name"/> in the state folder beside <paramref name="recording"/>.</summary>
    public static string InState(string recording, string name)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(recording))!, StateFolder, name);

    /// <summary><paramref name="full"/> relative to <paramref name="root"/>, with forward slashes.</summary>
    public static string Relative(string root, string full)
        => Path.GetRelativePath(root, full).Replace('\\', '/');

    /// <summary>Creates the folder <paramref name="path"/> is to be written in.</summary>
    public static void EnsureStateDir(string path)
        => Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
}
