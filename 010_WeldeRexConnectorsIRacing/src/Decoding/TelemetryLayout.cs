/*
 * Maps telemetry variables by name and reads their values from raw little-endian buffers as
 * doubles. A layout comes from live variables via the constructor or from a recording's header
 * JSON via FromHeaderJson. HeaderJson writes that same JSON shape, so a layout written by
 * HeaderJson round-trips through FromHeaderJson. Read then uses a variable's offset, type and
 * count to pull one element out of a telemetry buffer.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using WeldeRex.Connectors.IRacing.Sdk;

namespace WeldeRex.Connectors.IRacing.Decoding;

/// <summary>
/// Variables de telemetría y su capa de lectura. El layout se construye desde un enlace vivo
/// o desde el documento JSON de cabecera de una grabación.
/// </summary>
public sealed class TelemetryLayout
{
    private readonly Dictionary<string, IrsdkVar> _byName;

    public TelemetryLayout(IReadOnlyList<IrsdkVar> vars, int? utcOffsetMinutes = null, bool namesRemoved = false)
    {
        Vars = vars;
        _byName = new Dictionary<string, IrsdkVar>(StringComparer.Ordinal);
        // TryAdd keeps the first variable when names repeat, so Var and Has see only that one,
        // while Vars still lists every entry.
        foreach (var v in vars) _byName.TryAdd(v.Name, v);
        UtcOffsetMinutes = utcOffsetMinutes;
        NamesRemoved = namesRemoved;
    }

    public IReadOnlyList<IrsdkVar> Vars { get; }
    public int? UtcOffsetMinutes { get; }
    public bool NamesRemoved { get; }

    public bool Has(string name) => _byName.ContainsKey(name);
    public IrsdkVar? Var(string name) => _byName.GetValueOrDefault(name);

    /// <summary>Reconstruye el layout desde el documento JSON de cabecera (.ibt o .binl).</summary>
    public static TelemetryLayout FromHeaderJson(ReadOnlySpan<byte> json)
    {
        // The span is copied into an array because Parse takes memory, not a span.
        using var doc = JsonDocument.Parse(json.ToArray());
        var root = doc.RootElement;
        var vars = new List<IrsdkVar>();
        // A missing or non-array "vars" gives an empty layout rather than an error.
        if (root.TryGetProperty("vars", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in arr.EnumerateArray())
            {
                // Missing fields fall back to defaults: no "type" becomes "", which ParseVarType
                // turns into Char; no offset gives 0; no count gives 1.
                vars.Add(new IrsdkVar(
                    ParseVarType(e.TryGetProperty("type", out var t) ? t.GetString() ?? "" : ""),
                    e.TryGetProperty("offset", out var o) ? o.GetInt32() : 0,
                    e.TryGetProperty("count", out var c) ? c.GetInt32() : 1,
                    CountAsTime: e.TryGetProperty("count_as_time", out var ct) && ct.ValueKind == JsonValueKind.True,
                    Name: e.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    Desc: e.TryGetProperty("desc", out var d) ? d.GetString() ?? "" : "",
                    Unit: e.TryGetProperty("unit", out var u) ? u.GetString() ?? "" : ""));
            }
        }
        // Null when the key is absent or not a number.
        var offset = root.TryGetProperty("utc_offset_min", out var off) && off.ValueKind == JsonValueKind.Number ? off.GetInt32() : (int?)null;
        // Only a literal JSON true counts; a string "true" gives false.
        var rm = root.TryGetProperty("names_removed", out var nrm) && nrm.ValueKind == JsonValueKind.True;
        return new TelemetryLayout(vars, offset, rm);
    }

    /// <summary>Construye el documento JSON de cabecera de un ibt a partir del layout en vivo.</summary>
    public static byte[] HeaderJson(IrsdkHeader h, IReadOnlyList<IrsdkVar> vars, DateTime nowUtc, string tool, int hz, bool namesRemoved, int utcOffsetMinutes)
    {
        using var ms = new MemoryStream();
        using var w = new Utf8JsonWriter(ms);
        w.WriteStartObject();
        w.WriteNumber("format", 1);
        w.WriteString("tool", tool);
        // Round-trip "O" format with the invariant culture keeps the timestamp parseable
        // regardless of machine locale.
        w.WriteString("started_utc", nowUtc.ToString("O", CultureInfo.InvariantCulture));
        w.WriteNumber("hz", hz);
        w.WriteBoolean("names_removed", namesRemoved);
        w.WriteNumber("utc_offset_min", utcOffsetMinutes);
        w.WriteStartObject("irsdk");
        w.WriteNumber("ver", h.Ver); w.WriteNumber("tick_rate", h.TickRate);
        w.WriteNumber("num_vars", h.NumVars); w.WriteNumber("buf_len", h.BufLen);
        w.WriteEndObject();
        w.WriteStartArray("vars");
        foreach (var v in vars)
        {
            w.WriteStartObject();
            w.WriteString("name", v.Name);
            // Lower-case enum names, so BitField is written as "bitfield", which ParseVarType maps
            // back.
            w.WriteString("type", v.Type.ToString().ToLowerInvariant());
            w.WriteNumber("offset", v.Offset);
            w.WriteNumber("count", v.Count);
            w.WriteBoolean("count_as_time", v.CountAsTime);
            w.WriteString("unit", v.Unit);
            w.WriteString("desc", v.Desc);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
        // The writer buffers output, so it must be flushed before ToArray or the stream may be
        // empty or truncated.
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Matches names case-insensitively; a numeric string such as "4" is cast directly, giving
    /// Float, and any other text falls back to Char.
    /// </summary>
    private static IrsdkVarType ParseVarType(string s) => s.ToLowerInvariant() switch
    {
        "char" => IrsdkVarType.Char,
        "bool" => IrsdkVarType.Bool,
        "int" => IrsdkVarType.Int,
        "bitfield" => IrsdkVarType.BitField,
        "float" => IrsdkVarType.Float,
        "double" => IrsdkVarType.Double,
        _ => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? (IrsdkVarType)v : IrsdkVarType.Char,
    };

    /// <summary>
    /// Lee una variable de un buffer de telemetría como double (sin importar el tipo nativo).
    /// null si la variable no existe o cae fuera del buffer.
    /// </summary>
    public double? Read(ReadOnlySpan<byte> buf, IrsdkVar? v, int index = 0)
    {
        // Index must lie within the variable's element count; an array var with Count 3 accepts
        // indices 0 to 2.
        if (v is null || index < 0 || index >= v.Count) return null;
        var sz = IrsdkLayout.Size(v.Type);
        // Elements are packed back to back, so index 2 starts two element sizes past Offset.
        var off = v.Offset + index * sz;
        // Rejects reads that would run past the buffer end, such as a truncated frame.
        if (off < 0 || off + sz > buf.Length) return null;
        var s = buf.Slice(off);
        // Char and Bool return the raw byte value; BitField is read unsigned so a set high bit
        // stays positive.
        return v.Type switch
        {
            IrsdkVarType.Char => buf[off],
            IrsdkVarType.Bool => buf[off],
            IrsdkVarType.Int => BinaryPrimitives.ReadInt32LittleEndian(s),
            IrsdkVarType.BitField => BinaryPrimitives.ReadUInt32LittleEndian(s),
            IrsdkVarType.Float => BinaryPrimitives.ReadSingleLittleEndian(s),
            IrsdkVarType.Double => BinaryPrimitives.ReadDoubleLittleEndian(s),
            _ => buf[off],
        };
    }
}
