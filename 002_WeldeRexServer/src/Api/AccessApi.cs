/*
 * Defines three immutable records for phone access: a status with its words, a candidate network
 * address with adapter details, and a fuller access record that adds network, category and fix
 * suggestions.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net.Sockets;
using Microsoft.AspNetCore.Routing;

namespace WeldeRex.Server.Api;

public sealed record PhoneAccessStatusInfo
{
    /// <summary>
    /// Starts as "checking" until a value is set, matching PhoneAccessInfo.Status.
    /// </summary>
    public string Status { get; init; } = "checking";
    public string Words { get; init; } = "";
}

public sealed record PhoneCandidateInfo
{
    public string Address { get; init; } = "";
    public string Adapter { get; init; } = "";
    public string Description { get; init; } = "";
    public string Kind { get; init; } = "other";
    public bool Gateway { get; init; }
}

public sealed record PhoneAccessInfo
{
    public string Status { get; init; } = "checking";
    public string Words { get; init; } = "";
    public string? Network { get; init; }
    public string? Category { get; init; }
    public string? Fix { get; init; }
    public string? AltFix { get; init; }
    public bool Watching { get; init; }
    public string? FixNote { get; init; }
}
