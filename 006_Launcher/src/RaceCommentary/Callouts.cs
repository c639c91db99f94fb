/*
 * Holds the fixed set of spoken callout phrases as one read-only list; the spotter check message
 * is a named constant that is also the list's last entry, so it can be referred to on its own.
 */
namespace RaceCommentary;

/// <summary>The fixed callout vocabulary.</summary>
internal static class Callouts
{
    public const string SpotterCheckMessage = "Spotter check. Car left. Clear left.";

    public static readonly IReadOnlyList<string> CalloutPhrases = [
        "Car left",
        "Car right",
        "Three wide",
        "Two left",
        "Two right",
        "Clear",
        "Clear left",
        "Clear right",
        "Yellow flag",
        "Full course yellow",
        "Blue flag",
        "Black flag",
        "Meatball flag, repairs needed",
        "Red flag",
        "Warning, furled black flag",
        "White flag",
        "Chequered flag",
        "Green flag",
        "Pit limiter",
        "Box this lap for fuel",
        SpotterCheckMessage,
    ];
}
