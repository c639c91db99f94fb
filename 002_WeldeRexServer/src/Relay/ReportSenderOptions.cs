/*
 * Holds the sender's tuning and test settings, plus the per-file status records that PhoneStatus
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using WeldeRex.Reports;
using WeldeRex.Contracts;

namespace WeldeRex.Server.Relay;

public sealed record ReportSenderOptions
{
    /// <summary>
    /// Disables the sender entirely: no state file, no subscriptions, no loop.
    /// </summary>
    public bool Off { get; init; }
    public int ChunkBytes { get; init; } = 256 * 1024;
    /// <summary>
    /// The wait between chunks of one file. Zero or less skips it.
    /// </summary>
    public TimeSpan ChunkPause { get; init; } = TimeSpan.FromMilliseconds(20);
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan OldRelayRetry { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// When set, supplies the handler for each new HttpClient in place of the default handler
    /// without a proxy.
    /// </summary>
    public Func<HttpMessageHandler>? Handler { get; init; }
    public TimeSpan HeldEvery { get; init; } = TimeSpan.FromMinutes(2);
    public string? StateFile { get; init; }
}

public sealed record ReportPhoneFile
{
    /// <summary>
    /// One of sent, on_phone, failed, sending or waiting.
    /// </summary>
    public string State { get; init; } = "";
    public string? Why { get; init; }
}

public sealed record ReportPhoneStatus
{
    public string Relay { get; init; } = "off";
    public DateTime? CheckedUtc { get; init; }
    public IReadOnlyDictionary<string, ReportPhoneFile> Reports { get; init; } = new Dictionary<string, ReportPhoneFile>();
}
