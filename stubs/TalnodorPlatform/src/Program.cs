// A stand-in for the Talnodor platform web service, written from its callers: starts the stand-in
// on 127.0.0.1 (port from --urls or the first argument; 0 or none picks a free port) and prints
// the address it listens on.
using Talnodor.Platform.StandIn;

WebApplication app = PlatformStandIn.Build(args);
await app.StartAsync();
Console.WriteLine($"Talnodor platform stand-in listening on {PlatformStandIn.Address(app)}");
await app.WaitForShutdownAsync();
