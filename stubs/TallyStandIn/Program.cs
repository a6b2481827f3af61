// STAND-IN, NOT TALLY: starts TallyStandInServer. Usage: TallyStandIn [port] [data file]
// (defaults: 9000 and sample-data.xml beside the program).
using TallyStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 9000;
var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "sample-data.xml");
using var server = new TallyStandInServer(port, dataFile);
server.Start();
Console.WriteLine($"Tally stand-in listening on http://localhost:{port}/ and http://127.0.0.1:{port}/ with {dataFile}. Press Ctrl+C to stop.");
await Task.Delay(Timeout.Infinite);
