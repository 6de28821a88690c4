/*
 * The network page's repairs, connection check and adapter list. Each repair is a list of in-box
 * commands (ipconfig, netsh) run in order; the check walks adapter, gateway, DNS and web access.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace QuanoNix.Services;

public sealed record NetworkRepairAction(string Id, string Title, string Description, bool NeedsAdmin,
    bool NeedsRestart, IReadOnlyList<ToolStep> Steps);

public sealed record NetworkCheckResult(string Name, bool Ok, string Detail);

public static class NetworkRepairService
{
    public static IReadOnlyList<NetworkRepairAction> Actions { get; } =
    [
        new("flushdns", "Flush the DNS cache", "Forgets cached name lookups, which fixes sites that moved or fail to open.",
            false, false, [new("ipconfig.exe", "/flushdns")]),
        new("renew", "Renew the IP address", "Releases and requests the network address again from the router.",
            true, false, [new("ipconfig.exe", "/release"), new("ipconfig.exe", "/renew")]),
        new("winsock", "Reset Winsock", "Resets the Windows network socket catalogue, which fixes broken network add-ons.",
            true, true, [new("netsh.exe", "winsock reset")]),
        new("tcpip", "Reset TCP/IP", "Puts the TCP/IP settings back to their defaults.",
            true, true, [new("netsh.exe", "int ip reset")]),
    ];

    /// <summary>Runs every step of the action; allOk is false when any step ended with a non-zero code.</summary>
    public static async Task<(bool allOk, int failed)> RunAsync(string id, IProgress<string> output, CancellationToken ct)
    {
        var action = Actions.First(a => a.Id == id);
        int failed = 0;
        foreach (var step in action.Steps)
        {
            output.Report($"> {step.File} {step.Arguments}");
            int code = await ProcessRunner.RunAsync(step.File, step.Arguments, output, ct);
            if (code != 0) { output.Report($"(finished with code {code})"); failed++; }
        }
        return (failed == 0, failed);
    }

    public static async Task<List<NetworkCheckResult>> CheckAsync(CancellationToken ct)
    {
        var results = new List<NetworkCheckResult>();
        var adapter = Connected().FirstOrDefault();
        results.Add(new("Network adapter", adapter != null, adapter?.Name ?? "No connected adapter."));

        var gateway = adapter?.GetIPProperties().GatewayAddresses.Select(g => g.Address)
            .FirstOrDefault(a => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any));
        if (gateway == null) results.Add(new("Router", false, "No default gateway."));
        else
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(gateway, TimeSpan.FromSeconds(2), cancellationToken: ct);
                results.Add(new("Router", reply.Status == IPStatus.Success, $"{gateway}: {reply.Status}, {reply.RoundtripTime} ms"));
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { results.Add(new("Router", false, ex.Message)); }
        }

        try
        {
            var addresses = await Dns.GetHostAddressesAsync("www.microsoft.com", ct);
            results.Add(new("DNS", addresses.Length > 0, "www.microsoft.com resolves to " + string.Join(", ", addresses.Take(2).Select(a => a.ToString()))));
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { results.Add(new("DNS", false, ex.Message)); }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var text = await http.GetStringAsync("http://www.msftconnecttest.com/connecttest.txt", ct);
            results.Add(new("Internet", text.StartsWith("Microsoft Connect Test", StringComparison.Ordinal), "Windows connection test page answered."));
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { results.Add(new("Internet", false, ex.Message)); }
        return results;
    }

    /// <summary>One line per network adapter: name, state, IPv4 addresses and link speed.</summary>
    public static List<string> GetAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n =>
            {
                var ips = n.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(u => u.Address.ToString());
                var speed = n.Speed > 0 ? $" · {n.Speed / 1_000_000} Mbps" : "";
                return $"{n.Name} ({n.Description}) · {n.OperationalStatus} · {string.Join(", ", ips)}{speed}";
            })
            .ToList();

    private static IEnumerable<NetworkInterface> Connected() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));
}
