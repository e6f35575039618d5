/*
 * Measures download and upload throughput against speed.cloudflare.com and returns the figures as
 * labeled NetworkDoctor rows. RunAsync first streams a fixed 4 MiB download and times it, then
 * posts a 1 MiB body of zeros produced by ZeroSampleContent and times that request until its
 * response headers arrive. Both requests share one HttpClient built from the injected handler
 * factory and one linked token that also enforces the whole-run timeout. The upload starts only
 * after the download is fully read and checked, so a download failure ends the run with an
 * exception and no rows.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using SystemDoctor.Core.NetworkDoctor;

namespace SystemDoctor.Windows.NetworkDoctor;

public sealed partial class CloudflareThroughputSampler
{
    public const int DownloadBytes = 4_194_304;
    public const int UploadBytes = 1_048_576;
    /// <summary>
    /// Called once per RunAsync, so each run gets a fresh handler and connection pool, which the
    /// client disposes with itself.
    /// </summary>
    private readonly Func<HttpMessageHandler> createHandler;
    private readonly TimeSpan timeout;

    public CloudflareThroughputSampler()
        : this(CreateNativeHandler, TimeSpan.FromSeconds(30))
    {
    }

    /// <summary>
    /// Turns off redirects, proxy, cookies, credentials and decompression, so the request goes
    /// straight to the host and the counted bytes are the raw body; connecting may take at most 10
    /// seconds.
    /// </summary>
    internal static SocketsHttpHandler CreateNativeHandler() =>
        new()
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            Credentials = null,
            UseProxy = false,
            MaxResponseDrainSize = 0,
            MaxResponseHeadersLength = 16,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        };

    internal CloudflareThroughputSampler(Func<HttpMessageHandler> createHandler, TimeSpan timeout)
    {
        this.createHandler = createHandler;
        this.timeout = timeout;
    }

    public async Task<IReadOnlyList<NetworkDoctorRow>> RunAsync(CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(timeout);
        // The client's own timeout is disabled, so the linked token is the only deadline.
        using var client = new HttpClient(createHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        using var getRequest = Request(HttpMethod.Get, $"https://speed.cloudflare.com/__down?bytes={DownloadBytes}&nonce={Guid.NewGuid():N}");

        Stream? stream = null;
        HttpResponseMessage? response = null;
        Stopwatch? downloadWall = null;
        Stopwatch? firstByte = null;
        try
        {
            downloadWall = Stopwatch.StartNew();
            response = await client.SendAsync(getRequest, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            Validate(response);
            // A missing Content-Length also fails here, since null never equals 4,194,304.
            if (response.Content.Headers.ContentLength != DownloadBytes)
                throw new IOException("Cloudflare returned an unexpected download size");
            stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            // Starts after the headers arrived and the stream opened, so it times only the body
            // read, while downloadWall also covers sending the request.
            firstByte = Stopwatch.StartNew();
            var buffer = new byte[16 * 1024];
            int bytesRead = 0;
            while (bytesRead < DownloadBytes)
            {
                // Capping each read at the remaining count keeps bytesRead from passing 4 MiB;
                // with a 16 KiB buffer a full body needs at least 256 reads.
                int read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, DownloadBytes - bytesRead)), linked.Token).ConfigureAwait(false);
                if (read == 0) break;
                bytesRead += read;
            }
            firstByte.Stop();
            downloadWall.Stop();
            // True when a read returned zero before all 4 MiB arrived.
            if (bytesRead != DownloadBytes)
                throw new IOException("Cloudflare stopped before 4 MiB was received");

            using var postRequest = Request(HttpMethod.Post, "https://speed.cloudflare.com/__up");
            var content = new ZeroSampleContent();
            postRequest.Content = content;
            postRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            // Covers sending the whole body and waiting for the response headers; no separate
            // upload wall time is taken, hence the "unavailable" row.
            var uploadModel = Stopwatch.StartNew();
            using var postResponse = await client.SendAsync(postRequest, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            uploadModel.Stop();
            Validate(postResponse);
            // Confirms the handler pulled the full body through ZeroSampleContent, not just that
            // the server answered.
            if (!content.SerializationCompleted || content.BytesWritten != UploadBytes)
                throw new IOException("Cloudflare upload did not serialize 1 MiB");
            // A cancellation or timeout that fires after the upload finished still discards the
            // results.
            linked.Token.ThrowIfCancellationRequested();
            return
            [
                new NetworkDoctorRow("cloudflare_model", "current"),
                new NetworkDoctorRow("cloudflare_download_bytes", $"{bytesRead.ToString(CultureInfo.InvariantCulture)} B"),
                new NetworkDoctorRow("cloudflare_download_model_time", $"{Seconds(firstByte.Elapsed)} s"),
                new NetworkDoctorRow("cloudflare_download_total_wall_time", $"{Seconds(downloadWall.Elapsed)} s"),
                new NetworkDoctorRow("cloudflare_download_model_rate", Rate(bytesRead, firstByte.Elapsed)),
                new NetworkDoctorRow("cloudflare_upload_request_bytes", $"{content.BytesWritten.ToString(CultureInfo.InvariantCulture)} B"),
                new NetworkDoctorRow("cloudflare_upload_model_time", $"{Seconds(uploadModel.Elapsed)} s"),
                new NetworkDoctorRow("cloudflare_upload_total_wall_time", "unavailable"),
                new NetworkDoctorRow("cloudflare_upload_model_rate", Rate(UploadBytes, uploadModel.Elapsed)),
                new NetworkDoctorRow("cloudflare_upload_provider_reply_time", "not disclosed")
            ];
        }
        finally
        {
            // The stream and response are declared outside the try so they can be released here;
            // either is still null if an earlier step threw.
            if (stream is not null)
                await stream.DisposeAsync().ConfigureAwait(false);
            response?.Dispose();
        }
    }

    private sealed class ZeroSampleContent : HttpContent
    {
        private long bytesWritten;
        private int serializationStarted;
        private int serializationCompleted;
        public long BytesWritten => Interlocked.Read(ref bytesWritten);
        public bool SerializationCompleted => Volatile.Read(ref serializationCompleted) == 1;

        /// <summary>
        /// Reporting a fixed length lets the request carry a Content-Length of 1,048,576.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = UploadBytes;
            return true;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            // Only the first serialization proceeds; a second send throws rather than counting
            // bytes twice.
            if (Interlocked.Exchange(ref serializationStarted, 1) != 0)
                throw new IOException("Cloudflare upload body was serialized more than once");
            var zeros = new byte[16 * 1024];
            // Writes 64 chunks of 16 KiB; the Min keeps the total at exactly 1 MiB.
            while (BytesWritten < UploadBytes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int count = (int)Math.Min(zeros.Length, UploadBytes - BytesWritten);
                await stream.WriteAsync(zeros.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                Interlocked.Add(ref bytesWritten, count);
            }
            Volatile.Write(ref serializationCompleted, 1);
        }
    }

    /// <summary>
    /// Asks for an uncompressed, uncached response, so sizes match the wire and each transfer is
    /// fresh.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, string uri) =>
        new(method, uri)
        {
            Headers =
            {
                AcceptEncoding = { new StringWithQualityHeaderValue("identity") },
                CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true }
            }
        };

    private static string Seconds(TimeSpan time) =>
        time.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts to megabits per second: 4,194,304 bytes in 2 s gives 33,554,432 bits / 2 /
    /// 1,000,000 = 16.78 Mbps; times under 10 ms are reported as text instead of a number.
    /// </summary>
    private static string Rate(int bytes, TimeSpan elapsed)
    {
        if (elapsed.TotalMilliseconds < 10) return "unmeasurably fast";
        return (bytes * 8d / elapsed.TotalSeconds / 1_000_000).ToString("0.00", CultureInfo.InvariantCulture) + " Mbps";
    }
}
