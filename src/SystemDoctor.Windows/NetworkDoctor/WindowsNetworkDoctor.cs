/*
 * Builds a network diagnostic report from Wi-Fi connection details, a listing of every
 * non-loopback adapter, a ping of the chosen adapter's IPv4 default gateway and, only when the
 * caller allows it, external ping and DNS probes. CheckAsync writes adapter and Wi-Fi text into
 * one builder and probe results into another, while collecting diagnosis sentences in a list.
 * PingAsync sends three echoes and passes the per-attempt round-trip times to
 * NetworkDoctorPolicy.Summarize. Format turns that summary into one report line. Cancellation is
 * checked between stages and again before the report is returned.
 */
using System.Net;
using System.Net.NetworkInformation;
using SystemDoctor.Core.NetworkDoctor;

namespace SystemDoctor.Windows.NetworkDoctor;

public sealed partial class WindowsNetworkDoctor
{
    /// <summary>
    /// ExternalDestination also serves as the Format label for the external ping result.
    /// </summary>
    public const string ExternalDestination = "1.1.1.1 (Cloudflare, three ICMP echoes)";
    public const string DnsDestination = "example.com (through your configured Windows DNS resolver)";

    /// <summary>
    /// The report's third part is the diagnosis list joined with blank lines between entries.
    /// </summary>
    public async Task<NetworkDoctorReport> CheckAsync(bool allowExternal, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var wifi = new System.Text.StringBuilder();
        var diagnoses = new List<string>();
        var (connections, radioMessage) = WlanConnectionReader.Read();
        wifi.AppendLine(radioMessage);
        foreach (var connection in connections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            wifi.AppendLine($"\nWi-Fi: {connection.Adapter}\nNetwork: {connection.Ssid}\nSignal: {connection.SignalPercent}%\nChannel: {(connection.Channel == 0 ? "n/a" : connection.Channel.ToString())}\nBand: {NetworkDoctorPolicy.BandFromLegacyChannel((int)connection.Channel)}\nReceive: {NetworkDoctorPolicy.LinkRateLabel(connection.ReceiveKbps)}\nTransmit: {NetworkDoctorPolicy.LinkRateLabel(connection.TransmitKbps)}");
            // The threshold is strict, so a 49% signal adds this diagnosis and 50% does not. Each
            // weak connection adds its own copy.
            if (connection.SignalPercent < 50) diagnoses.Add("Wi-Fi signal is weak; move closer to the access point or reduce obstructions before replacing hardware.");
        }
        var wifiIds = connections.Select(w => w.InterfaceId).ToHashSet();
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(a => a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToArray();
        // The first adapter that is up and whose Id parses as a GUID in the Wi-Fi set wins.
        // Otherwise, the first up adapter with a gateway that is not the unspecified IPv4 or IPv6
        // address is used. Primary is null when neither exists.
        var primary = adapters.FirstOrDefault(a => a.OperationalStatus == OperationalStatus.Up
            && Guid.TryParse(a.Id, out var id) && wifiIds.Contains(id))
            ?? adapters.FirstOrDefault(a => a.OperationalStatus == OperationalStatus.Up
                && a.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)));
        foreach (var adapter in adapters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var properties = adapter.GetIPProperties();
            wifi.AppendLine($"\nAdapter: {adapter.Name} ({adapter.NetworkInterfaceType}, {adapter.OperationalStatus})\nAddresses: {List(properties.UnicastAddresses.Select(a => a.Address))}\nGateways: {List(properties.GatewayAddresses.Select(a => a.Address))}\nDNS: {List(properties.DnsAddresses)}");
        }
        var local = new System.Text.StringBuilder();
        // Only IPv4 gateways are considered, so an adapter with only IPv6 gateways leaves gateway
        // null and takes the no-gateway branch.
        var gateway = primary?.GetIPProperties().GatewayAddresses.Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
        if (gateway is null)
        {
            local.AppendLine("Default gateway: none—local-network evidence alone cannot establish internet success.");
        }
        else
        {
            local.AppendLine($"Default adapter: {primary!.Name}. Probing its IPv4 default gateway with ICMP echoes.");
            var result = await PingAsync(gateway, cancellationToken).ConfigureAwait(false);
            local.AppendLine(Format("Default gateway", result));
            // Any probe state other than Measured adds this diagnosis.
            if (result.State != NetworkProbeState.Measured) diagnoses.Add("Default gateway checks are not all consistently healthy; connect to a stable network and inspect the Wi-Fi driver and router/modem.");
        }
        if (allowExternal)
        {
            var external = await PingAsync(IPAddress.Parse("1.1.1.1"), cancellationToken).ConfigureAwait(false);
            local.AppendLine(Format(ExternalDestination, external));
            local.AppendLine(await ResolveAsync(cancellationToken).ConfigureAwait(false));
        }
        else
        {
            local.AppendLine("External Cloudflare and DNS probes skipped. Enable the guarded option to collect low-volume internet evidence.");
        }
        local.AppendLine("No repair was performed. Presets issue a bounded four-attempt exponentially timed placeholder; DNS checks ask public resolvers for example.com.");
        // Primary is null only when neither selection rule matched any adapter.
        if (primary is null) diagnoses.Add("No active non-loopback adapter with a gateway was detected.");
        // This check runs before the telemetry note is added, so the fallback appears only when no
        // earlier diagnosis was recorded.
        if (diagnoses.Count == 0) diagnoses.Add("Network evidence collection completed without an identified fault. Test a second destination before changing settings.");
        diagnoses.Add("Live telemetry is stored below %LOCALAPPDATA% for seven days and is not uploaded.");
        cancellationToken.ThrowIfCancellationRequested();
        return new(wifi.ToString(), local.ToString(), string.Join("\n\n", diagnoses));
    }

    private static string List(IEnumerable<IPAddress> addresses)
    {
        var text = string.Join(", ", addresses.Select(x => x.ToString()));
        // An empty address sequence prints as "n/a" rather than an empty field.
        return text.Length == 0 ? "n/a" : text;
    }

    private static async Task<NetworkProbeResult> PingAsync(IPAddress destination, CancellationToken token)
    {
        // A null entry marks a failed attempt. For example, replies of 20 ms, a timeout and 30 ms
        // give [20, null, 30].
        var samples = new List<long?>();
        using var ping = new Ping();
        for (var i = 0; i < 3; i++)
        {
            token.ThrowIfCancellationRequested();
            // Each attempt waits up to 1200 ms with a 32-byte zero payload. A non-success status,
            // a PingException or a SocketException records null, while any other exception, such
            // as cancellation, propagates.
            try { var reply = await ping.SendPingAsync(destination, TimeSpan.FromMilliseconds(1200), new byte[32], null, token).ConfigureAwait(false); samples.Add(reply.Status == IPStatus.Success ? reply.RoundtripTime : null); }
            catch (PingException) { samples.Add(null); }
            catch (System.Net.Sockets.SocketException) { samples.Add(null); }
        }
        return NetworkDoctorPolicy.Summarize(destination.ToString(), samples);
    }

    /// <summary>
    /// A missing average prints "n/a". The average and the loss percentage are both formatted
    /// without decimal places.
    /// </summary>
    internal static string Format(string label, NetworkProbeResult r) => $"{label} ({r.Destination}): {r.State}, average {(r.AverageMilliseconds.HasValue ? r.AverageMilliseconds.Value.ToString("0") + " ms" : "n/a")}, loss {r.LossPercent:0}%. {r.Detail}";
}
