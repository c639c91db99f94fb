using System.Diagnostics;
using System.Text.Json.Nodes;
using WeldeRex.Tracks;

namespace WeldeRex.Server.Protection;

/// <summary>
/// What the install protection decided at start: whether the installed files still match their
/// signed manifest (a changed install keeps the licence gate shut), and the data pack the track
/// bases, categories, templates and demo come from. A build without the pack's key opens no pack:
/// <see cref="Pack"/> stays null and the track library is seeded from files.
/// </summary>
public sealed class ProtectionState
{
    private readonly List<string> log = new();

    private ProtectionState() { }

    /// <summary>No protection decided: nothing blocks, no pack.</summary>
    public static ProtectionState None { get; } = new();

    /// <summary>Why the licence gate stays shut (the installed files were changed); null when nothing blocks.</summary>
    public string? GateBlock { get; private set; }

    /// <summary>The opened data pack; null when there is none or it could not be opened.</summary>
    public DataPackContents? Pack { get; private set; }

    /// <summary>The lines the start-up log gets about the protection.</summary>
    public IEnumerable<string> LogLines() => log;

    /// <summary>A debugger is attached while the build refuses to run under one.</summary>
    public static bool DebuggerSeen() => ProtectionBuild.DebuggerCheck && Debugger.IsAttached;

    /// <summary>
    /// Checks an installed program folder against its manifest, and looks for the data pack beside it.
    /// </summary>
    public static ProtectionState Decide(string appBase, bool installed)
    {
        var state = new ProtectionState();
        if (ProtectionBuild.SelfCheck && installed)
        {
            var check = InstallManifest.Check(appBase, BuildConfiguration.LicencePublicKey(), ProtectionBuild.RefuseDevKeys, out var detail);
            if (check == InstallCheck.Changed)
            {
                state.GateBlock = "install_changed";
                state.log.Add($"The installed program does not match its manifest ({detail}); the licence stays closed");
            }
            else if (check == InstallCheck.NoManifest)
                state.log.Add("No install manifest beside the program");
        }

        if (ProtectionBuild.DataPack && File.Exists(Path.Combine(appBase, DataPackFormat.FileName)))
            // The pack's key is unsealed by a build step this build does not carry.
            state.log.Add($"{DataPackFormat.FileName} not opened: this build carries no pack key; tracks come from files");
        return state;
    }

    /// <summary>
    /// The track bases from the pack, over the team's overlays in <paramref name="tracksDir"/>; null
    /// without a pack (the caller then seeds the library from <paramref name="seedFrom"/>).
    /// </summary>
    public TrackBases? Bases(string tracksDir, string seedFrom)
    {
        if (Pack is null) return null;
        var bases = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, track) in Pack.Tracks)
            if (TrackBases.BaseFromPack(track.Json, track.OutlineIndex, track.Outline, null) is { } tree) bases[name] = tree;
        return new TrackBases(tracksDir, bases);
    }
}
