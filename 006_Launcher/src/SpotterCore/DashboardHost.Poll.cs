using RaceCommentary;

namespace SpotterCore;

internal sealed partial class DashboardHost
{
    /// <summary>The plan's identify value last seen; null before the first plan.</summary>
    private long? lastIdentify;

    /// <summary>
    /// One round with the server: reports the monitors when they changed, fetches the plan and, when it is
    /// new, reconciles the windows with it. A round still running makes this one a no-op; an answer older than
    /// one already applied is dropped.
    /// </summary>
    public async Task PollAsync()
    {
        if (this.disposed || this.pollInFlight)
        {
            return;
        }
        this.pollInFlight = true;
        try
        {
            if (this.monitorsDirty)
            {
                this.monitorsDirty = !await this.PutJsonAsync("api/templates/screens", TemplatePlan.ToJson(DashboardHost.CaptureMonitors()));
            }
            string json = await this.http.GetStringAsync("api/templates");
            TemplatePlan? next = TemplatePlan.Parse(json);
            if (this.disposed || next is null || (this.lastMutationSequence is long seen && DashboardHost.IsAfter(next.Version, seen)))
            {
                return;
            }
            this.lastMutationSequence = next.Version;
            if (json == this.lastFingerprint)
            {
                return;
            }
            this.lastFingerprint = json;
            this.Plan = next;
            this.Apply(next);
            // The layouts asked the monitors to identify themselves since the last plan.
            if (this.lastIdentify is long asked && next.Identify != asked)
            {
                ScreenIdentify.Show(DashboardHost.CaptureMonitors());
            }
            this.lastIdentify = next.Identify;
        }
        catch (HttpRequestException)
        {
        }
        catch (TaskCanceledException)
        {
        }
        finally
        {
            this.pollInFlight = false;
        }
    }
}
