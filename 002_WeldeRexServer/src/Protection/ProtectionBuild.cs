namespace WeldeRex.Server.Protection;

/// <summary>
/// Symbols of one build.
/// </summary>
public static class ProtectionBuild
{
    /// <summary>
    /// The pack carries all of the data: tracks, categories, templates.
    /// </summary>
    public static readonly bool DataPack = true;

    /// <summary>
    /// What is installed is checked against install.manifest.
    /// </summary>
    public static readonly bool SelfCheck = true;

    /// <summary>
    /// The server refuses to run under a debugger.
    /// </summary>
    public static readonly bool DebuggerCheck = true;

    /// <summary>
    /// Whether what was made with the development key is refused: true unless this is a development build.
    /// </summary>
    public static bool RefuseDevKeys => !BuildConsts.Current.Dev;
}
