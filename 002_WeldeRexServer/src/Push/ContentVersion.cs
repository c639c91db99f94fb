/*
 * Fingerprints an object as a truncated SHA-256 of its JSON form.
 */
using System.Security.Cryptography;
using System.Text.Json;
using WeldeRex.Contracts;
namespace WeldeRex.Server.Push;
public static class ContentVersion
{
    /// <summary>
    /// Null yields an empty string; otherwise the first eight hash bytes become 16 lowercase hex
    /// characters.
    /// </summary>
    public static string Of<T>(T value) where T : class
        => value is null ? "" : Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, ContractInfo.Json))).Substring(0, 16);
}
