// Stand-in: the console start of a small replacement for the SolsaTec cloud API (not the real
// server). Usage: CloudStandIn <port> [--seed seed.json] [--code 123456 ...]; input lines "down" and "up".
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
// "down" takes it off the network (the port closes, the shop stays in memory); "up" listens on the port again.
bool up = true;
new Thread(() =>
{
    for (string line; (line = Console.In.ReadLine()) != null;)
    {
        if (line.Trim() == "down" && up) { server.Stop(); up = false; Console.WriteLine("cloud stand-in down"); }
        else if (line.Trim() == "up" && !up) { server.Start(port); up = true; Console.WriteLine("cloud stand-in up on " + server.BaseUrl); }
    }
    done.Set();
}) { IsBackground = true }.Start();
done.Wait();
server.Stop();
return 0;
