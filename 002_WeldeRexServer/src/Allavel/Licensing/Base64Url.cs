/*
 * Converts bytes to and from the base64url alphabet, dropping '=' padding when encoding and
 * restoring it before decoding.
 */
namespace Allavel.Licensing;

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string s)
    {
        string padded = s.Replace('-', '+').Replace('_', '/');
        // A remainder of 1 cannot come from any byte count. A 1-byte input encodes to 2
        // characters, so it gets "==" back.
        padded = (padded.Length % 4) switch
        {
            2 => padded + "==",
            3 => padded + "=",
            0 => padded,
            _ => throw new FormatException("Invalid base64url."),
        };
        return Convert.FromBase64String(padded);
    }
}
