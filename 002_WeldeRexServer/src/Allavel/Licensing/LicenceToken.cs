/*
 * Creates and checks signed licence tokens of the form "RVL1.<payload>.<signature>". Sign
 * serialises the claims to UTF-8 JSON, signs those bytes with Ed25519 and base64url-encodes both
 * parts. TryVerify reverses this and checks the signature before any JSON is parsed.
 * GenerateKeyPair and PublicKeyFromSeed supply the 32-byte keys the other two methods expect.
 */
namespace Allavel.Licensing;

public static class LicenceToken
{
    public const string Prefix = "RVL1";

    public static string Sign(LicenceClaims claims, byte[] privateKeySeed)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // Ed25519 private keys are 32-byte seeds, so any other length is rejected before signing.
        if (privateKeySeed == null || privateKeySeed.Length != 32)
            throw new ArgumentException("Ed25519 private key seed must be 32 bytes.", nameof(privateKeySeed));
        byte[] payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            claims, Serialization.JsonContext.Default.LicenceClaims);
        var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        signer.Init(true, new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(privateKeySeed, 0));
        // The signature covers the exact serialised bytes. Verification must therefore use the
        // payload bytes as transmitted, not a re-serialisation of the claims.
        signer.BlockUpdate(payload, 0, payload.Length);
        byte[] sig = signer.GenerateSignature();
        return $"{Prefix}.{Base64Url.Encode(payload)}.{Base64Url.Encode(sig)}";
    }

    public static bool TryVerify(string? token, byte[]? publicKey, out LicenceClaims? claims)
    {
        claims = null;
        // Every malformed input returns false instead of throwing, and claims stays null.
        if (string.IsNullOrEmpty(token) || publicKey == null || publicKey.Length != 32) return false;
        string[] parts = token.Split('.');
        if (parts.Length != 3 || parts[0] != Prefix) return false;
        byte[] payload, sig;
        try { payload = Base64Url.Decode(parts[1]); sig = Base64Url.Decode(parts[2]); }
        catch (FormatException) { return false; }
        // Ed25519 signatures are always 64 bytes, so other lengths fail without running the
        // verifier.
        if (sig.Length != 64) return false;
        var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(payload, 0, payload.Length);
        // The payload is deserialised only after the signature has been checked.
        if (!verifier.VerifySignature(sig)) return false;
        try { claims = System.Text.Json.JsonSerializer.Deserialize(payload, Serialization.JsonContext.Default.LicenceClaims); }
        catch (System.Text.Json.JsonException) { return false; }
        return claims != null;
    }

    public static (byte[] PrivateKeySeed, byte[] PublicKey) GenerateKeyPair()
    {
        var priv = new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(
            new Org.BouncyCastle.Security.SecureRandom());
        // The encoded private key is the 32-byte seed that Sign and PublicKeyFromSeed take.
        return (priv.GetEncoded(), priv.GeneratePublicKey().GetEncoded());
    }

    public static byte[] PublicKeyFromSeed(byte[] privateKeySeed) =>
        new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(privateKeySeed, 0).GeneratePublicKey().GetEncoded();
}
