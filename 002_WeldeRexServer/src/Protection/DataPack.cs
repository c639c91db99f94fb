using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace WeldeRex.Server.Protection;

/// <summary>
/// The data pack holds track geometry — how a track looks. The file carries,
/// in order: the magic line and separator, a header naming the pack and its
/// version (readable before the contents are), the contents sealed with the
/// product's shared key, and a signature over all of it.
/// </summary>
public static class DataPackFormat
{
    /// <summary>
    /// The demo's map file. It is published inside the sealed pack, not as a
    /// plain file. It holds geometry only.
    /// </summary>
    public const string DemoFile = "demo-mount-panorama-1000.rtdemo";

    public const string Magic = "WELDEREX-PACK 1";

    public const int FormatVersion = 2;

    public const string FileName = "data.rtpack";

    /// <summary>
    /// Searched from the Magic line's own 0x0A, which is the separator's first byte.
    /// </summary>
    public const string Separator = "\n--\n";

    public const int NonceLength = 12;

    public const int TagLength = 16;

    public const int SignatureLength = 64;

    /// <summary>
    /// Returns a pack's parts, verified and decrypted, or why it cannot be read.
    /// With <paramref name="refuseDev"/> set, a pack whose header carries the
    /// dev flag is refused.
    /// </summary>
    public static (DataPackStatus Status, DataPackContents? Contents) Read(
        byte[] file, byte[] signingPublicKey, byte[] aesKey, bool refuseDev)
    {
        if (file is null) return (DataPackStatus.Missing, null);

        try
        {
            var start = BinaryStart(file);
            // Minimum size: two 4-byte length fields, the nonce, the tag and the signature, each
            // of which may still be empty of content.
            if (start < 0
                || file.Length < start + 4 + NonceLength + 4 + TagLength + SignatureLength)
                return (DataPackStatus.BadFormat, null);

            // The signature covers every byte before the last 64, magic and header included, so it
            // is checked before any length field inside is trusted.
            var signed = file.AsSpan(0, file.Length - SignatureLength);
            var signature = file.AsSpan(file.Length - SignatureLength);
            if (!Verify(signed, signature, signingPublicKey)) return (DataPackStatus.BadSignature, null);

            var p = start;
            var headerLength = ReadInt(file, ref p);
            // A negative or oversized header length would read past the signed region; both are
            // refused as a bad format.
            if (headerLength <= 0 || p + headerLength > signed.Length)
                return (DataPackStatus.BadFormat, null);
            var headerBytes = file.AsSpan(p, headerLength).ToArray();
            p += headerLength;

            var nonce = file.AsSpan(p, NonceLength).ToArray();
            p += NonceLength;

            var cipherLength = ReadInt(file, ref p);
            // The cipher must end exactly where the tag ends and the signature begins, so no
            // unsigned or stray bytes sit between them.
            if (cipherLength < 0 || p + cipherLength + TagLength != signed.Length)
                return (DataPackStatus.BadFormat, null);
            var cipher = file.AsSpan(p, cipherLength);
            var tag = file.AsSpan(p + cipherLength, TagLength);

            var header = JsonNode.Parse(headerBytes) as JsonObject;
            var dev = header?["dev"] is JsonValue d && d.TryGetValue<bool>(out var devFlag) && devFlag;
            // The dev flag is read from the header before decryption, so a development pack is
            // refused without needing the key.
            if (dev && refuseDev) return (DataPackStatus.DevRefused, null);
            // A well-formed JSON `null` parses without throwing and the indexers
            // below return null, not a throw — outside the governed catch.
            var format = header?["format"] is JsonValue fv && fv.TryGetValue<int>(out var f) ? f : 1;
            if (format > FormatVersion) return (DataPackStatus.NewerFormat, null);

            var plain = new byte[cipherLength];
            try
            {
                using var gcm = new AesGcm(aesKey, TagLength);
                // The header is passed as associated data, so its dev flag and format are bound to
                // the ciphertext as well as to the signature.
                gcm.Decrypt(nonce, cipher, tag, plain, headerBytes);
            }
            catch (CryptographicException)
            {
                return (DataPackStatus.CannotDecrypt, null);
            }
            var json = JsonNode.Parse(plain) as JsonObject;
            // The decrypted buffer is wiped once parsed; the parsed JSON tree still holds the
            // contents.
            CryptographicOperations.ZeroMemory(plain);
            if (json is null) return (DataPackStatus.BadFormat, null);

            var tracks = new Dictionary<string, PackedTrack>(StringComparer.OrdinalIgnoreCase);
            // A missing or non-object "tracks" yields an empty set; entries without a string
            // "json" are skipped and duplicate ids differing only in case keep the last one.
            foreach (var (id, node) in (json["tracks"] as JsonObject ?? new JsonObject()))
                if (node is JsonObject t && t["json"] is JsonValue jv && jv.TryGetValue<string>(out var doc))
                    tracks[id] = new PackedTrack(
                        t["index"] is JsonValue iv && iv.TryGetValue<int>(out var i) ? i : -1, doc,
                        t["outline"] is JsonValue ov && ov.TryGetValue<string>(out var o) ? o : null);

            // An empty demo string means no demo; malformed base64 throws FormatException and the
            // pack is reported as BadFormat.
            byte[]? demo = json["demo"] is JsonValue dv && dv.TryGetValue<string>(out var demoB64) && demoB64.Length > 0
                ? Convert.FromBase64String(demoB64) : null;
            return (DataPackStatus.Ok, new DataPackContents(
                tracks, Texts(json["categories"]), Texts(json["templates"]),
                header?["version"]?.GetValue<string>() ?? "",
                dev, format, demo));
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidOperationException
                                  or System.Text.Json.JsonException or IndexOutOfRangeException)
        {
            return (DataPackStatus.BadFormat, null);
        }
    }

    public static int BinaryStart(byte[] file)
    {
        var magic = Encoding.ASCII.GetBytes(Magic + "\n");
        if (file.Length < magic.Length || !file.AsSpan(0, magic.Length).SequenceEqual(magic)) return -1;
        var sep = Encoding.ASCII.GetBytes(Separator);
        var i = file.AsSpan(magic.Length - 1).IndexOf(sep);
        // Searching from the magic line's final newline lets a header-less file, "WELDEREX-PACK
        // 1\n--\n", still match; the result is the offset just after the separator.
        return i < 0 ? -1 : magic.Length - 1 + i + sep.Length;
    }

    /// <summary>
    /// Ed25519, 64 bytes. .NET has none of its own (only ECDsa), so the
    /// BouncyCastle library does it here.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, byte[] publicKey)
    {
        // Ed25519 public keys are 32 bytes; any other length fails verification rather than
        // throwing.
        if (publicKey.Length != 32 || signature.Length != SignatureLength) return false;
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        var bytes = data.ToArray();
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        return verifier.VerifySignature(signature.ToArray());
    }

    private static int ReadInt(byte[] b, ref int p)
    {
        // Little-endian 32-bit read. A top byte of 0x80 or more yields a negative value, which the
        // callers reject.
        var value = b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24);
        p += 4;
        return value;
    }

    private static Dictionary<string, string> Texts(JsonNode? node)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Non-string values are dropped; ids compare case-insensitively.
        foreach (var (id, text) in node as JsonObject ?? new JsonObject())
            if (text is JsonValue jv && jv.TryGetValue<string>(out var s)) result[id] = s;
        return result;
    }
}

/// <summary>One track's geometry, plus the outline icon when the track has
/// one on record.</summary>
public sealed record PackedTrack(int OutlineIndex, string Json, string? Outline = null);

public sealed record DataPackContents(
    IReadOnlyDictionary<string, PackedTrack> Tracks,
    IReadOnlyDictionary<string, string> Categories,
    IReadOnlyDictionary<string, string> Templates,
    string Version,
    bool Dev,
    int Format = 1,
    byte[]? Demo = null)
{
    /// <summary>
    /// Counts tracks that carry an outline icon, not the largest outline index.
    /// </summary>
    public int OutlineCount => Tracks.Values.Count(t => t.Outline is not null);
}
