namespace WeldeRex.Connectors.Sims.Games;

/// <summary>
/// The titles the connectors read.
/// </summary>
public enum SimId { IRacing, Acc, AssettoCorsa, RFactor2, LeMansUltimate, None }

/// <summary>Identity only: what each title is called and where to find it.</summary>
public static class SimInfo
{
    /// <summary>
    /// Running scans in this order and returns the first match, so when two sims run at once the
    /// earlier one here wins.
    /// </summary>
    public static readonly SimId[] All =
        [SimId.IRacing, SimId.Acc, SimId.AssettoCorsa, SimId.RFactor2, SimId.LeMansUltimate];

    /// <summary>
    /// The default arms only run for values outside the declared members, such as a cast integer.
    /// </summary>
    public static string Label(SimId s) => s switch
    {
        SimId.IRacing => "iRacing",
        SimId.Acc => "Assetto Corsa Competizione",
        SimId.AssettoCorsa => "Assetto Corsa",
        SimId.RFactor2 => "rFactor 2",
        SimId.LeMansUltimate => "Le Mans Ultimate",
        _ => s.ToString(),
    };

    /// <summary>The lowercase id it is keyed by in config.</summary>
    public static string Code(SimId s) => s switch
    {
        SimId.IRacing => "iracing",
        SimId.Acc => "acc",
        SimId.AssettoCorsa => "ac",
        SimId.RFactor2 => "rf2",
        SimId.LeMansUltimate => "lmu",
        _ => s.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// The executable, without <c>.exe</c>, which is what a <see cref="System.Diagnostics.Process"/>
    /// name is.
    /// </summary>
    public static string Process(SimId s) => s switch
    {
        SimId.IRacing => "iRacingSim64DX11",
        SimId.Acc => "AC2-Win64-Shipping",
        SimId.AssettoCorsa => "acs",
        SimId.RFactor2 => "rFactor2",
        SimId.LeMansUltimate => "Le Mans Ultimate",
        _ => "",
    };

    /// <summary>Steam app id and the library folder name under steamapps/common.</summary>
    public static (int AppId, string Folder) Steam(SimId s) => s switch
    {
        SimId.IRacing => (266410, "iRacing"),
        SimId.Acc => (805550, "Assetto Corsa Competizione"),
        SimId.AssettoCorsa => (244210, "assettocorsa"),
        SimId.RFactor2 => (365960, "rFactor 2"),
        SimId.LeMansUltimate => (2399420, "Le Mans Ultimate"),
        _ => (0, ""),
    };

    /// <summary>
    /// How many directory levels from the running executable's folder up to the game folder.
    /// </summary>
    internal static int Up(SimId b) => b switch
    {
        SimId.Acc => 3,
        SimId.RFactor2 => 1,
        _ => 0,
    };
}
