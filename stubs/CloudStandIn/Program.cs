// Stand-in: the console start of a small replacement for the SolsaTec cloud API (not the real
// server). Usage: CloudStandIn <port> [--seed seed.json] [--code 123456 ...]
using SolsaTec.Stubs.Cloud;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: CloudStandIn <port> [--seed seed.json] [--code 123456 ...]");
    return 2;
}
string seed = null;
var codes = new List<string>();
for (int i = 1; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--seed") seed = File.ReadAllText(args[i + 1]);
    else if (args[i] == "--code") codes.Add(args[i + 1]);
}
var server = new CloudStandInServer(seed, codes) { Log = Console.WriteLine };
server.Start(port);
Console.WriteLine("cloud stand-in on " + server.BaseUrl + " (pairing codes: " + string.Join(", ", codes) + ")");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); }) { IsBackground = true }.Start();
done.Wait();
server.Stop();
return 0;
