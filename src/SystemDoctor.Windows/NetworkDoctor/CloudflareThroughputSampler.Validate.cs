namespace SystemDoctor.Windows.NetworkDoctor;

public sealed partial class CloudflareThroughputSampler
{
    private static void Validate(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            throw new IOException($"Cloudflare refused the sample with HTTP {(int)response.StatusCode}");
    }
}
