using System;
using System.Collections.Generic;

namespace WeldeRex.Server.Api;

/// <summary>What the laptop screen shows about reaching it from phones: the link,
/// the addresses it can be chosen from, the access status and who is connected.</summary>
public sealed record PhonesInfo
{
    /// <summary>
    /// Null when no address is chosen, and then Address is null as well.
    /// </summary>
    public string? Url { get; init; }        // what to type in: http://<address>:<port>/
    public string? Address { get; init; }    // the address, without scheme or port
    public int Port { get; init; }
    /// <summary>
    /// Set to "you" only when PickedByUser is true.
    /// </summary>
    public string ChosenBy { get; init; } = "auto"; // "auto" or "you"
    public IReadOnlyList<PhoneCandidateInfo> Candidates { get; init; } = Array.Empty<PhoneCandidateInfo>();
    public PhoneAccessInfo Access { get; init; } = new();
    /// <summary>
    /// Counted by PhoneService; it need not equal the length of Clients.
    /// </summary>
    public int Connected { get; init; }
    /// <summary>What the laptop screen shows under "connected": one line each.</summary>
    public IReadOnlyList<PhoneClientInfo> Clients { get; init; } = Array.Empty<PhoneClientInfo>();
    /// <summary>Version of the network picture, so a screen can tell it changed.</summary>
    public int NetworkVersion { get; init; }
}

/// <summary>What a phone is shown about the link: no access notes, no rows it
/// could not use.</summary>
public sealed record PhonesRemoteInfo
{
    /// <summary>
    /// Built the same way as PhonesInfo.Url, so phone and laptop show the same link.
    /// </summary>
    public string? Url { get; init; }
    public int Connected { get; init; }
    public PhoneAccessStatusInfo Access { get; init; } = new();
}

/// <summary>One connected device, as the laptop screen lists it: the address it
/// is reached on and what it calls itself.</summary>
public sealed record PhoneClientInfo
{
    public string Address { get; init; } = "";
    /// <summary>
    /// Set to "Device" when the device gives no name of its own.
    /// </summary>
    public string Name { get; init; } = "Device";
    /// <summary>What the device last reported it is showing, if anything.</summary>
    public string? Display { get; init; }
    /// <summary>
    /// In UTC, for the screen to convert to local time.
    /// </summary>
    public DateTime SinceUtc { get; init; }
}
