using System.Text.RegularExpressions;
using System.Text.Json;
using WeldeRex.Connectors.Sims.Capture;
using WeldeRex.Connectors.Sims.Games;
using WeldeRex.Connectors.Sims.Model;

namespace WeldeRex.Connectors.Sims.Readers;

/// <summary>
/// Turns one sim's captured packets into snapshots.
/// </summary>
public abstract partial class SimReader
{
    public abstract SimId Sim { get; }

    /// <summary>One memory region as a whole snapshot. Returns null while nothing has changed.</summary>
    public abstract SimSnapshot? Region(string key, byte[] data, DateTime utc);

    /// <summary>A UDP packet, for the sims that publish telemetry that way rather than in memory.</summary>
    public virtual SimSnapshot? Packet(string key, byte[] data, DateTime utc) => null;

    /// <summary>Named byte dumps of the settings side: track, vehicle layout, engine probe.</summary>
    public virtual void File(string name, byte[] bytes)
    {
    }

    /// <summary>
    /// Only these four sims are read here. Any other throws.
    /// </summary>
    public static SimReader For(SimId sim) => sim switch
    {
        SimId.Acc => new AccReader()
        ,
        SimId.AssettoCorsa => new AcReader()
        ,
        SimId.RFactor2 => new RF2Reader(false)
        ,
        SimId.LeMansUltimate => new RF2Reader(true)
        ,
        _ => throw new NotSupportedException(SimInfo.Label(sim) + " has its own connector")
    };

    public static SimId? FromCode(string code) => SimInfo.All.Cast<SimId?>().FirstOrDefault(s => SimInfo.Code(s!.Value) == code);

    /// <summary>
    /// Takes the first '#' followed by 1–4 digits. The \b rejects a run of five or more digits.
    /// </summary>
    [GeneratedRegex(@"#\s*(\d{1,4})\b")]
    private static partial Regex Number();

    /// <summary>"BMW M3 GT3 #63:Team" → ("BMW M3 GT3", "63").</summary>
    public static (string Car, string Number) SplitVehicleName(string vehicle)
    {
        var m = Number().Match(vehicle);
        if (!m.Success) return (vehicle.Trim(), "");
        // The matched "#nn" is cut out and anything from the first ':' on is dropped. Repeated
        // spaces collapse to one.
        string name = vehicle[..m.Index] + " " + vehicle[(m.Index + m.Length)..];
        return (string.Join(' ', name.Split(':')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)), m.Groups[1].Value);
    }

    /// <summary>Trimmed, lower-cased parts joined by '/'; blank parts are skipped.</summary>
    protected static string Key(params string[] parts) =>
        string.Join('/', parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().ToLowerInvariant()));

    /// <summary>
    /// Numbers the sittings of a session: the count goes up whenever the natural id changes or the
    /// caller reports a restart.
    /// </summary>
    protected sealed class SessionCounter
    {
        /// <summary>
        /// Starts empty, so the first real id always begins sitting 1.
        /// </summary>
        private string last = "";
        private int n;

        public string Id(string natural, bool restarted)
        {
            // A restart with the same natural id still advances the counter, so "10#1" becomes
            // "10#2".
            if (natural != last || restarted)
            {
                n++;
                last = natural;
            }
            return $"{natural}#{n}";
        }
    }
}
