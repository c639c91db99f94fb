using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WeldeRex.Server.Layouts;

/// <summary>
/// The options of the pit displays: per car and for the lane, each a set of named text values, kept in a file
/// beside the other settings.
/// </summary>
public sealed class PitOptionStore
{
    /// <summary>
    /// The file kept beside the other settings.
    /// </summary>
    public const string FileName = "pit-options.json";

    /// <summary>Most cars that may have options.</summary>
    public const int MaxCars = 64;

    /// <summary>Most options in one set.</summary>
    public const int MaxKeys = 16;

    /// <summary>Most characters in an option's name.</summary>
    public const int MaxKey = 32;

    /// <summary>Most characters in an option's value.</summary>
    public const int MaxValue = 64;

    /// <summary>Most characters in a car number.</summary>
    public const int MaxCarNumber = 8;

    private static readonly ConcurrentDictionary<string, PitOptionStore> stores = new(StringComparer.OrdinalIgnoreCase);

    private readonly string path;
    private Dictionary<string, Dictionary<string, string>> cars;
    private Dictionary<string, string> lane;
    private long version;
    private readonly object gate = new();

    /// <summary>
    /// The store over a file; a missing one starts empty.
    /// </summary>
    public PitOptionStore(string path)
    {
        this.path = path;
        (cars, lane) = Load(path);
        version = DateTime.UtcNow.Ticks / 10000;
    }

    /// <summary>
    /// The one store per file, shared by every reader of that path.
    /// </summary>
    public static PitOptionStore For(string settingsDir)
    {
        var path = Path.GetFullPath(Path.Combine(settingsDir, FileName));
        return stores.GetOrAdd(path, p => new PitOptionStore(p));
    }

    /// <summary>
    /// The current contents, with the version of the last change.
    /// </summary>
    public JsonObject Current
    {
        get { lock (gate) return Snapshot(version, cars, lane); }
    }

    /// <summary>
    /// Empty contents in the same shape, with version 0.
    /// </summary>
    public static JsonObject Empty => Snapshot(0, new(), new());

    /// <summary>
    /// Applies one <c>{"cars":{car: {option: value}|null},"lane":{option: value}|null}</c> — only what it names,
    /// null removing it. The first name or value that isn't valid refuses the whole patch.
    /// </summary>
    public bool Patch(JsonObject body, out string? error)
    {
        error = null;
        var parsedCars = new List<(string car, Dictionary<string, string>? options)>();
        Dictionary<string, string>? parsedLane = null;
        var hasLane = false;
        foreach (var (field, node) in body)
        {
            if (field == "cars")
            {
                if (node is not JsonObject obj) { error = "cars must be an object of car number → options"; return false; }
                foreach (var (car, o) in obj)
                {
                    if (!IsCar(car)) { error = $"{car} is not a car number"; return false; }
                    if (o is null) { parsedCars.Add((car, null)); continue; }
                    var options = Options(o, out error);
                    if (options is null) { error = $"car {car}: {error}"; return false; }
                    parsedCars.Add((car, options));
                }
            }
            else if (field == "lane")
            {
                hasLane = true;
                if (node is null) { parsedLane = new(); continue; }
                var options = Options(node, out error);
                if (options is null) { error = $"lane: {error}"; return false; }
                parsedLane = options;
            }
            else { error = $"unknown field {field}"; return false; }
        }
        lock (gate)
        {
            // Validate against the result below; nothing is committed before the whole patch is known to fit.
            var next = new Dictionary<string, Dictionary<string, string>>(cars, StringComparer.Ordinal);
            foreach (var (car, options) in parsedCars)
            {
                if (options is null or { Count: 0 }) next.Remove(car);
                else next[car] = options;
            }
            if (next.Count > MaxCars) { error = $"at most {MaxCars} cars"; return false; }
            cars = next;
            if (hasLane) lane = parsedLane ?? new();
            version++;
            Save();
        }
        return true;
    }

    /// <summary>
    /// A car number of ASCII letters and digits.
    /// </summary>
    private static bool IsCar(string car) => car.Length is > 0 and <= MaxCarNumber && car.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// The options one body names, or null and why: at most sixteen, each name 1 to 32 characters and each value
    /// text, a number or true/false of up to sixty-four characters.
    /// </summary>
    private static Dictionary<string, string>? Options(JsonNode? v, out string? error)
    {
        error = null;
        if (v is not JsonObject o) { error = "an object of options expected"; return null; }
        if (o.Count > MaxKeys) { error = $"at most {MaxKeys} options"; return null; }
        var destination = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, node) in o)
        {
            if (key.Length is > MaxKey or 0) { error = $"an option's name is 1 to {MaxKey} characters"; return null; }
            var text = node is JsonValue jv
                ? jv.TryGetValue<string>(out var s) ? s
                    : jv.TryGetValue<double>(out var d) && double.IsFinite(d) ? d.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : jv.TryGetValue<bool>(out var b) ? b ? "true" : "false" : null
                : null;
            if (text is null) { error = $"{key} must be text, a number or true/false"; return null; }
            if (text.Length > MaxValue) { error = $"{key} is too long (at most {MaxValue} characters)"; return null; }
            destination[key] = text;
        }
        return destination;
    }

    /// <summary>
    /// The contents with a version, as the wire and the file hold them.
    /// </summary>
    private static JsonObject Snapshot(long version, Dictionary<string, Dictionary<string, string>> cars, Dictionary<string, string> lane)
    {
        var outcars = new JsonObject();
        foreach (var (car, options) in cars.OrderBy(x => x.Key, StringComparer.Ordinal)) outcars[car] = Obj(options);
        return new JsonObject { ["version"] = version, ["cars"] = outcars, ["lane"] = Obj(lane) };
    }

    /// <summary>
    /// A dictionary as an object of text values.
    /// </summary>
    private static JsonObject Obj(Dictionary<string, string> d)
    {
        var o = new JsonObject();
        foreach (var (key, value) in d) o[key] = value;
        return o;
    }

    /// <summary>
    /// The contents, or empty where the file is missing, unreadable or not contents.
    /// </summary>
    private static (Dictionary<string, Dictionary<string, string>> Cars, Dictionary<string, string> Lane) Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o)
            {
                var cars = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                if (o["cars"] is JsonObject saved)
                    foreach (var (car, node) in saved)
                        if (cars.Count < MaxCars && IsCar(car) && Options(node, out _) is { Count: > 0 } options) cars[car] = options;
                return (cars, o["lane"] is { } lane && Options(lane, out _) is { } options2 ? options2 : new());
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return (new(), new());
    }

    /// <summary>
    /// The contents without a version, written to a temporary file and moved over the path.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            var o = Snapshot(0, cars, lane);
            o.Remove("version");
            File.WriteAllText(tmp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
