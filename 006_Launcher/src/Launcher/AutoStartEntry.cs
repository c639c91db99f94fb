namespace Launcher;

/// <summary>One configured auto-start entry; pure data.</summary>
internal sealed record AutoStartEntry(string Name, string Path, string Args, bool Enabled);
