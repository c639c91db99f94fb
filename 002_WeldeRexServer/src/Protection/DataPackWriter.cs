/*
 * Writes a pack in this order: an ASCII notice ending in a "--" line, the header length and JSON,
 * a 12-byte nonce, the ciphertext length and ciphertext, a 16-byte tag, and finally an Ed25519
 * signature over every byte before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace WeldeRex.Server.Protection;

/// <summary>
/// Pack side of the format - DataPackFormat reads it back. Writes the notice, the header, the data
/// under AES-GCM with the header as associated data, and an Ed25519 signature over all of it.
/// </summary>
public static class DataPackWriter
{
    public static byte[] Write(byte[] plain, string notice, byte[] privateSeed, byte[] publicKey,
        byte[] aesKey, bool dev, string version, int format = 2)
    {
        // keyId is the first 16 hex characters of the SHA-256 of the public key, in lower case.
        var keyId = Convert.ToHexString(SHA256.HashData(publicKey))[..16].ToLowerInvariant();
        var head = new JsonObject
        {
            ["format"] = format,
            ["version"] = version,
            ["created"] = DateTime.UtcNow.ToString("o"),
            ["dev"] = dev,
            ["keyId"] = keyId,
        }.ToJsonString();
        var headBytes = Encoding.UTF8.GetBytes(head);

        // A fresh random nonce is drawn on each call, because AES-GCM must not use the same nonce
        // twice under one key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        // The header is passed as associated data, so it stays readable but any change to it makes
        // decryption fail.
        using (var gcm = new AesGcm(aesKey, 16))
            gcm.Encrypt(nonce, plain, ct, tag, headBytes);

        // A "--" line inside the notice becomes "- -", so the notice cannot end early at the
        // separator.
        var body = "WELDEREX-PACK 1\n" + Ascii(notice.Replace("\r\n", "\n").Replace("\n--\n", "\n- -\n")) + "\n--\n";
        var bodyBytes = Encoding.ASCII.GetBytes(body);

        using var outer = new MemoryStream();
        outer.Write(bodyBytes);
        // Both lengths are 4-byte little-endian integers.
        WriteInt(outer, headBytes.Length); outer.Write(headBytes);
        outer.Write(nonce);
        WriteInt(outer, ct.Length); outer.Write(ct);
        outer.Write(tag);

        var signed = outer.ToArray();
        outer.Write(Sign(signed, privateSeed));
        return outer.ToArray();
    }

    public static byte[] Sign(byte[] data, byte[] privateSeed)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateSeed, 0));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Every character at or above 128 becomes '?', so "é" is written as "?".
    /// </summary>
    private static string Ascii(string s) => new(System.Linq.Enumerable.Select(s, c => c < 128 ? c : '?').ToArray());

    private static void WriteInt(Stream s, int v) { s.WriteByte((byte)v); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 24)); }
}
