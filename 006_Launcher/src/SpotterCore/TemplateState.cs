namespace SpotterCore;

/// <summary>One template’s record in a plan snapshot: its id, name, open flag and monitor.</summary>
internal sealed record TemplateState(
    string Id,
    string Name,
    bool Open,
    string Monitor);
