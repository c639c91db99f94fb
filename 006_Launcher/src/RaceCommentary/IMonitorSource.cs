/*
 * Supplies monitors as ButtonRef items and an optional label for each.
 */
namespace RaceCommentary;

internal interface IMonitorSource {
    IReadOnlyList<ButtonRef> GetMonitors();

    string? GetLabel(ButtonRef item);
}
