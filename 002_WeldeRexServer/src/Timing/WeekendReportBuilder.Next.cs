using Microsoft.Extensions.Logging;

namespace WeldeRex.Server.Timing;

public sealed partial class WeekendReportBuilder
{
   /// <summary>
   /// The queued recording to build next: the one whose first session was scheduled earliest, so a
   /// weekend's reports are written in the order its sessions ran; recordings holding no session come
   /// last, and ties go by file name with numbers as numbers. Null when nothing is queued.
   /// </summary>
   private BuildItem? NextItem(Run run, CancellationToken stop)
   {
      List<BuildItem> unread;
      lock (_lock)
         unread = run.Items.Where(i => i.State == "queued" && !i.OrderRead).ToList();
      foreach (var item in unread)
      {
         (string, int)? order = null;
         try { order = FirstSession(item.Path, stop); }
         catch (OperationCanceledException) when (stop.IsCancellationRequested) { return null; }
         catch (Exception ex) { _log.LogInformation("Build all reports: {File} not ordered ({Why})", item.File, ex.Message); }
         Set(() =>
             {
                item.Order = order;
                item.OrderRead = true;
             });
      }
      lock (_lock)
         return run.Items.Where(i => i.State == "queued")
                   .OrderBy(i => i.Order is null)
                   .ThenBy(i => i.Order?.Date ?? "", StringComparer.Ordinal)
                   .ThenBy(i => i.Order?.Start ?? 0)
                   .ThenBy(i => Natural(i.File), StringComparer.Ordinal)
                   .FirstOrDefault();
   }
}
