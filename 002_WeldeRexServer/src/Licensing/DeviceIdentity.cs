using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WeldeRex.Server.Licensing;

/// <summary>
/// A STABLE identifier for THIS installation — what a device record is keyed on.
///
/// THE KEY IS ALREADY A HASH, deliberately. Windows exposes MachineGuid to any process and it is the
/// SAME value across users — sent raw it would be a correlatable identifier. What leaves the machine is
/// sha256(Prefix + MachineGuid), 64 lowercase hex: stable across updates and reinstalls on the same
/// machine. The prefix is part of the hashed input so a future v2 cannot collide.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// This prefix is part of the hashed input, so changing it changes every device identifier.
    /// </summary>
    public const string Prefix = "allavel-device-v1:";
    public const int MaxNameLength = 100;

    /// <summary>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, read-only and never written. The
    /// 64-bit registry view is used so a 32-bit and a 64-bit process read the same key.
    /// Null when it cannot be read, and the caller must DEGRADE (no device reporting), not invent one.</summary>
    public static string? Current()
    {
        if (!OperatingSystem.IsWindows()) return null;       // Windows only
        try
        {
            // Without the explicit 64-bit view, a 32-bit process would be redirected to
            // WOW6432Node and could read another value.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A blank or non-string MachineGuid gives null rather than the hash of an empty value.
            return k?.GetValue("MachineGuid") is string guid && guid.Trim().Length > 0 ? Of(guid) : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { return null; }
    }

    /// <summary>The hash, factored out so it is directly checkable.</summary>
    public static string Of(string machineGuid)
        => Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(Prefix + machineGuid)));

    /// <summary>Default name at first registration — always OVERWRITABLE and never sent as identity.
    /// It exists only to make the device list readable. Control characters stripped: it reaches an
    /// operator surface and must not carry terminal-hostile bytes.</summary>
    public static string DefaultName() => CleanName(Environment.MachineName) ?? "Timing laptop";

    public static string? CleanName(string? name)
    {
        if (name is null) return null;
        // Trim runs after control characters are removed, so a name that is only control
        // characters and spaces ends up empty and gives null.
        var clean = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // After cutting to 100 characters the end is trimmed again, so the result can be shorter
        // than 100 but never ends in a space.
        if (clean.Length > MaxNameLength) clean = clean[..MaxNameLength].TrimEnd();
        return clean.Length == 0 ? null : clean;
    }
}
