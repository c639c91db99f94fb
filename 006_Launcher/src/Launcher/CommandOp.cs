namespace Launcher;

/// <summary>What a web-view message asks of an embedded page (the "op" field).</summary>
internal enum CommandOp
{
    Show,
    Move,
    Hide,
    Remove,
    Reload,
}
