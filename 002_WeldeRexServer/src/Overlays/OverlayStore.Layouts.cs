namespace WeldeRex.Server.Overlays;

public sealed partial class OverlayStore
{
    /// <summary>
    /// A saved layout brought into shape the way <see cref="Normalise"/> shapes the live overlays: every
    /// known overlay once, in order, each clamped; missing conditions are empty.
    /// </summary>
    static OverlayLayout ClampLayout(OverlayLayout l, string show)
    {
        var byId = new Dictionary<string, OverlayConfig>(StringComparer.Ordinal);
        foreach (var o in l.Overlays ?? [])
            if (o is not null && Known.Any(k => k.Id == o.Id)) byId.TryAdd(o.Id, o);
        return l with
        {
            Car = (l.Car ?? "").Trim(),
            Series = (l.Series ?? "").Trim(),
            Sessions = [.. (l.Sessions ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()],
            Overlays = [.. Known.Select(k => Clamp(Upgrade(byId.TryGetValue(k.Id, out var x) ? x : new OverlayConfig { Id = k.Id }, show)))],
        };
    }
}
