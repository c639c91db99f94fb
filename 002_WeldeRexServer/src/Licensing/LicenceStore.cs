using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRex.Server.Licensing;

// What the station remembers about the signed-in licence: the server session (its credential; the
// licence itself is bound to a device, not to this person), the device name it last registered, the
// signed licence, and the highest "now" the station has ever seen -- the clock-rollback defence's
// memory. All of it lives beside the station -- under ProgramData, machine-wide -- encrypted with
// DPAPI for this machine.
public sealed record StoredLicence
{
  [JsonPropertyName("session")]
  public string Session { get; init; }

  [JsonPropertyName("email")]
  public string Email { get; init; }

  [JsonPropertyName("session_expires_at")]
  public DateTimeOffset? SessionExpiresAt { get; set; }

  // The licence itself, as signed by the server.
  [JsonPropertyName("licence")]
  public string Licence { get; init; }

  // The name the device last registered under.
  [JsonPropertyName("device_name")]
  public string DeviceName { get; set; }

  // The highest "now" this station has proof the real time reached (UTC).
  [JsonPropertyName("highest_time_seen")]
  public DateTimeOffset HighestTimeSeen { get; set; }

  // The last reason the server gave for refusing.
  [JsonPropertyName("last_error")]
  public string LastError { get; set; }

  /// <summary>
  /// Shared instance; init-only properties keep it from being altered. A missing or unreadable
  /// cache reads as this, with every field null and HighestTimeSeen at its default.
  /// </summary>
  public static StoredLicence Empty { get; } = new();
}

// The licence token cache: one machine-wide file (this product's name inside
// %ProgramData%\Allavel) encrypted with DPAPI in the "local machine" scope, so it is opaque to
// hand-editing and a copied file is useless on another machine. Reads and writes are serialised
// under one lock, and writes go through a temporary file.
public sealed class LicenceStore
{
  public const string FileName = "licence.dat";

  // The purpose string binds the cipher to this product.
  private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WeldeRex licence store v1");

  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
  };

  private readonly string _folder;
  private readonly string _path;
  private readonly object _lock = new();

  public LicenceStore(string folder = null)
  {
    _folder = folder ?? DefaultFolder();
    _path = System.IO.Path.Combine(_folder, FileName);
  }

  public string Folder => _folder;

  public string Path => _path;

  // The station's folder inside ProgramData (machine-wide).
  public static string DefaultFolder()
    => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      "Allavel", "Timing");

  public StoredLicence Read()
  {
    lock (_lock)
    {
      try
      {
        if (!File.Exists(_path))
          return StoredLicence.Empty;

        // DPAPI in LocalMachine scope: another machine fails with CryptographicException and is
        // caught below.
        var bytes = Unprotect(File.ReadAllBytes(_path));
        // A file that holds the JSON literal null deserialises to null and becomes Empty.
        return JsonSerializer.Deserialize<StoredLicence>(bytes, JsonOptions) ?? StoredLicence.Empty;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
        CryptographicException or JsonException or PlatformNotSupportedException)
      {
        // Unreadable on this machine -- treated as signed out.
        return StoredLicence.Empty;
      }
    }
  }

  // Persists the record; returns false when it cannot be written.
  public bool Write(StoredLicence stored)
  {
    lock (_lock)
    {
      try
      {
        // Creates the folder and sets its access rules only the first time; an existing folder is
        // left as it is.
        CreateFolder();
        var bytes = Protect(JsonSerializer.SerializeToUtf8Bytes(stored, JsonOptions));

        // Write-then-move, so a crash mid-write never leaves a half-file that reads as signed out.
        var temp = _path + ".tmp";
        // A fixed temporary name; the lock serialises writers only within this store instance.
        File.WriteAllBytes(temp, bytes);
        // On the same volume the replace is a rename, so readers see the old file or the new one,
        // never a mix.
        File.Move(temp, _path, overwrite: true);
        return true;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
        CryptographicException or PlatformNotSupportedException)
      {
        return false;
      }
    }
  }

  // Atomic load-modify-save under the store lock.
  public StoredLicence Update(Func<StoredLicence, StoredLicence> change)
  {
    lock (_lock)
    {
      // Read and Write take the same lock again on this thread; Monitor is re-entrant, so this
      // does not deadlock.
      var next = change(Read());
      // Write's result is not checked: the new record is returned even when it was not saved.
      Write(next);
      return next;
    }
  }

#pragma warning disable CA1416 // each of these checks OperatingSystem.IsWindows()
  private static byte[] Protect(byte[] plain)
  {
    // Reading on a non-Windows system hits this, and the catch in Read turns it into signed out.
    if (!OperatingSystem.IsWindows())
      throw new PlatformNotSupportedException("the licence store is Windows DPAPI");

    return ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
  }

  private static byte[] Unprotect(byte[] cipher)
  {
    if (!OperatingSystem.IsWindows())
      throw new PlatformNotSupportedException("the licence store is Windows DPAPI");

    return ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
  }

  // The folder is shared by every account on the machine, so grant the well-known BUILTIN\Users
  // group modify rights on it -- SYSTEM and Administrators keep theirs from the inherited ACL.
  // Best-effort: a locked-down machine may refuse the change.
  private void CreateFolder()
  {
    // Only a folder this call creates gets the extra rule; a folder that already exists keeps its
    // current access rules.
    if (Directory.Exists(_folder))
      return;

    var dir = Directory.CreateDirectory(_folder);

    if (!OperatingSystem.IsWindows())
      return;

    try
    {
      var acl = dir.GetAccessControl();
      // Modify, not FullControl: users can replace the file but cannot change the folder's
      // permissions. The inherit flags pass the rule on to the file and the temporary file.
      acl.AddAccessRule(new FileSystemAccessRule(
        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
        FileSystemRights.Modify,
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
        PropagationFlags.None,
        AccessControlType.Allow));
      dir.SetAccessControl(acl);
    }
    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or
      InvalidOperationException or PlatformNotSupportedException)
    {
      // Best effort: the folder inherits ProgramData's permissions regardless.
    }
  }
#pragma warning restore CA1416
}
