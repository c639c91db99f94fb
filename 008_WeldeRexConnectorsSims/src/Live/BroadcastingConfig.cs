using System.Text;
using System.Text.Json;

namespace WeldeRex.Connectors.Sims.Live;

/// <summary>
/// What ACC's <c>broadcasting.json</c> must contain for the binary UDP feed to be on.
/// </summary>
/// <remarks>
/// The file lives at <c>Documents\Assetto Corsa Competizione\Config\broadcasting.json</c>.
/// Without <c>"updListenerPort"</c> set above zero ACC sends nothing at all.
/// </remarks>
public sealed record BroadcastingConfig(int Port, string ConnectionPassword, string CommandPassword)
{
    /// <summary>
    /// Where ACC looks for the file.
    /// </summary>
    public static string DefaultPath => PathIn(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

    /// <summary>
    /// Where ACC looks for the file, given the Documents folder.
    /// </summary>
    public static string PathIn(string documents)
        => Path.Combine(documents, "Assetto Corsa Competizione", "Config", "broadcasting.json");

    /// <summary>
    /// What is offered to be written when the file is missing.
    /// </summary>
    /// <remarks>
    /// The port and the connection password are ACC's own defaults; the command password is left
    /// blank.
    /// </remarks>
    public static BroadcastingConfig  Suggested => new BroadcastingConfig(9000, "asd", "");

    /// <summary>
    /// True when ACC will actually send the binary feed.
    /// </summary>
    /// <remarks>
    /// Only a port above zero turns the feed on.
    /// </remarks>
    public bool Enabled => Port > 0;

    /// <summary>
    /// Reads ACC's file.
    /// </summary>
    /// <remarks>
    /// ACC writes it in UTF-16 LE with a byte-order mark, but a copy that has passed through
    /// another editor may have lost the mark, so the encoding is sniffed.
    /// </remarks>
    /// <returns>
    /// <c>null</c> when there is no file, or when it is not readable JSON: the two mean the same
    /// thing to the caller, which is to create it.
    /// </returns>
    public static BroadcastingConfig? Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Any of the three encodings is turned into text first, so the parser only ever sees a
            // string and never a byte-order mark.
            using var document = JsonDocument.Parse(DecodeText(File.ReadAllBytes(path)));
            var root = document.RootElement;

            // A missing field, or one that is not a string (a number, say), reads as empty rather
            // than failing the load.
            static string Field(JsonElement obj, string name)
                => obj.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? ""
                    : "";

            // A port that is missing, not a number or outside the Int32 range reads as zero, which
            // leaves the feed off.
            var port = root.TryGetProperty("updListenerPort", out var portValue)
                       && portValue.TryGetInt32(out var parsed)
                ? parsed
                : 0;

            return new BroadcastingConfig(
                port,
                Field(root, "connectionPassword"),
                Field(root, "commandPassword"));
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes ACC's file, after keeping a copy of whatever was there.
    /// </summary>
    /// <remarks>
    /// The file is written as UTF-16 LE with a byte-order mark.
    /// </remarks>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        if (File.Exists(path))
        {
            // The previous file is kept beside it, and each save replaces that copy with whatever
            // was there just before.
            File.Copy(path, path + ".before-allavel", overwrite: true);
        }

        // The passwords go in as JSON strings, with quotes and backslashes escaped.
        var json =
            $"{{\r\n" +
            $"    \"updListenerPort\": {Port},\r\n" +
            $"    \"connectionPassword\": {JsonSerializer.Serialize(ConnectionPassword)},\r\n" +
            $"    \"commandPassword\": {JsonSerializer.Serialize(CommandPassword)}\r\n" +
            $"}}";

        File.WriteAllText(path, json, new UnicodeEncoding(bigEndian: false, byteOrderMark: true));
    }

    /// <summary>
    /// Decodes a JSON file that may be UTF-16, UTF-8 or neither.
    /// </summary>
    public static string DecodeText(byte[] b)
    {
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        }

        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
        {
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        }

        // UTF-16 without a mark carries a NUL after an ASCII character; anything else is read as
        // UTF-8.
        if (b.Length >= 2 && b[1] == 0x00 && b[0] != 0x00)
        {
            return Encoding.Unicode.GetString(b);
        }

        return Encoding.UTF8.GetString(b);
    }
}
