/*
 * A view model that runs two exclusive operations: a connection check and an opt-in throughput
 * sample. Each operation stores a timed CancellationTokenSource in `cancellation`, so
 * CancelCommand and Dispose can stop it. It also sets IsBusy, which disables both commands until
 * its finally block clears it. Progress, result and cancellation text go to the string properties
 * and the replaced row arrays. After the view model is disposed, late results are dropped. The
 * internal constructor takes the checker and sampler delegates so other callers can replace the
 * Windows implementations.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Tuneup;

namespace SystemDoctor.App.ViewModels;

[SupportedOSPlatform("windows")]
public sealed class WifiDoctorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The bool handed to the checker is the snapshot of AllowExternalProbes taken in CheckAsync.
    /// </summary>
    public WifiDoctorViewModel() : this((external, token) => new SystemDoctor.Windows.NetworkDoctor.WindowsNetworkDoctor().CheckAsync(external, token))
    { }

    internal WifiDoctorViewModel(
        Func<bool, CancellationToken, Task<SystemDoctor.Core.NetworkDoctor.NetworkDoctorReport>> checker,
        Func<CancellationToken, Task<IReadOnlyList<SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow>>>? sampleThroughput = null)
    {
        this.checker = checker ?? throw new ArgumentNullException(nameof(checker));
        // A null checker throws. A null sampler falls back to the Cloudflare sampler.
        this.sampleThroughput = sampleThroughput ?? (token => new SystemDoctor.Windows.NetworkDoctor.CloudflareThroughputSampler().RunAsync(token));
        CheckConnectionCommand = new AsyncCommand(CheckAsync, ShowError, CanCheck);
        SampleThroughputCommand = new AsyncCommand(SampleThroughputAsync, ShowThroughputError, CanSampleThroughput);
        // Cancel is enabled only while busy. The null-conditional covers the moment after a
        // finally block has cleared `cancellation`.
        CancelCommand = new RelayCommand(_ => cancellation?.Cancel(), _ => IsBusy);
    }
    private readonly Func<bool, CancellationToken, Task<SystemDoctor.Core.NetworkDoctor.NetworkDoctorReport>> checker;
    private readonly Func<CancellationToken, Task<IReadOnlyList<SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow>>> sampleThroughput;
    private CancellationTokenSource? cancellation;
    private bool isBusy, allowExternalProbes, allowThroughputSample, disposed;
    public IReadOnlyList<SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow> ConnectionRows { get; private set; } = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Status", "Connection not checked yet") };
    public IReadOnlyList<SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow> ProbeRows { get; private set; } = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Closure", "Probes not requested") };
    public IReadOnlyList<SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow> ThroughputRows { get; private set; } = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Cloudflare", "not tested") };
    public AsyncCommand CheckConnectionCommand { get; }
    public AsyncCommand SampleThroughputCommand { get; }
    public RelayCommand CancelCommand { get; }
    /// <summary>
    /// Command state is refreshed and CanChooseProbes raised only when Set reports that the value
    /// changed.
    /// </summary>
    public bool IsBusy { get => isBusy; private set { if (Set(ref isBusy, value)) { CheckConnectionCommand.Refresh(); SampleThroughputCommand.Refresh(); CancelCommand.Refresh(); Raise(nameof(CanChooseProbes)); } } }

    /// <summary>Network probes are only actionable while no check is running.</summary>
    public bool CanChooseProbes => !IsBusy;
    public bool AllowExternalProbes { get => allowExternalProbes; set => Set(ref allowExternalProbes, value); }

    /// <summary>Whether the explicit Cloudflare throughput sample may run.</summary>
    public bool AllowThroughputSample
    {
        get => allowThroughputSample;
        // CanSampleThroughput depends on this flag, so the sample command has to be re-queried
        // when the flag changes.
        set { if (Set(ref allowThroughputSample, value)) { SampleThroughputCommand.Refresh(); } }
    }
    private string status = "Network idle", connection = "Check network connection", probes = "Probes not requested", guidance = "SystemDoctor checks this PC's connection and may choose safe Wi-Fi repairs";
    public string Status { get => status; private set => Set(ref status, value); }
    public string Connection { get => connection; private set => Set(ref connection, value); }
    public string Probes { get => probes; private set => Set(ref probes, value); }
    public string Guidance { get => guidance; private set => Set(ref guidance, value); }

    /// <summary>Plain notice that throughput reaches Cloudflare's public download endpoint.</summary>
    public string ThroughputNotice => "Throughput uses Cloudflare's public download endpoint and is never sent automatically";

    /// <summary>Plain notice that external probes reach the public internet.</summary>
    public string ExternalProbeNotice => "Optional only: Microsoft, Google, Cloudflare and gateway HTTP probes — no raw DNS or speed tests";

    private void ShowError(Exception error)
    {
        // After disposal the view is left unchanged.
        if (disposed) { return; }
        Status = $"Network check failed: {error.Message}";
        Connection = "Network check unavailable";
        Probes = "Network check unavailable";
        // The row arrays are replaced rather than mutated. Their setters raise nothing, so each
        // replacement needs an explicit Raise.
        ConnectionRows = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Status", Connection) };
        ProbeRows = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Status", Probes) };
        Raise(nameof(ConnectionRows));
        Raise(nameof(ProbeRows));
    }
    private void ShowThroughputError(Exception error)
    {
        if (disposed) { return; }
        Status = $"Speed test failed: {error.Message}";
        ThroughputRows = new[]
        {
            new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Cloudflare", $"unavailable: {error.Message}"),
            new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Next", "safe to retry")
        };
        Raise(nameof(ThroughputRows));
    }
    private bool CanCheck() => !IsBusy && !disposed;
    private bool CanSampleThroughput() => !IsBusy && !disposed && AllowThroughputSample;

    private async Task SampleThroughputAsync()
    {
        // The guards are repeated here because a command's can-execute state may be stale when the
        // method runs.
        if (disposed || IsBusy || !AllowThroughputSample) { return; }
        // After 30 seconds the token cancels, so a timeout and a user cancel both arrive as
        // OperationCanceledException.
        using var source = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        cancellation = source;
        IsBusy = true;
        Status = "Speed test started; explicit Cloudflare sample";
        ThroughputRows = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Cloudflare", "running sample") };
        Raise(nameof(ThroughputRows));
        try
        {
            // Resuming on the captured context keeps the property updates below on the context
            // that started the sample.
            var rows = await sampleThroughput(source.Token).ConfigureAwait(true);
            // If Dispose ran during the await, the rows are discarded, but finally still resets
            // the busy state.
            if (disposed) { return; }
            ThroughputRows = rows;
            Raise(nameof(ThroughputRows));
            Status = $"Speed test complete {DateTime.Now:HH:mm:ss}; the sample reflects this moment only and is not repeated";
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is handled here. Other exceptions leave the method, and the
            // command was built with ShowThroughputError for that case.
            if (!disposed)
            {
                ThroughputRows = new[]
                {
                    new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Cloudflare", "cancelled"),
                    new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Next", "run again when ready")
                };
                Raise(nameof(ThroughputRows));
                Status = "Speed test cancelled before completion";
            }
        }
        finally { cancellation = null; IsBusy = false; }
    }

    private async Task CheckAsync()
    {
        if (disposed || IsBusy) { return; }
        // This check has a 20-second limit, shorter than the throughput sample's 30 seconds.
        using var source = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        cancellation = source;
        // The probe choice is captured before the check starts, so toggling it mid-run does not
        // affect this run.
        bool external = AllowExternalProbes;
        IsBusy = true;
        Status = "Checking connection and policy";
        Connection = "Reading adapters, DHCP/DNS and route";
        Probes = "Waiting for DHCP/DNS/route; optional local/Microsoft/Google/Cloudflare/gateway HTTP probes";
        ConnectionRows = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Status", Connection) };
        ProbeRows = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Status", Probes) };
        Raise(nameof(ConnectionRows));
        Raise(nameof(ProbeRows));
        try
        {
            // Task.Run moves the checker off the calling context. Passing the token to Task.Run
            // also means a cancel before the task starts skips the checker entirely.
            var result = await Task.Run(() => checker(external, source.Token), source.Token).ConfigureAwait(true);
            if (disposed) { return; }
            Connection = result.Connection;
            Probes = result.Probes;
            Guidance = result.Guidance;
            ConnectionRows = result.ConnectionRows;
            ProbeRows = result.ProbeRows;
            Raise(nameof(ConnectionRows));
            Raise(nameof(ProbeRows));
            Status = $"Network check complete {DateTime.Now:HH:mm:ss}; review the rows below before choosing a repair";
        }
        catch (OperationCanceledException)
        {
            if (!disposed)
            {
                // Timeout and user cancellation cannot be told apart here, so both show the same
                // text.
                Status = "Network check timed out or cancelled";
                Connection = "Probe exceeded its timeout";
                Probes = "Check network signal and any active VPN/captive portal";
                ConnectionRows = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Status", "Check exceeded its timeout") };
                ProbeRows = new[] { new SystemDoctor.Core.NetworkDoctor.NetworkDoctorRow("Status", "Check signal and captive portals") };
                Raise(nameof(ConnectionRows));
                Raise(nameof(ProbeRows));
            }
        }
        finally
        {
            // The source itself is disposed by the using declaration when the method exits.
            cancellation = null;
            IsBusy = false;
        }
    }
    public void Dispose()
    {
        // The flag is set before cancelling, so an operation that resumes after the cancel sees
        // disposed and skips its UI updates. Refreshing the commands then disables them, because
        // both can-execute checks test disposed. The token source is not disposed here, because
        // the running operation's using declaration owns it.
        disposed = true;
        cancellation?.Cancel();
        CheckConnectionCommand.Refresh();
        SampleThroughputCommand.Refresh();
    }
}
