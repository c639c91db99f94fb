using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Allavel.Licensing;

namespace WeldeRex.Server.Licensing;

// The spot-checks Timing runs before a business function: a report, an Excel export, the start of
// a live feed or a replay. Each re-reads the local licence cache -- never a server call -- and
// verifies it again for this device, so a licence that lapsed since the app opened stops working
// here and nowhere else changes.
//
// A refusal carries a message that points to the licence in Setup (Account).
public sealed class LicenceSpotChecks
{
  public const string ReportWords =
    "WeldeRex needs an in-date licence to build reports. Check the licence in Setup (Account).";
  public const string ExportWords =
    "WeldeRex needs an in-date licence to export to Excel. Check the licence in Setup (Account).";
  public const string FeedWords =
    "WeldeRex needs an in-date licence to start a live feed or a replay. Check the licence in Setup (Account).";
  private readonly LicenceStore _store;
  private readonly Func<IReadOnlyList<byte[]>> _keys;
  private readonly Func<string> _device;
  /// <summary>
  /// Injectable so tests can fix the time; production uses UTC now.
  /// </summary>
  private readonly Func<DateTimeOffset> _now;

  public LicenceSpotChecks(LicenceStore store, Func<IReadOnlyList<byte[]>> keys, Func<string> device,
    Func<DateTimeOffset> now = null)
  {
    _store = store;
    _keys = keys;
    _device = device;
    _now = now ?? (() => DateTimeOffset.UtcNow);
  }

  // The reason a report may not be built, or null when one may.
  public string BeforeReport()
  {
    var stored = _store.Read();
    // A null device id is checked as "" rather than passed on as null.
    var device = _device() ?? "";

    // The first key that verifies the signature decides: a valid licence, or one in its grace
    // period, may build reports.
    foreach (var key in _keys())
    {
      // The stored HighestTimeSeen goes to the validator with the current time, so it can judge a
      // clock that has been set back.
      var status = LicenceValidator.CheckForDevice(stored.Licence, key, LicenceServerClient.Product, device, _now(),
        stored.HighestTimeSeen, out _);

      // BadSignature means only that this key did not sign the licence; any other status is final,
      // so later keys are not tried.
      if (status != LicenceStatus.BadSignature)
        return status is LicenceStatus.Valid or LicenceStatus.ValidInGrace ? null : ReportWords;
    }

    // No key verified the signature, or there are no keys: refused.
    return ReportWords;
  }

  // The reason Excel may not be exported, or null when it may.
  public string MayExport()
  {
    var keys = _keys();
    var stored = _store.Read();

    // An empty cache or an empty key list is refused before any verification runs.
    if (string.IsNullOrWhiteSpace(stored.Licence) || keys.Count == 0)
      return ExportWords;

    // One reading of the clock serves every key, so all of them judge the same instant.
    var now = _now();
    // Keys are tried from the last to the first; the first to verify the signature decides.
    for (var i = keys.Count - 1; i >= 0; i--)
    {
      var status = LicenceValidator.CheckForDevice(stored.Licence, keys[i], LicenceServerClient.Product, _device() ?? "", now,
        stored.HighestTimeSeen, out var claims);

      if (status != LicenceStatus.BadSignature)
        return (status is LicenceStatus.Valid or LicenceStatus.ValidInGrace) && claims != null ? null : ExportWords;
    }

    return ExportWords;
  }

  // The reason a feed or a replay may not start, or null when one may: the first key that
  // verifies the signature must find the licence valid or in its grace period.
  public string FeedStart()
  {
    var stored = _store.Read();
    // Take(1) stops at the first key whose verification is not BadSignature, since Select runs
    // lazily. No such key leaves the list empty, which means refusal.
    var worst = _keys()
      .Select(k => LicenceValidator.CheckForDevice(stored.Licence, k, LicenceServerClient.Product, _device() ?? "",
        _now(), stored.HighestTimeSeen, out _))
      .Where(v => v != LicenceStatus.BadSignature)
      .Take(1)
      .ToList();

    // The "or" binds inside the pattern: worst[0] must be Valid or ValidInGrace, and Count must be
    // 1.
    return worst.Count == 1 && worst[0] is LicenceStatus.Valid or LicenceStatus.ValidInGrace
      ? null
      : FeedWords;
  }

  // The JSON answer for a refused request.
  public static IResult Refused(string words)
    => Results.Content(
      new JsonObject { ["error"] = "licence", ["message"] = words }.ToJsonString(),
      "application/json; charset=utf-8",
      Encoding.UTF8,
      StatusCodes.Status403Forbidden);

  /// <summary>
  /// Returns null to let the request through, or a 403 result carrying the report message.
  /// </summary>
  public static IResult ReportGuard(HttpContext context)
  {
    // GetService, not GetRequiredService: when the checks are not registered, the result is null
    // and the request passes.
    var failure = context.RequestServices.GetService<LicenceSpotChecks>()?.BeforeReport();
    return failure == null ? null : Refused(failure);
  }

  // Guards the Excel export.
  public static IResult ExcelGuard(HttpContext context)
  {
    var failure = context.RequestServices.GetService<LicenceSpotChecks>()?.MayExport();
    return failure == null ? null : Refused(failure);
  }

  // Guards the start of a live feed or a replay.
  public static IResult SourceGuard(HttpContext context)
  {
    var failure = context.RequestServices.GetService<LicenceSpotChecks>()?.FeedStart();
    return failure == null ? null : Refused(failure);
  }
}
