// Runs the stand-in licence server (see LicenseServer.cs) on 127.0.0.1 at the port given, until Enter.
using var server = new GlanceSwitch.Stubs.LicenseServer(args.Length > 0 ? int.Parse(args[0]) : 5080);
Console.WriteLine($"Stand-in licence server on {server.Address}, refusing every key. Enter stops it.");
Console.ReadLine();
