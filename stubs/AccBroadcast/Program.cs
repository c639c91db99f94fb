// Stands in for the ACC game's broadcasting interface: a UDP peer on a loopback port that
// answers a registration and sends a few cars' realtime updates, as broadcasting.json's
// updListenerPort would. Usage: AccBroadcast [port=9000] [speed=1] [connectionPassword=asd]
using System.Globalization;
using WeldeRex.Stubs.AccBroadcast;

var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 9000;
var speed = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 1d;
var password = args.Length > 2 ? args[2] : "asd";

using var peer = AccBroadcastPeer.Start(port, speed, password);
Console.WriteLine($"ACC broadcasting stand-in on 127.0.0.1:{peer.Port} ({peer.Cars} cars, session time x{speed}); Enter stops it.");
Console.ReadLine();
