// Stand-in for the Natsoft Display (outside timing system): serves a .nrs recording on a loopback
// port for the Natsoft connector. Usage: NatsoftDisplay <recording.nrs> <port> [speed]
using System.Globalization;
using NatsoftDisplay;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: NatsoftDisplay <recording.nrs> <port> [speed: 1 = as recorded, 0 = no waits]");
    return 2;
}
var speed = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 1;
await using var display = new DisplayStandIn(args[0], int.Parse(args[1], CultureInfo.InvariantCulture), speed);
Console.WriteLine($"Natsoft Display stand-in: {Path.GetFileName(args[0])} on 127.0.0.1:{display.Port} at {speed}x; Ctrl+C stops");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
return 0;
