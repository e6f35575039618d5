/*
 * Drives a tune-up screen in two modes: simple preset cards that each set one rule to a fixed
 * value, and an advanced list of rule rows whose selected values are reviewed into a plan before
 * they are applied. Work goes through the TuneupEngine on background threads: Analyze reads
 * current values, Review builds a plan, Apply and Restore write, and History pages through
 * recorded changes. IsBusy guards every operation, and each change to it refreshes every command.
 * Each write replaces the shared cancellation source and discards any reviewed plan, then reloads
 * history and probes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.NetworkInformation;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Tuneup;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;
using SystemDoctor.Windows.Tuneup;

namespace SystemDoctor.App.ViewModels;

/// <summary>
/// Owns one CancellationTokenSource at a time; each write operation replaces it, and Dispose
/// cancels and releases the last one.
/// </summary>
public sealed class TuneupViewModel : ObservableObject, IDisposable
{
    private bool advanced;
    public bool IsAdvanced
    {
        get => advanced;
        set
        {
            // Mode changes are ignored while busy, and IsSimple is raised only when Set reports a
            // real change.
            if (!IsBusy && Set(ref advanced, value))
            {
                Raise(nameof(IsSimple));
            }
        }
    }
    public bool IsSimple => !IsAdvanced;
    public ObservableCollection<TuneupPresetCard> Presets { get; } = new();
    /// <summary>
    /// Rebuilt from History on every history load, so it mirrors only the records of the current
    /// page.
    /// </summary>
    public ObservableCollection<SimpleTuneupOriginal> SimpleHistory { get; } = new();
    public bool IsIdle => !IsBusy;
    /// <summary>
    /// historyPageCount starts at 1, so paging stays hidden until a history load reports more than
    /// one page.
    /// </summary>
    public bool HasHistoryPaging => historyPageCount > 1;
    /// <summary>
    /// Assigned in InitializeSimple, which the constructor calls last; until then it is null, hence
    /// the null-conditional refresh in RefreshSimpleCommands.
    /// </summary>
    public AsyncCommand ToggleAdvancedCommand { get; private set; } = null!;

    private void InitializeSimple()
    {
        // Each card pairs one rule id with one target value; the card's Writable flag comes from
        // card.Update in UpdatePresetStates.
        foreach (var card in new[]
        {
            new TuneupPresetCard("unthrottled", "Quiet background network", "Requests telemetry level 0, so less data leaves in the background.", TuneupRuleIds.Telemetry, TuneupValue.Dword(1U)),
            new TuneupPresetCard("throughput", "Uninterrupted gaming", "Stops Game DVR recording in the background while you play.", TuneupRuleIds.GameDvrPrefix, TuneupValue.Dword(1U)),
            new TuneupPresetCard("responsiveness", "Ultra low-latency gaming", "Turns on Game Mode, so games get resource preference.", TuneupRuleIds.GameMode, TuneupValue.Dword(1U))
        })
        {
            // The foreach variable is fresh per iteration, so each lambda captures its own card
            // and id.
            card.ApplyCommand = new AsyncCommand(
                () => ApplyPresetAsync(card.Id),
                Error,
                () => !IsBusy && card.Writable && ready());
            Presets.Add(card);
        }

        // Re-analyzing after the switch loads or skips the advanced-only data, namely power plans
        // and diagnostics.
        ToggleAdvancedCommand = new AsyncCommand(async () =>
        {
            IsAdvanced = !IsAdvanced;
            await AnalyzeAsync();
        }, Error, () => !IsBusy);
    }

    private void UpdatePresetStates(IReadOnlyList<TuneupProbe> probes)
    {
        foreach (var card in Presets)
        {
            // Single throws unless the probes hold exactly one entry whose RuleId equals the
            // card's RuleId, so Analyze must report each preset rule once.
            card.Update(probes.Single(p => p.RuleId == card.RuleId));
        }
    }

    private void RefreshSimpleCommands()
    {
        // IsIdle is derived from IsBusy and has no setter of its own, so it is raised here.
        Raise(nameof(IsIdle));
        ToggleAdvancedCommand?.Refresh();
        foreach (var card in Presets) card.ApplyCommand.Refresh();
        foreach (var original in SimpleHistory) original.RestoreCommand.Refresh();
    }

    private void RebuildSimpleHistory()
    {
        SimpleHistory.Clear();
        foreach (var record in History)
        {
            // Single throws if a recorded rule id is not in TuneupCatalog.Rules.
            var name = TuneupCatalog.Rules.Single(r => r.Id == record.Change.RuleId).Name;
            var status = record.State switch
            {
                TuneupState.Verified => "Applied",
                TuneupState.Restored => "Restored",
                TuneupState.Prepared => "Not verified",
                _ => "Unavailable"
            };
            // A change whose original value did not exist is labelled as the Windows default
            // rather than formatted.
            var label = record.Change.Original.Exists
                ? $"Original: {TuneupRow.FormatValue(record.Change.RuleId, record.Change.Original)}"
                : "Original: Windows default";
            // The restore button stays disabled once the record is Restored, and also while busy
            // or not ready.
            SimpleHistory.Add(new SimpleTuneupOriginal(record, name, label, status,
                new AsyncCommand(() => RestoreOriginalAsync(record.Id), Error,
                    () => !IsBusy && ready() && record.State != TuneupState.Restored)));
        }
    }

    public async Task RefreshOriginalsAsync()
    {
        // Returns silently when busy; unlike the write paths, it sets no status.
        if (IsBusy) return;
        IsBusy = true;
        try { await LoadHistoryAsync(); }
        finally { IsBusy = false; }
    }

    public Task ApplyPresetAsync(string presetId)
    {
        // Guards run before any state changes: busy returns quietly, lack of readiness sets a
        // message, and an unknown preset id throws from Single before IsBusy is set.
        if (IsBusy) return Task.CompletedTask;
        if (!ready()) { Status = "Administrator access is required."; return Task.CompletedTask; }
        var card = Presets.Single(p => p.Id == presetId);
        // The synchronous part sets IsBusy and Status before returning the local async function,
        // so the caller sees the busy state at once.
        IsBusy = true;
        // The old source is disposed and replaced so that CancelCommand targets only this
        // operation.
        cancellation.Dispose();
        cancellation = new();
        // The pending advanced plan was built from values that this apply may change, so it is
        // dropped.
        InvalidateReview();
        Status = $"Applying {card.Title.ToLowerInvariant()}…";
        return Apply();

        async Task Apply()
        {
            try
            {
                var records = await Task.Run(() =>
                {
                    // Readiness and writability are checked again on the worker thread, because
                    // they may have changed since the button was enabled.
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (!ready()) throw new IOException("Administrator access is required.");
                    var current = engine.Analyze().Single(p => p.RuleId == card.RuleId);
                    if (!current.Writable) throw new IOException(current.Message);
                    // When the probe already holds the target, for example Dword(1) on both sides,
                    // no plan is built and no record is written; the empty result becomes "already
                    // active" below.
                    if (current.Current == card.Target) return Array.Empty<TuneupRecord>();
                    var plan = engine.Review([new TuneupRequest(card.RuleId, card.Target)]);
                    return engine.Apply(plan, cancellation.Token);
                });
                // Empty records mean no change was needed; otherwise every record must be Verified
                // to report success.
                Status = records.Count == 0 ? "That preset is already active." :
                    records.All(r => r.State == TuneupState.Verified) ? $"Applied {card.Title.ToLowerInvariant()}." : "The change did not verify.";
            }
            catch (OperationCanceledException)
            {
                Status = "The preset was cancelled.";
            }
            catch (Exception exception)
            {
                Error(exception);
            }
            finally
            {
                // History goes back to page 0 here. A refresh failure is appended to the apply
                // outcome rather than replacing it, and IsBusy is cleared either way because that
                // failure is caught.
                try { await LoadHistoryAsync(0); await RefreshProbesAsync(); }
                catch (Exception exception) { Status += " Could not refresh the original-value list: " + exception.Message; }
                IsBusy = false;
            }
        }
    }

    public Task RestoreOriginalAsync(Guid id)
    {
        if (IsBusy) return Task.CompletedTask;
        if (!ready()) { Status = "Administrator access is required."; return Task.CompletedTask; }
        IsBusy = true;
        cancellation.Dispose();
        cancellation = new();
        InvalidateReview();
        Status = "Restoring the original value…";
        return Finish();

        async Task Finish()
        {
            try
            {
                // Readiness is checked again off the UI thread before the engine restores the
                // record with this id.
                var record = await Task.Run(() =>
                {
                    if (!ready()) throw new IOException("Administrator access is required.");
                    return engine.Restore(id, cancellation.Token);
                });
                // Any state other than Restored shows the engine's own message instead.
                Status = record.State == TuneupState.Restored ? "The original value has been restored." : record.Message;
            }
            catch (OperationCanceledException)
            {
                Status = "The restore was cancelled.";
            }
            catch (Exception exception)
            {
                Error(exception);
            }
            finally
            {
                // Unlike the preset path, the current history page is kept.
                try { await LoadHistoryAsync(); await RefreshProbesAsync(); }
                catch (Exception exception) { Status += " Could not refresh the original-value list: " + exception.Message; }
                IsBusy = false;
            }
        }
    }
    private readonly TuneupEngine engine;
    /// <summary>
    /// Readiness predicate checked before each write and in command guards; the messages tie it to
    /// administrator access.
    /// </summary>
    private readonly Func<bool> ready;
    /// <summary>
    /// The plan from the last successful ReviewSelection; it is null whenever the rows, values or
    /// history may have changed, and ApplyCommand requires it.
    /// </summary>
    private TuneupPlan? reviewed;
    private CancellationTokenSource cancellation = new();
    public ObservableCollection<TuneupRow> Items { get; } = new();
    public ObservableCollection<TuneupRecord> History { get; } = new();
    private string status = "Review planned changes before applying.";
    private string review = "; nothing has been changed.";
    private string diagnostics = string.Empty;
    private bool busy;
    private string historyNotice = string.Empty;
    /// <summary>
    /// Zero-based; HistoryPageLabel adds one for display.
    /// </summary>
    private int historyPage;
    private int historyPageCount = 1;
    private TuneupRecord? selectedHistory;
    private TuneupDiagnosticsReport diagnosticReport = new();

    /// <summary>
    /// Production wiring: the engine uses the Windows backend and keeps its backups in a TuneUp
    /// folder under the given app-data directory.
    /// </summary>
    public TuneupViewModel(string appDataDirectory, Func<bool> ready) : this(
        new TuneupEngine(new WindowsTuneupBackend(), new TuneupRepository(new RegistryBackupStorage(Path.Combine(appDataDirectory, "TuneUp")))), ready)
    {
    }

    public TuneupViewModel(TuneupEngine engine, Func<bool>? ready = null)
    {
        this.engine = engine;
        // Without a predicate, every readiness check passes.
        this.ready = ready ?? (() => true);
        AnalyzeCommand = new AsyncCommand(AnalyzeAsync, Error,
            () => !IsBusy);
        ReviewCommand = new RelayCommand(_ => ReviewSelection(), _ => !IsBusy && this.ready());
        ApplyCommand = new AsyncCommand(ApplyAsync, Error, () => !IsBusy && reviewed is not null && this.ready());
        RestoreCommand = new AsyncCommand(RestoreAsync, Error, () => !IsBusy && SelectedHistory is not null && this.ready());
        // Cancel is enabled only while busy and signals whichever source the running operation
        // created.
        CancelCommand = new RelayCommand(_ => cancellation.Cancel(), _ => IsBusy);
        // Previous needs page > 0 and Next needs page + 1 < count; on page 0 of 3, only Next is
        // enabled.
        PreviousHistoryCommand = new AsyncCommand(() => ChangeHistoryPageAsync(historyPage - 1), Error,
            () => !IsBusy && historyPage > 0);
        NextHistoryCommand = new AsyncCommand(() => ChangeHistoryPageAsync(historyPage + 1), Error,
            () => !IsBusy && historyPage + 1 < historyPageCount);
        // Runs last because the card commands and ToggleAdvancedCommand close over fields set
        // above.
        InitializeSimple();
    }

    public string Status { get => status; private set => Set(ref status, value); }
    public string ReviewText { get => review; private set => Set(ref review, value); }
    public string Diagnostics { get => diagnostics; private set => Set(ref diagnostics, value); }
    public TuneupDiagnosticsReport DiagnosticReport { get => diagnosticReport; private set => Set(ref diagnosticReport, value); }

    /// <summary>
    /// Every command's CanExecute reads IsBusy, so each real change refreshes them all.
    /// </summary>
    public bool IsBusy { get => busy; private set { if (Set(ref busy, value)) RefreshCommands(); } }
    public bool OriginalReadHasWarnings { get; private set; }
    public string HistoryNotice
    {
        get => historyNotice;
        private set => Set(ref historyNotice, value);
    }
    public string HistoryPageLabel => $"Page {historyPage + 1} of {historyPageCount}";
    public TuneupRecord? SelectedHistory
    {
        get => selectedHistory;
        set
        {
            if (Set(ref selectedHistory, value)) RestoreCommand.Refresh();
        }
    }

    public AsyncCommand AnalyzeCommand { get; }
    public RelayCommand ReviewCommand { get; }
    public AsyncCommand ApplyCommand { get; }
    public AsyncCommand RestoreCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncCommand PreviousHistoryCommand { get; }
    public AsyncCommand NextHistoryCommand { get; }

    /// <summary>
    /// ready() raises no notification, so callers invoke this when readiness may have changed.
    /// </summary>
    public void RefreshReadiness() => RefreshCommands();

    private void RefreshCommands()
    {
        RefreshSimpleCommands();
        AnalyzeCommand.Refresh();
        ReviewCommand.Refresh();
        ApplyCommand.Refresh();
        RestoreCommand.Refresh();
        CancelCommand.Refresh();
        PreviousHistoryCommand.Refresh();
        NextHistoryCommand.Refresh();
    }

    /// <summary>
    /// Clearing the plan and refreshing Apply means no stale plan can be applied.
    /// </summary>
    private void InvalidateReview()
    {
        reviewed = null;
        ReviewText = "Plan changes have changed; please review them again.";
        ApplyCommand.Refresh();
    }

    public async Task AnalyzeAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        // Rows are about to be rebuilt, so any existing plan is discarded before the probe starts.
        InvalidateReview();
        try
        {
            var probes = await Task.Run(engine.Analyze);
            IReadOnlyList<SystemDoctor.Windows.Tuneup.TuneupPowerPlan> powerPlans = Array.Empty<SystemDoctor.Windows.Tuneup.TuneupPowerPlan>();
            var powerWarning = string.Empty;
            // Power plans are read only in advanced mode; a failure adds a warning to the final
            // status and does not stop the analysis.
            try
            {
                if (IsAdvanced)
                    powerPlans = await Task.Run(WindowsTuneupBackend.PowerPlans);
            }
            catch (Exception exception)
            {
                powerWarning = "Power plans could not be read: " + exception.Message;
            }
            // Rows are recreated, and any property change on a row discards the reviewed plan, so
            // edits always force a new review.
            Items.Clear();
            foreach (var probe in probes)
            {
                var rule = TuneupCatalog.Rules.Single(r => r.Id == probe.RuleId);
                // Choices are chosen per rule. The Game DVR case matches by id prefix in a guard,
                // the power-plan list is empty unless advanced mode read it, and other rules get
                // one choice labelled with their Effect.
                IReadOnlyList<TuneupChoice> choices = rule.Id switch
                {
                    TuneupRuleIds.Telemetry =>
                    [
                        new TuneupChoice("Required diagnostic data · default", TuneupValue.Dword(0)),
                        new TuneupChoice("Level 0 · least data sent in the background", TuneupValue.Dword(1))
                    ],
                    TuneupRuleIds.GameMode =>
                    [
                        new TuneupChoice("Game Mode on · Windows default", TuneupValue.Dword(1)),
                        new TuneupChoice("Game Mode off", TuneupValue.Dword(0))
                    ],
                    TuneupRuleIds.VisualMotion =>
                    [
                        new TuneupChoice("Best performance · no window animation", TuneupValue.Dword(1))
                    ],
                    _ when rule.Id.StartsWith(TuneupRuleIds.GameDvrPrefix, StringComparison.Ordinal) =>
                    [
                        new TuneupChoice("Disable background recording", TuneupValue.Dword(1)),
                        new TuneupChoice("Restore Windows default", TuneupValue.Dword(0))
                    ],
                    TuneupRuleIds.PowerPlan => powerPlans.Select(p => new TuneupChoice(p.Name, TuneupValue.Power(p.Id))).ToArray(),
                    _ => [new TuneupChoice(rule.Effect, TuneupValue.Dword(1))]
                };
                var row = new TuneupRow { Rule = rule, Probe = probe, Choices = choices };
                row.PropertyChanged += (_, _) => InvalidateReview();
                Items.Add(row);
            }
            // The presets reuse the same probes, so cards and rows reflect one reading.
            UpdatePresetStates(probes);
            if (IsAdvanced)
            {
                var diagnostics = await Task.Run(ReadDiagnostics);
                Diagnostics = diagnostics.Text;
                DiagnosticReport = diagnostics.Report;
            }
            // History loads before Status is set, so a history failure leaves the earlier status
            // and skips the refreshed message.
            await LoadHistoryAsync();
            Status = (IsAdvanced ? "Advanced diagnostics and options refreshed." : "Recommendations refreshed.") + powerWarning;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Runs synchronously on the UI thread; any failure, including a selected row with no chosen
    /// value, clears the plan and shows the error.
    /// </summary>
    private void ReviewSelection()
    {
        try
        {
            var selected = Items.Where(r => r.IsSelected).ToArray();
            if (selected.Any(r => r.Target is null)) throw new IOException("Please choose a value for every selected setting.");
            reviewed = engine.Review(selected.Select(r => new TuneupRequest(r.Rule.Id, r.Target!.Value)).ToArray());
            // Each change gives two lines, "Name: original → target" and a scope line followed by
            // the rule's FollowUp; a closing line states that nothing was changed.
            ReviewText = string.Join(Environment.NewLine, reviewed.Changes.Select(c =>
            {
                var rule = TuneupCatalog.Rules.Single(r => r.Id == c.RuleId);
                return rule.Name + ": " + TuneupRow.FormatValue(c.RuleId, c.Original) + " → " + TuneupRow.FormatValue(c.RuleId, c.Target)
                    + Environment.NewLine + "Scope: " + (c.RuleId == TuneupRuleIds.PowerPlan ? "Active power plan for AC and battery" : "System-wide")
                    + " " + rule.FollowUp;
            })) + Environment.NewLine + "This review is only a plan; nothing has been changed.";
            Status = "Review the exact original and target values before applying.";
            ApplyCommand.Refresh();
        }
        catch (Exception exception) { InvalidateReview(); Error(exception); }
    }

    private async Task ApplyAsync()
    {
        // The local copy pins the plan, because InvalidateReview in the finally block clears the
        // field.
        var plan = reviewed;
        if (plan is null) return;
        IsBusy = true;
        cancellation.Dispose();
        cancellation = new();
        try
        {
            // There is no catch here, so apply failures leave this method once the finally block
            // has run.
            var records = await Task.Run(() => engine.Apply(plan, cancellation.Token));
            // Verified records count as applied and Prepared ones as already matched or kept;
            // other states are not counted.
            Status = $"Applied {records.Count(r => r.State == TuneupState.Verified)}; {records.Count(r => r.State == TuneupState.Prepared)} already matched or kept.";
        }
        finally
        {
            // A plan is applied once; later values differ from its originals, so it is always
            // dropped.
            InvalidateReview();
            try
            {
                await LoadHistoryAsync();
                await RefreshProbesAsync();
            }
            finally { IsBusy = false; }
        }
    }

    private async Task RestoreAsync()
    {
        // Captured before awaiting, because LoadHistoryAsync sets SelectedHistory to null.
        var selected = SelectedHistory;
        if (selected is null) return;
        IsBusy = true;
        cancellation.Dispose();
        cancellation = new();
        try
        {
            var record = await Task.Run(() => engine.Restore(selected.Id, cancellation.Token));
            Status = record.Message;
        }
        finally
        {
            InvalidateReview();
            try
            {
                await LoadHistoryAsync();
                await RefreshProbesAsync();
            }
            finally { IsBusy = false; }
        }
    }

    private async Task RefreshProbesAsync()
    {
        // Existing rows get their probes updated in place rather than being recreated; Single
        // throws if any row's rule has no probe.
        var probes = await Task.Run(engine.Analyze);
        foreach (var row in Items)
        {
            row.UpdateProbe(probes.Single(p => p.RuleId == row.Rule.Id));
        }
        UpdatePresetStates(probes);
    }

    private async Task ChangeHistoryPageAsync(int page)
    {
        // There is no busy check here; the paging commands' predicates keep this from overlapping
        // other work.
        IsBusy = true;
        try { await LoadHistoryAsync(page); }
        finally { IsBusy = false; }
    }

    private async Task LoadHistoryAsync(int? page = null)
    {
        // A null page reloads the current one; the page and count stored come from the engine's
        // result, not from the request.
        var history = await Task.Run(() => engine.History(CancellationToken.None, page ?? historyPage));
        historyPage = history.Page;
        historyPageCount = history.PageCount;
        Raise(nameof(HistoryPageLabel));
        // The records are replaced, so the old selection is cleared, which also refreshes
        // RestoreCommand.
        SelectedHistory = null;
        History.Clear();
        foreach (var record in history.Records)
        {
            History.Add(record);
        }
        RebuildSimpleHistory();
        Raise(nameof(HasHistoryPaging));
        OriginalReadHasWarnings = history.Warnings.Count > 0;
        // Warnings take precedence over the empty and count messages.
        HistoryNotice = history.Warnings.Count > 0 ? string.Join(Environment.NewLine, history.Warnings) :
            History.Count == 0 ? "No reversible changes have been recorded yet." : $"{History.Count} reversible change(s). Creation-time registry values are shown when TuneUp backups are readable.";
        PreviousHistoryCommand.Refresh();
        NextHistoryCommand.Refresh();
    }

    /// <summary>
    /// Builds the readable text and the structured report side by side from one capture plus the
    /// live network and drive queries.
    /// </summary>
    private static async Task<(string Text, TuneupDiagnosticsReport Report)> ReadDiagnostics()
    {
        var snapshot = await SystemDoctor.Windows.Tuneup.WindowsTuneupDiagnostics.CaptureAsync();
        var resources = snapshot.Resources;
        var networks = new List<DiagnosticNetwork>();
        var drives = new List<DiagnosticDrive>();
        var networkWarning = false;
        var driveWarning = false;
        var lines = new List<string>
        {
            "Captured for this review only; no data has been sent and nothing is persisted. UTC capture time: " + resources.CapturedUtc.ToString("yyyy-MM-dd HH:mm:ss"),
            $"System CPU: {TuneupViewModel.Percent(resources.SystemCpuPercent)} over {resources.CpuIntervalMilliseconds:0} ms across {(resources.LogicalProcessors != 0 ? resources.LogicalProcessors.ToString() : "—")} logical processors.",
            $"Process samples: {resources.Processes.Count}; unreadable during first sample: {resources.FirstInaccessible}; during second sample: {resources.SecondInaccessible}; new or reused at second sample: {resources.NewOrReusedProcesses}; exited or reused after sampling: {resources.ExitedOrReusedProcesses}."
        };
        lines.Add("Top global CPU (from identity-checked sampled CPU, load-domain relative):");
        // The eight processes with the highest CPU, skipping those with no CPU value, with ties
        // broken by ascending PID.
        lines.AddRange(resources.Processes.Where(p => p.CpuPercent is not null)
            .OrderByDescending(p => p.CpuPercent).ThenBy(p => p.Pid).Take(8)
            .Select(TuneupViewModel.FormatProcess));
        lines.Add($"Top allocation by working set (no historical trend, no byte/sec claim):");
        lines.AddRange(resources.Processes
            .OrderByDescending(p => p.WorkingSetBytes).ThenBy(p => p.Pid).Take(8)
            .Select(TuneupViewModel.FormatProcess));
        lines.AddRange(resources.Warnings);
        lines.Add("Reboot state (fixed reasons only):");
        lines.AddRange(snapshot.RestartIndicators.Select(i => $"{i.Name}: {i.State} — {i.Reason}"));
        lines.Add("Device SSD Trim support (OS-reported capability; configuration only):");
        foreach (var capability in snapshot.StorageCapabilities)
            lines.Add($"{capability.Volume}: DeviceTrimEnabled {TuneupViewModel.DeviceFlag(capability.DeviceTrim)}; SeekPenalty {TuneupViewModel.DeviceFlag(capability.SeekPenalty)}");
        lines.Add("Network: configuration only. Latency, packet loss and throughput have not been measured.");
        try
        {
            // Only interfaces that are up, at most twelve. Speed is in bits per second, so
            // 1,000,000,000 shows as 1000 Mb/s. An exception stops the loop but keeps the entries
            // already added and sets the warning flag.
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).Take(12))
            {
                var properties = n.GetIPProperties();
                networks.Add(new(n.Name, n.NetworkInterfaceType.ToString(), n.Speed <= 0 ? "—" : $"{n.Speed / 1_000_000} Mb/s", string.Join(", ", properties.DnsAddresses)));
                lines.Add($"{n.Name} · {n.NetworkInterfaceType} · {n.Speed / 1_000_000} Mb/s · DNS: {string.Join(", ", properties.DnsAddresses)}");
            }
        }
        catch (Exception exception) { networkWarning = true; lines.Add("Network diagnostics are unavailable: " + exception.Message); }
        try
        {
            // Fixed drives that report ready, at most twelve; a failure keeps earlier entries and
            // flags the disk warning.
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).Take(12))
            {
                drives.Add(new(d.Name, ByteSize.Format(d.AvailableFreeSpace), ByteSize.Format(d.TotalSize)));
                lines.Add($"{d.Name} · {ByteSize.Format(d.AvailableFreeSpace)} free of {ByteSize.Format(d.TotalSize)} total");
            }
        }
        catch (Exception exception) { driveWarning = true; lines.Add("Disk diagnostics are unavailable: " + exception.Message); }
        lines.Add("Elevation status: administrator-owned controls stay disabled until administrator access is accepted.");
        return (string.Join(Environment.NewLine, lines), TuneupDiagnosticsReport.Create(snapshot, networks, drives, networkWarning, driveWarning));
    }

    /// <summary>
    /// Invariant culture with one decimal, so 12.34 gives "12.3%"; null gives a dash.
    /// </summary>
    internal static string Percent(double? value) => value is null ? "—" : value.Value.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// StartedUtcTicks becomes a UTC DateTime for display.
    /// </summary>
    internal static string FormatProcess(ResourceProcessDelta p) =>
        $"{p.Name} (PID {p.Pid}, started {new DateTime(p.StartedUtcTicks, DateTimeKind.Utc):yyyy-MM-dd HH:mm:ss} UTC): {TuneupViewModel.Percent(p.CpuPercent)}, elapsed {p.ElapsedMilliseconds:0} ms, working set {ByteSize.Format(p.WorkingSetBytes)}";

    /// <summary>
    /// Null shows only the status text; true gives "enabled · " followed by the status.
    /// </summary>
    internal static string DeviceFlag(StorageDescriptorFlag flag) =>
        flag.Value is null ? flag.Status : (flag.Value.Value ? "enabled" : "disabled") + " · " + flag.Status;

    /// <summary>
    /// Replaces Status entirely, dropping any earlier progress text.
    /// </summary>
    private void Error(Exception exception) => Status = "Could not complete the action: " + exception.Message;

    public void Dispose()
    {
        // A running operation is signalled before its source is disposed.
        cancellation.Cancel();
        cancellation.Dispose();
    }
}
