/*
 * Runs documentation-history synchronization for one store: an optional local export followed by a
 * queue sync through the transport, either on demand or on a 60-second schedule begun by Start.
 * Sync, quarantine reads and quarantine reprocessing all wait on one single-slot semaphore, so
 * they never overlap. Each outcome is folded into an immutable health record that is replaced
 * under a lock and read through Health. A shared lifetime token is linked into every call, so
 * DisposeAsync or RequestStop cancels in-flight and scheduled work alike.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Locally observed sync status.
/// </summary>
public sealed record DocumentationHistorySyncHealth(
    bool Enabled,
    bool Running,
    DateTimeOffset? LastSuccessUtc,
    DateTimeOffset? LastFailureUtc,
    DateTimeOffset? NextAttemptUtc,
    int ConsecutiveFailures,
    string? FailureCode,
    int WithheldExports)
{
    /// <summary>
    /// Only ObserveAsync sets these; a failed observation sets only ObservationFailureCode and
    /// leaves the last Queue snapshot in place.
    /// </summary>
    public DocumentationHistoryQueueObservation? Queue { get; init; }
    public string? ObservationFailureCode { get; init; }
}

/// <summary>
/// A tiny scheduler over a history queue.  One gate serializes export and queue synchronization.
/// </summary>
public sealed partial class DocumentationHistorySyncWorker : IAsyncDisposable
{
    private readonly DocumentationHistoryQueue queue;
    private readonly Guid store;
    private readonly IDocumentationHistoryTransport transport;
    private readonly Func<CancellationToken, Task<DocumentationHistoryExportResult>> export;
    private readonly TimeProvider clock;
    private readonly bool uploadOnly;
    /// <summary>
    /// Held across export, queue sync and the follow-up observation, so a manual call and a
    /// scheduled cycle run one after the other.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync or RequestStop; Start and EnableManagedSynchronization also treat
    /// its cancellation as the disposed state.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly object stateLock = new();
    /// <summary>
    /// Always replaced whole with a with-expression under stateLock, so Health returns a consistent
    /// snapshot.
    /// </summary>
    private DocumentationHistorySyncHealth health = new(false, false, null, null, null, 0, null, 0);
    private Task? loop;

    public Guid StoreId => store;
    public string ScopeKey => transport.ScopeKey;

    /// <summary>
    /// Sets Enabled without creating the loop, so Start can still be called afterwards; it throws
    /// if a loop already exists.
    /// </summary>
    public void EnableManagedSynchronization()
    {
        lock (stateLock)
        {
            ObjectDisposedException.ThrowIf(lifetime.IsCancellationRequested, this);
            if (loop is not null) throw new InvalidOperationException("This worker already owns a schedule.");
            health = health with { Enabled = true };
        }
    }

    public DocumentationHistorySyncWorker(
        DocumentationHistoryQueue queue,
        Guid store,
        IDocumentationHistoryTransport transport,
        Func<CancellationToken, Task<DocumentationHistoryExportResult>> export,
        TimeProvider? clock = null)
        : this(queue, store, transport, export, clock, false)
    {
    }

    public async Task<DocumentationHistoryReprocessResult> ReprocessQuarantineAsync(
        string quarantineSha256, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        // Checked before waiting on the gate, so an upload-only worker, or one whose transport is
        // not a revalidator, fails without queuing behind running work.
        if (uploadOnly || transport is not IDocumentationHistoryQuarantineRevalidator revalidator)
            throw new UnauthorizedAccessException("This history worker cannot revalidate downloaded imports.");
        await gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var result = await queue.ReprocessQuarantineAsync(
                store, quarantineSha256, revalidator, linked.Token).ConfigureAwait(false);
            // A failed observation is recorded in health and does not fail the reprocess.
            await ObserveAsync(linked.Token).ConfigureAwait(false);
            return result;
        }
        finally { gate.Release(); }
    }

    public DocumentationHistorySyncWorker(
        DocumentationHistoryQueue queue,
        Guid store,
        IDocumentationHistoryTransport transport,
        Func<CancellationToken, Task<DocumentationHistoryExportResult>> export,
        TimeProvider? clock,
        bool uploadOnly)
    {
        if (store == Guid.Empty) throw new ArgumentException("Sync store required.");
        this.queue = queue; this.store = store; this.transport = transport; this.export = export;
        this.clock = clock ?? TimeProvider.System; this.uploadOnly = uploadOnly;
    }

    public DocumentationHistorySyncHealth Health { get { lock (stateLock) return health; } }

    public async Task<IReadOnlyList<DocumentationHistoryQuarantineItem>> ReadQuarantineAsync(
        int limit = 50, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        // Unlike reprocessing, reading quarantine on an upload-only worker returns an empty list
        // instead of throwing.
        if (uploadOnly) return Array.Empty<DocumentationHistoryQuarantineItem>();
        await gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var items = await queue.ReadQuarantineAsync(limit, linked.Token).ConfigureAwait(false);
            linked.Token.ThrowIfCancellationRequested();
            // Each item is stamped with this worker's store and scope so callers holding several
            // workers can tell where it came from.
            return items.Select(item => item with { LocalStoreId = store, LocalScopeKey = ScopeKey }).ToArray();
        }
        finally { gate.Release(); }
    }

    public void Start()
    {
        lock (stateLock)
        {
            ObjectDisposedException.ThrowIf(lifetime.IsCancellationRequested, this);
            // A second call returns without starting another loop; loop is never cleared, so the
            // schedule starts at most once per worker.
            if (loop is not null) return;
            health = health with { Enabled = true };
            loop = Task.Run(RunAsync);
        }
    }

    // An explicit cycle stays under the same gate as scheduled work.
    public async Task<bool> SynchronizeAsync(CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        await gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            if (!uploadOnly)
            {
                var exported = await export(linked.Token).ConfigureAwait(false);
                linked.Token.ThrowIfCancellationRequested();
                // A failed export stops the cycle before the queue sync and reaches the general
                // catch below, so it counts as a failure.
                if (exported.Status is DocumentationHistoryExportStatus.Failed)
                    throw new InvalidOperationException("documentation-history-export-unavailable");
            }
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(linked.Token))
            {
                // Only the queue sync is capped at 30 seconds; when this timeout fires but neither
                // the caller nor the lifetime cancelled, the exception is not matched by the
                // cancellation filter and is recorded as a failure.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                await queue.SynchronizeAsync(store, transport, timeout.Token, uploadOnly).ConfigureAwait(false);
            }
            await ObserveAsync(linked.Token).ConfigureAwait(false);
            // Success clears every failure field but keeps ObservationFailureCode, which
            // ObserveAsync manages.
            lock (stateLock)
                health = health with
                {
                    LastSuccessUtc = clock.GetUtcNow(), LastFailureUtc = null, NextAttemptUtc = null,
                    ConsecutiveFailures = 0, FailureCode = null
                };
            return true;
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested || ct.IsCancellationRequested)
        {
            // Cancellation from the caller or the lifetime leaves health untouched, so stopping is
            // not counted as a failure.
            throw;
        }
        catch (Exception failure)
        {
            lock (stateLock)
            {
                // For example, after two failed cycles a third makes ConsecutiveFailures 3 while
                // LastSuccessUtc keeps its earlier value.
                health = health with
                {
                    LastFailureUtc = clock.GetUtcNow(),
                    ConsecutiveFailures = health.ConsecutiveFailures + 1,
                    FailureCode = Classify(failure)
                };
            }
            throw;
        }
        finally { gate.Release(); }
    }

    // Health should remain useful when the queue cannot be observed.
    private async Task ObserveAsync(CancellationToken ct)
    {
        try
        {
            var observation = await queue.ObserveAsync(ct).ConfigureAwait(false);
            lock (stateLock) health = health with { Queue = observation, ObservationFailureCode = null };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Other errors, apart from OutOfMemoryException, become ObservationUnavailable instead
            // of propagating.
            throw;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            lock (stateLock)
                health = health with { ObservationFailureCode = DocumentationHistoryProducerMonitoring.ObservationUnavailable };
        }
    }

    private async Task RunAsync()
    {
        try
        {
            // The first cycle runs at once; later cycles follow each 60-second tick of the
            // injected clock.
            await RunCycleAsync().ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(60), clock);
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
                await RunCycleAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    // A failed scheduled cycle is already recorded in health; the schedule carries on.
    private async Task RunCycleAsync()
    {
        try
        {
            // Scheduled cycles pass only the lifetime token, so they stop only when the worker
            // stops.
            await SynchronizeAsync(lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Rethrown so RunAsync's filter ends the loop quietly.
            throw;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop and any gate waiters wake up, then await the loop, then take
        // and release the gate so a manual call still inside it has finished before disposal
        // returns.
        await lifetime.CancelAsync().ConfigureAwait(false);
        Task? running;
        lock (stateLock)
        {
            health = health with { Enabled = false };
            running = loop;
        }
        if (running is not null) await running.ConfigureAwait(false);
        await gate.WaitAsync().ConfigureAwait(false);
        gate.Release();
    }

    /// <summary>
    /// Does not wait for the loop or an in-flight cycle; afterwards Start and
    /// EnableManagedSynchronization throw ObjectDisposedException.
    /// </summary>
    public void RequestStop()
    {
        lock (stateLock) health = health with { Enabled = false };
        lifetime.Cancel();
    }
}
