/*
 * Builds the till engine from a profile directory, pairs it when asked, loads its bundle and
 * starts the bridge when that is on, prints one status line, then blocks until standard input
 * closes or Ctrl+C and stops the engine before exiting.
 */
using SolsaTec.Hardware;
using SolsaTec.Shell;
using ZalteRio;

// The till without its window: SolsaTec.Shell [--home DIR] [--pair API_BASE PAIRING_CODE]
// Runs until standard input ends or Ctrl+C.
string? Arg(string name, int i = 1) { var at = Array.IndexOf(args, name); return at >= 0 && at + i < args.Length ? args[at + i] : null; }

var home = Arg("--home") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsaTec");
var store = new ProfileIdentityStore(home);
var identity = new TillIdentity(store);
var devices = Path.Combine(home, "devices.json");
// A missing devices.json gives a default DeviceConfig rather than an error.
var hardware = new HardwareService(File.Exists(devices) ? DeviceConfig.FromJson(File.ReadAllText(devices)) : new DeviceConfig());
using var engine = new TillEngine(identity, store, home, hardware);
Host.SettingsProvider = () => new TillSettings(engine);
engine.Log = Console.WriteLine;
engine.Start();
try
{
    // The code is the second word after --pair; a missing one is passed as an empty string.
    if (Arg("--pair") != null) engine.Pair(Arg("--pair")!, Arg("--pair", 2) ?? "", Environment.MachineName);
    if (engine.Paired) engine.EnsureBundle();
    if (engine.Paired && engine.BridgeOn) engine.StartBridge(); // Start() saw no bundle on a first run
}
catch (Exception ex) when (ex is CloudException || ex is InvalidOperationException)
{
    // Only cloud and invalid-operation errors end with exit code 1; any other exception
    // propagates.
    Console.Error.WriteLine("till: " + ex.Message + (ex is CloudException c ? " (" + c.Code + ")" : ""));
    return 1;
}
Console.WriteLine("till: " + (!engine.Paired ? "not paired" : (engine.Online ? "online" : "offline")
    + (engine.Bundle != null ? ", " + engine.Bundle.Products.Count + " products" + (engine.FromCache ? " from the cache of " + engine.CachedAt : "") : "")));

var done = new ManualResetEventSlim();
// Cancelling the event keeps the process alive, so engine.Stop still runs.
Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); }) { IsBackground = true }.Start();
done.Wait();
engine.Stop();
return 0;
