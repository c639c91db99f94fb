/*
 * Two records shape folder responses: folder paths with a copy flag, and an open result that
 * defaults to Ok.
 */
using System.Collections.Frozen;
using Microsoft.AspNetCore.Routing;
using WeldeRex.Server.Hosting;
using WeldeRex.Server.Timing;

namespace WeldeRex.Server.Api;

// Folder convenience data for the settings page.
public sealed record FoldersView
{
    public string DataDir { get; init; } = "";
    public string CopyDir { get; init; } = "";
    /// <summary>
    /// Unlike the init-only paths, this has a setter, so it can change after construction.
    /// </summary>
    public bool CopyOk { get; set; }
}

public sealed record FoldersOpened
{
    public bool Ok { get; init; } = true;
}
