/*
 * Checks the network report parsing, the ICMP probe summary, and the throughput sampler. The
 * report tests turn "Label: value" text into rows, with blank lines dropped and unlabelled lines
 * shown as Result rows. The sampler tests send its requests to a local HttpMessageHandler, so
 * nothing goes over the network and the handler records the request methods it saw.
 */
using System.Net;
using SystemDoctor.Core.NetworkDoctor;
using SystemDoctor.Windows.NetworkDoctor;

namespace SystemDoctor.Tests;

public class NetworkDoctorTests
{
    [Fact]
    public void HealthyConnectionReportsItsRowsAndGatewayAsMeasured()
    {
        // Three replies of 3, 4 and 5 ms give an average of 4 ms with no loss, so the probe counts
        // as Measured.
        var gateway = NetworkDoctorPolicy.Summarize("192.168.1.1", [3, 4, 5]);
        var report = new NetworkDoctorReport(
            $"Wi-Fi radio: on, connected (Test adapter)\n\nWi-Fi: Test adapter\nNetwork: Home\nSignal: 80%\nReceive: {NetworkDoctorPolicy.LinkRateLabel(866_700)}\nTransmit: {NetworkDoctorPolicy.LinkRateLabel(0)}",
            "Default adapter: Wi-Fi. Probing its IPv4 default gateway with ICMP echoes.\n" + WindowsNetworkDoctor.Format("Default gateway", gateway),
            "Network evidence collection completed without an identified fault.");

        Assert.Equal(NetworkProbeState.Measured, gateway.State);
        Assert.Equal(0, gateway.LossPercent);
        Assert.Contains(new NetworkDoctorRow("Wi-Fi radio", "on, connected (Test adapter)"), report.ConnectionRows);
        Assert.Contains(new NetworkDoctorRow("Signal", "80%"), report.ConnectionRows);
        Assert.Contains(new NetworkDoctorRow("Receive", "866.7 Mbps"), report.ConnectionRows);
        Assert.Contains(new NetworkDoctorRow("Transmit", "Unknown"), report.ConnectionRows);
        // The adapter line comes first among the probe rows, so the formatted gateway is row 1.
        Assert.Equal("Default gateway (192.168.1.1)", report.ProbeRows[1].Item);
        Assert.StartsWith("Measured, average 4 ms, loss 0%. 3/3 replies", report.ProbeRows[1].Value);
    }

    [Fact]
    public void LostRepliesDegradeTheProbeAndUnlabelledLinesBecomeResults()
    {
        // One lost reply out of three gives Partial: the average of 10 and 20 is 15, and the loss
        // is 100/3, about 33.333%.
        var weak = NetworkDoctorPolicy.Summarize("192.168.1.1", [10, null, 20]);
        Assert.Equal(NetworkProbeState.Partial, weak.State);
        Assert.Equal(15, weak.AverageMilliseconds);
        Assert.Equal(100.0 / 3, weak.LossPercent!.Value, 3);

        var none = NetworkDoctorPolicy.Summarize("192.168.1.1", [null, null, null]);
        Assert.Equal(NetworkProbeState.Unavailable, none.State);
        Assert.Null(none.AverageMilliseconds);
        Assert.Equal(100, none.LossPercent);
        // An empty reply list means no probe was sent. That is NotPerformed, not Unavailable.
        Assert.Equal(NetworkProbeState.NotPerformed, NetworkDoctorPolicy.Summarize("192.168.1.1", []).State);

        // The whitespace-only line is dropped, and the unlabelled sentence becomes a Result row.
        // The label ends at the first ": ", so the em dash stays in the value.
        var noGateway = new NetworkDoctorReport("Signal: 30%", "Default gateway: none—local-network evidence alone cannot establish internet success.\n  \nNo repair was performed.", "");
        Assert.Equal([new("Default gateway", "none—local-network evidence alone cannot establish internet success."), new("Result", "No repair was performed.")], noGateway.ProbeRows);
    }

    [Fact]
    public async Task ThroughputSampleDownloadsAndUploadsThroughTheLocalHandler()
    {
        var handler = new LocalHandler(HttpStatusCode.OK);
        var rows = await new CloudflareThroughputSampler(() => handler, TimeSpan.FromSeconds(30)).RunAsync(CancellationToken.None);

        // The download is sent first as GET, then the upload as POST.
        Assert.Equal(["GET", "POST"], handler.Methods);
        Assert.Contains(new NetworkDoctorRow("cloudflare_download_bytes", "4194304 B"), rows);
        Assert.Contains(new NetworkDoctorRow("cloudflare_upload_request_bytes", "1048576 B"), rows);
        // Dropping the last two characters removes the unit suffix so the number can be parsed
        // invariantly. Model time is expected never to exceed total wall time.
        var model = double.Parse(rows.Single(r => r.Item == "cloudflare_download_model_time").Value[..^2], System.Globalization.CultureInfo.InvariantCulture);
        var wall = double.Parse(rows.Single(r => r.Item == "cloudflare_download_total_wall_time").Value[..^2], System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(model <= wall);
    }

    [Fact]
    public async Task ThroughputSampleStopsOnARefusalAndOnCancellation()
    {
        // A 403 response is expected to end the sample with an IOException naming the status.
        var refused = await Assert.ThrowsAsync<IOException>(() =>
            new CloudflareThroughputSampler(() => new LocalHandler(HttpStatusCode.Forbidden), TimeSpan.FromSeconds(30)).RunAsync(CancellationToken.None));
        Assert.Contains("403", refused.Message);

        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        // A token cancelled beforehand makes the first request throw, so nothing is recorded.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new CloudflareThroughputSampler(() => new LocalHandler(HttpStatusCode.OK), TimeSpan.FromSeconds(30)).RunAsync(cancel.Token));
    }

    private sealed class LocalHandler(HttpStatusCode status) : HttpMessageHandler
    {
        public List<string> Methods { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Checked before Methods.Add, so a cancelled request leaves no trace in the method
            // list.
            cancellationToken.ThrowIfCancellationRequested();
            Methods.Add(request.Method.Method);
            // Reading the upload body to the end makes the sampler's content actually stream, as
            // it would over a real connection.
            if (request.Content is not null)
                await request.Content.CopyToAsync(Stream.Null, cancellationToken);
            // GET returns DownloadBytes zero bytes, which is the 4194304 B the test expects. Any
            // other method gets an empty body.
            return new HttpResponseMessage(status)
            {
                Content = request.Method == HttpMethod.Get ? new ByteArrayContent(new byte[CloudflareThroughputSampler.DownloadBytes]) : new ByteArrayContent([])
            };
        }
    }
}
