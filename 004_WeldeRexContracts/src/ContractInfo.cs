namespace WeldeRex.Contracts;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Pinned contract version and shared JSON serializer options.
/// Wire keys are snake_case; enums travel by member name.
/// </summary>
public static class ContractInfo
{
    /// <summary>
    /// FloorOf matches this string exactly against the table's keys, so it must be spelled as the
    /// table spells it; "1.19" and "01.19" are different keys.
    /// </summary>
    public const string Version = "1.19";

    public static JsonSerializerOptions Json => CompactOptions;
    public static JsonSerializerOptions JsonIndented => IndentedOptions;

    private static JsonSerializerOptions Make(bool indent)
    {
        // Property names use the serializer's snake_case policy; dictionary
        // keys are left as they are.
        //
        // NumberHandling: allow NaN / ±Infinity named floating-point literals.
        //
        // Encoder: JavaScriptEncoder.UnsafeRelaxedJsonEscaping, so non-ASCII
        // contract strings are not escaped.
        //
        // Converters: enums serialize by member name (snake_case); integer
        // values are still accepted on read.
        var o = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DictionaryKeyPolicy  = null,
            WriteIndented = indent,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true) },
        };
        // Freezing makes the shared instances immutable, so no caller can change settings used by
        // everyone. Populating the default reflection resolver lets them serialize without a
        // resolver being set explicitly.
        o.MakeReadOnly(populateMissingResolver: true);
        return o;
    }

    /// <summary>
    /// Each property returns one cached instance rather than building new options per call, so
    /// serializer metadata is reused.
    /// </summary>
    private static readonly JsonSerializerOptions CompactOptions = Make(false);
    private static readonly JsonSerializerOptions IndentedOptions = Make(true);
}
