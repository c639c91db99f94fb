/*
 * Identifies a merge by folder, date and start strings, compared by value.
 */
namespace WeldeRex.Server.Timing;

public sealed record MergeIdentity(string Folder, string Date, string Start);
