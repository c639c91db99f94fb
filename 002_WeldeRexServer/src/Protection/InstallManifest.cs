/*
 * Checks the installed program folder against a signed list of SHA-256 file hashes. The manifest
 * file is a JSON body, then a marker line, then a Base64 signature checked with
 * DataPackFormat.Verify. An absent file gives NoManifest. Every other failure gives Changed, with
 * the reason in detail, and the first failing file stops the check.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WeldeRex.Server.Protection;

/// <summary>
/// The install manifest (install.manifest): a SHA-256 of each listed file of the program folder,
/// followed by a signature over the list.
///
/// The check verifies the signature first, then every hash it lists.
/// </summary>
public static class InstallManifest
{
    public const string FileName = "install.manifest";
    public const string Kind = "allavel-install-manifest";
    public const string SignatureMarker = "\n--signature--\n";

    public static InstallCheck Check(string appBase, byte[] publicKey, bool refuseDev, out string detail)
    {
        detail = "";
        var path = Path.Combine(appBase, FileName);
        if (!File.Exists(path)) { detail = "no install manifest"; return InstallCheck.NoManifest; }

        try
        {
            var bytes = File.ReadAllBytes(path);
            var marker = Encoding.ASCII.GetBytes(SignatureMarker);
            // The first occurrence of the marker splits the body from the signature.
            var at = bytes.AsSpan().IndexOf(marker);
            if (at < 0) { detail = "manifest without a signature"; return InstallCheck.Changed; }

            var body = bytes.AsSpan(0, at).ToArray();
            // Trim drops newlines around the Base64 text, and malformed Base64 throws a
            // FormatException that the catch below turns into Changed.
            var signature = Convert.FromBase64String(Encoding.ASCII
                .GetString(bytes, at + marker.Length, bytes.Length - at - marker.Length).Trim());
            // The signature is verified before the JSON is parsed, so nothing from an unsigned
            // body is acted on.
            if (!DataPackFormat.Verify(body, signature, publicKey))
            { detail = "manifest signature does not verify"; return InstallCheck.Changed; }
            if (JsonNode.Parse(body) is not JsonObject manifest
                || manifest["kind"]?.GetValue<string>() != Kind
                || manifest["files"] is not JsonObject files)
            { detail = "not an install manifest"; return InstallCheck.Changed; }

            // The dev flag counts only when refuseDev is set and the value is a JSON true, so a
            // missing or non-boolean value passes.
            if (refuseDev && manifest["dev"] is JsonValue dev && dev.TryGetValue<bool>(out var isDev) && isDev)
            { detail = "manifest made with the development key"; return InstallCheck.Changed; }

            var appFull = Path.GetFullPath(appBase);
            foreach (var (rel, node) in files)
            {
                // Paths use '/' in the manifest and are resolved to full paths, so "../x" ends up
                // outside the folder and fails the prefix test.
                var full = Path.GetFullPath(Path.Combine(appFull, rel.Replace('/', Path.DirectorySeparatorChar)));
                if (!full.StartsWith(appFull, StringComparison.OrdinalIgnoreCase))
                { detail = "manifest names a file outside the program folder: " + rel; return InstallCheck.Changed; }
                if (!File.Exists(full)) { detail = "missing: " + rel; return InstallCheck.Changed; }
                // Hashes are compared without regard to case, and a null entry never matches. A
                // non-string entry throws InvalidOperationException, which is reported as
                // unreadable.
                if (!string.Equals(Sha256(full), node?.GetValue<string>(), StringComparison.OrdinalIgnoreCase))
                { detail = "changed: " + rel; return InstallCheck.Changed; }
            }
            return InstallCheck.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException or System.Text.Json.JsonException)
        {
            detail = "manifest unreadable (" + e.GetType().Name + ")"; return InstallCheck.Changed;
        }
    }

    public static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Whether the program folder lies under Program Files or Program Files (x86).
    /// </summary>
    public static bool InProgramFiles(string appBase)
    {
        var app = Path.GetFullPath(appBase);
        string[] paths = [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        ];
        foreach (var pf in paths)
            if (pf.Length > 0 && app.StartsWith(pf.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
