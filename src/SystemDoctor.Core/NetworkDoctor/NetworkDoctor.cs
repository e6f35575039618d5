/*
 * Defines the records a network check produces, plus a static policy that turns raw ping replies
 * into a probe result and formats Wi-Fi figures. Summarize takes one nullable round-trip time per
 * attempt, where null means no reply. From those it derives the state, the average and the loss.
 * NetworkDoctorReport keeps its sections as newline-separated text and splits them into item/value
 * rows each time they are read.
 */
using System.Globalization;

namespace SystemDoctor.Core.NetworkDoctor;

public sealed record NetworkProbeResult(
    string Destination,
    NetworkProbeState State,
    double? AverageMilliseconds,
    double? LossPercent,
    string Detail);

public sealed record WifiConnection(
    Guid InterfaceId,
    string Adapter,
    string Ssid,
    uint SignalPercent,
    uint Channel,
    uint ReceiveKbps,
    uint TransmitKbps);

public sealed record NetworkDoctorRow(
    string Item,
    string Value);

public sealed record NetworkDoctorReport(
    string Connection,
    string Probes,
    string Guidance)
{
    public IReadOnlyList<NetworkDoctorRow> ConnectionRows => ToRows(Connection);

    public IReadOnlyList<NetworkDoctorRow> ProbeRows => ToRows(Probes);

    private static IReadOnlyList<NetworkDoctorRow> ToRows(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(line => line.Trim())
        .Where(line => line.Length > 0)
        .Select(line =>
        {
            var split = line.IndexOf(':');
            // If a line has no colon or starts with one, the whole line becomes a "Result" row.
            // Otherwise the text before the first colon is the item, so "SSID: Home" gives
            // ("SSID", "Home").
            return split <= 0
                ? new NetworkDoctorRow("Result", line)
                : new NetworkDoctorRow(line[..split], line[(split + 1)..].Trim());
        })
        .ToArray();
}

public static class NetworkDoctorPolicy
{
    public static NetworkProbeResult Summarize(string destination, IReadOnlyList<long?> replies)
    {
        // An empty list is handled first, so the loss division below never divides by zero.
        if (replies.Count is 0)
        {
            return new NetworkProbeResult(
                destination,
                NetworkProbeState.NotPerformed,
                default,
                default,
                "Windows ping did not return a readable result.");
        }

        var successful = replies.Where(x => x.HasValue).Select(x => (double)x!.Value).ToArray();
        // For example, replies [12, null, 14, null] give loss 50, average 13 and state Partial.
        var loss = 100.0 * (replies.Count - successful.Length) / replies.Count;
        var state = successful.Length switch
        {
            0 => NetworkProbeState.Unavailable,
            _ when successful.Length == replies.Count => NetworkProbeState.Measured,
            _ => NetworkProbeState.Partial
        };

        return new NetworkProbeResult(
            destination,
            state,
            successful.Length is 0 ? null : successful.Average(),
            loss,
            successful.Length is 0
                ? "No replies were received."
                : $"{successful.Length}/{replies.Count} replies received.");
    }

    public static string BandFromLegacyChannel(int channel) => "Unknown band";

    /// <summary>
    /// Zero counts as unknown. With invariant culture, 54000 kbps gives "54 Mbps" and 866700 kbps
    /// gives "866.7 Mbps".
    /// </summary>
    public static string LinkRateLabel(uint kbps) => kbps == 0
        ? "Unknown"
        : (kbps / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " Mbps";
}
