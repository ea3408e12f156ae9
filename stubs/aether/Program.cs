// A stand-in for the Aether core, which cannot be had here. It takes the core's commands and options
// and prints results computed from them, never touching the network:
//   version         the version and the features (AETHER_STUB_FEATURES replaces "wg masque psiphon tor pt")
//   scan [options]  probes a few endpoints of the --ip version on the --endpoint port or the usual ports
//   keys [options]  fresh random keys and an account id for the --kind asked (wg or masque)
// Where AETHER_STUB_BLOCKED=1 no endpoint answers and the API is unreachable: exit code 2.
// An unknown command or option: a message on stderr and exit code 1.
using System.Security.Cryptography;

string[] known =
[
    "protocol", "transport", "sni", "fragment", "fragment-delay", "ech", "ech-dns", "ech-domain", "fingerprint",
    "exit", "final-mask", "dial-mode", "scan", "obfuscation", "psiphon", "psiphon-mode", "cdn-ips", "cdn-sni",
    "cdn-sets", "region", "bundled-list", "tor", "bridges", "bridge-lines", "relays", "outer", "inner", "endpoint",
    "ip", "dns", "exit-location", "target-strategy", "kind", "api-address", "api-sni", "api-host"
];
var blocked = Environment.GetEnvironmentVariable("AETHER_STUB_BLOCKED") == "1";

if (args.Length == 0 || args[0] is not ("version" or "scan" or "keys"))
{
    Console.Error.WriteLine(args.Length == 0 ? "usage: aether version|scan|keys [--name value | --flag]..." : $"unknown command: {args[0]}");
    return 1;
}

// --name value, or a bare --flag when no value follows
var options = new Dictionary<string, string>();
for (var i = 1; i < args.Length; i++)
{
    if (!args[i].StartsWith("--") || !known.Contains(args[i][2..]))
    {
        Console.Error.WriteLine($"unknown option: {args[i]}");
        return 1;
    }
    options[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
}
string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;

switch (args[0])
{
    case "version":
        Console.WriteLine("aether 0.0.0 (stand-in)");
        Console.WriteLine("features: " + (Environment.GetEnvironmentVariable("AETHER_STUB_FEATURES") ?? "wg masque psiphon tor pt"));
        return 0;

    case "scan":
    {
        var ip = Option("ip", "auto");
        var full = Option("scan", "quick") == "full";
        string[] hosts = ip switch
        {
            "4" => ["162.159.192.1", "162.159.195.7", "188.114.96.3", "188.114.98.12"],
            "6" => ["[2606:4700:d0::a29f:c001]", "[2606:4700:d0::a29f:c30b]", "[2606:4700:d1::5]", "[2606:4700:d1::2c]"],
            _ => ["162.159.192.1", "188.114.96.3", "[2606:4700:d0::a29f:c001]", "[2606:4700:d1::5]"]
        };
        var endpoint = Option("endpoint", "");
        int[] ports = int.TryParse(endpoint[(endpoint.LastIndexOf(':') + 1)..], out var port) && port is > 0 and < 65536
            ? [port]
            : Option("protocol", "wg") == "masque" ? [443, 4443, 8443] : [2408, 500, 1701, 4500];
        Console.WriteLine($"scanning {hosts.Length} endpoints (IP version {ip}, {(full ? "full" : "quick")} scan)");
        var answered = new List<(string Endpoint, int Ms)>();
        for (var i = 0; i < hosts.Length; i++)
        {
            var candidate = $"{hosts[i]}:{ports[i % ports.Length]}";
            Thread.Sleep(full ? 800 : 300);
            var ms = 40 + candidate.Sum(c => c * 7) % 320;
            if (blocked || ms >= 300)
            {
                Console.WriteLine($"WARN {candidate} did not answer");
                continue;
            }
            Console.WriteLine($"probe {candidate} {ms} ms");
            answered.Add((candidate, ms));
        }
        if (answered.Count == 0)
        {
            Console.WriteLine("ERROR no endpoint answered; the network may block the target");
            return 2;
        }
        foreach (var (candidate, _) in answered.OrderBy(a => a.Ms))
        {
            Console.WriteLine($"result endpoint={candidate}");
        }
        return 0;
    }

    default:
    {
        var kind = Option("kind", "wg");
        var api = Option("api-address", "default");
        Console.WriteLine($"registering a {kind} account (API: {api})");
        Thread.Sleep(300);
        if (blocked)
        {
            Console.WriteLine($"ERROR the API ({api}) could not be reached");
            return 2;
        }
        string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var bytes = RandomNumberGenerator.GetBytes(2);
        Console.WriteLine($"result private_key={Key()}");
        Console.WriteLine($"result public_key={Key()}");
        Console.WriteLine($"result peer_public_key={Key()}");
        Console.WriteLine($"result address_v4=172.16.0.{2 + bytes[0] % 250}");
        Console.WriteLine($"result address_v6=2606:4700:110:8{bytes[0]:x2}::{bytes[1]:x}");
        Console.WriteLine($"result account={Guid.NewGuid()}");
        return 0;
    }
}
