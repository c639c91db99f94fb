// Stands in for the licence server: see LicenceServerStandIn.cs.
// Run: dotnet run --project stubs/LicenceServer -- 5099
// and start the Motorsport server with --licence_server http://127.0.0.1:5099/
using WeldeRex.Stubs.LicenceServer;

await using var standIn = await LicenceServerStandIn.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 5099);
Console.WriteLine($"Licence server stand-in (always refuses) on {standIn.Url}");
await standIn.WaitForShutdownAsync();
