/*
 * Starts each match room as a child process of a configured executable, by default this process's
 * own path, and wraps it in a handle. Callers use the handle to observe exit, kill the room and
 * write control lines to its stdin. SpawnCore builds the start info and can switch the child into
 * LAN-owned or supervised mode; in supervised mode the environment is reduced to an allow-list. It
 * then wires the stdout, stderr and exit callbacks, starts the process, assigns it to a job when
 * one exists, and sends the bootstrap. Stdout lines starting "WMIMPORT " are parsed as import
 * acknowledgements and go only to the handle, while all other output goes to the optional observer
 * and the log. ProcessRoomHandle serializes every stdin write through a single gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Host.Serve;

namespace Galtarex.Host.Battlefield;

/// <summary>
/// Launches and tracks match rooms as separate OS processes. By default the
/// current executable is re-launched with the provided arguments. The handle
/// created for each launch keeps the process so unexpected exits can be detected.
/// </summary>
public interface IRoomProcessGateway
{
    /// <summary>
    /// Spawns a room process with the provided serve arguments. Throws
    /// on launch failure (process could not be started).
    /// </summary>
    RoomProcessHandle Spawn(string roomId, IReadOnlyList<string> args);

    /// <summary>Spawns a room with fresh bootstrap material kept off argv and environment.</summary>
    RoomProcessHandle Spawn(string roomId, IReadOnlyList<string> args, LanRoomBootstrap bootstrap) =>
        throw new NotSupportedException("This gateway does not support private LAN bootstrap.");
}

/// <summary>
/// The base defaults mean no control channel and no child execution id; subclasses raise Exited and
/// ImportAcknowledged through the protected helpers.
/// </summary>
public abstract class RoomProcessHandle : IDisposable
{
    /// <summary>
    /// An empty id means the room was not given a public bootstrap.
    /// </summary>
    public virtual global::System.Guid ChildExecutionId => global::System.Guid.Empty;

    /// <summary>True once the room process has exited (clean or not).</summary>
    public abstract bool HasExited { get; }

    public event Action? Exited;

    /// <summary>Terminates the room process if it is still running. Ignores exited processes.</summary>
    public abstract void Kill();

    protected void RaiseImportAcknowledged(PublicImportAcknowledgement acknowledgement) =>
        ImportAcknowledged?.Invoke(acknowledgement);

    protected void RaiseExited() => Exited?.Invoke();

    public event System.Action<Galtarex.Host.Serve.PublicImportAcknowledgement>? ImportAcknowledged;

    /// <summary>
    /// By default a command is reported as not delivered.
    /// </summary>
    public virtual Task<bool> SendControlAsync(PublicRoomCommand command, CancellationToken cancellationToken) =>
        Task.FromResult(false);

    public virtual void Dispose() => GC.SuppressFinalize(this);
}

public sealed class RoomProcessGateway : IRoomProcessGateway
{
    private readonly string _executablePath;
    private readonly RoomProcessJob? _job;
    /// <summary>
    /// A per-room factory that returns a public bootstrap, or null for an unsupervised spawn.
    /// </summary>
    private readonly Func<string, PublicRoomBootstrap?>? _bootstrap;
    /// <summary>
    /// Receives (roomId, channel, line), where channel is "stdout", "stderr" or "exit".
    /// </summary>
    private readonly Action<string, string, string>? _observeOutput;

    public RoomProcessGateway(string? executablePath = null,
        Func<string, PublicRoomBootstrap?>? bootstrap = null,
        Action<string, string, string>? observeOutput = null)
    {
        _bootstrap = bootstrap;
        _observeOutput = observeOutput;
        _executablePath = executablePath ?? Environment.ProcessPath
            ?? throw new InvalidOperationException(
                "cannot resolve this process's executable path to spawn room processes");
        // TryCreate may return null, in which case spawned processes are not assigned to any job.
        _job = RoomProcessJob.TryCreate();
    }

    public RoomProcessHandle Spawn(string roomId, IReadOnlyList<string> args) =>
        SpawnCore(roomId, args, null);

    public RoomProcessHandle Spawn(string roomId, IReadOnlyList<string> args, LanRoomBootstrap bootstrap) =>
        SpawnCore(roomId, args, bootstrap);

    private RoomProcessHandle SpawnCore(string roomId, IReadOnlyList<string> args,
        LanRoomBootstrap? lanBootstrap)
    {
        // Shell execution must be off for stream redirection and ArgumentList to work; stdout and
        // stderr are read line by line below.
        ProcessStartInfo startInfo = new(_executablePath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        foreach (string arg in args)
        { startInfo.ArgumentList.Add(arg); }
        // The factory is called on every spawn, including LAN spawns, and combining the two
        // bootstraps throws before any process exists.
        PublicRoomBootstrap? bootstrap = _bootstrap?.Invoke(roomId);
        if (bootstrap is not null && lanBootstrap is not null)
        { throw new InvalidOperationException("Public and LAN bootstrap cannot be combined."); }
        if (lanBootstrap is not null)
        {
            // A LAN child receives exactly one JSON line on stdin after start, and the flag tells
            // it to expect that line.
            startInfo.RedirectStandardInput = true;
            startInfo.ArgumentList.Add("--lan-owned");
        }
        if (bootstrap is not null)
        {
            startInfo.RedirectStandardInput = true;
            startInfo.ArgumentList.Add("--supervised");
            // A supervised child keeps only these inherited variables, matched case-insensitively,
            // and loses everything else. The matches are copied to an array first because the
            // dictionary is cleared before they are written back.
            string[] allowed = { "SystemRoot", "WINDIR", "PATH", "TEMP", "TMP", "LANG", "LC_ALL", "TZ",
                "DOTNET_ROOT" };
            KeyValuePair<string, string>[] retained = startInfo.Environment
                .Where(pair => allowed.Contains(pair.Key, StringComparer.OrdinalIgnoreCase)).ToArray();
            startInfo.Environment.Clear();
            foreach (KeyValuePair<string, string> pair in retained)
            { startInfo.Environment[pair.Key] = pair.Value; }
        }

        // EnableRaisingEvents is required for Exited to fire. The handle exists before start so
        // the callbacks can reach it.
        Process process = new() { StartInfo = startInfo, EnableRaisingEvents = true };
        ProcessRoomHandle handle = new(process, bootstrap?.ChildExecutionId ?? global::System.Guid.Empty);
        process.OutputDataReceived += (_, e) =>
        {
            // Acknowledgement lines are consumed here and never reach the observer or the info
            // log; a malformed one only logs a warning.
            if (e.Data?.StartsWith("WMIMPORT ", StringComparison.Ordinal) == true)
            {
                if (PublicImportStartGate.TryReadAcknowledgement(
                    e.Data, out PublicImportAcknowledgement acknowledgement))
                {
                    handle.ObserveImportAcknowledgement(acknowledgement);
                }
                else
                {
                    Galtarex.Match.LoggingBootstrap.Warn($"[room {roomId}] malformed private import acknowledgement");
                }
                return;
            }
            // A null Data marks the end of the stream and is ignored.
            if (e.Data is not null)
            {
                ObserveOutput(roomId, "stdout", e.Data);
                Galtarex.Match.LoggingBootstrap.Info($"[room {roomId}] {e.Data}");
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                ObserveOutput(roomId, "stderr", e.Data);
                Galtarex.Match.LoggingBootstrap.Warn($"[room {roomId}] {e.Data}");
            }
        };
        process.Exited += (_, _) =>
        {
            // Reading ExitCode can throw, so the observer then receives the exception type name
            // instead of a code.
            try { ObserveOutput(roomId, "exit", $"code={process.ExitCode}"); }
            catch (Exception error) when (error is InvalidOperationException
                or System.ComponentModel.Win32Exception)
            { ObserveOutput(roomId, "exit", $"code unavailable ({error.GetType().Name})"); }
        };
        // On a start failure the process is disposed and the error is rethrown with the executable
        // path, and no handle is returned.
        try { process.Start(); }
        catch (Exception error)
            when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            process.Dispose();
            throw new InvalidOperationException(
                $"could not launch '{_executablePath}' for room {roomId}: {error.Message}", error);
        }
        // Job assignment happens after start, because the process must exist, and asynchronous
        // reads can only begin once it has started.
        _job?.Assign(process);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The bootstrap write is not awaited here; the next SendControlAsync awaits it before
        // sending anything.
        if (bootstrap is not null)
        { handle.Bootstrap(bootstrap); }
        if (lanBootstrap is not null)
        {
            try
            {
                // The LAN bootstrap uses default serializer options and a synchronous write. Any
                // failure kills and disposes the child, so the caller never receives a handle.
                process.StandardInput.WriteLine(JsonSerializer.Serialize(lanBootstrap));
                process.StandardInput.Flush();
            }
            catch
            {
                handle.Kill();
                handle.Dispose();
                throw new InvalidOperationException("The private LAN bootstrap could not be delivered.");
            }
        }
        return handle;
    }

    private void ObserveOutput(string roomId, string channel, string line)
    {
        // Every observer exception except OutOfMemoryException and AccessViolationException is
        // caught and logged, so it cannot escape the process event callbacks.
        try { _observeOutput?.Invoke(roomId, channel, line); }
        catch (Exception error) when (error is not OutOfMemoryException
            and not AccessViolationException)
        {
            // Optional analytics must never decide a room's lifecycle.
            Galtarex.Match.LoggingBootstrap.Warn(
                $"[room {roomId}] output observer failed ({error.GetType().Name})");
        }
    }

    private sealed class ProcessRoomHandle : RoomProcessHandle
    {
        private readonly Process _process;
        /// <summary>
        /// A count of one makes this the single-writer gate for all stdin writes.
        /// </summary>
        private readonly SemaphoreSlim _inputGate = new(1, 1);
        /// <summary>
        /// Starts as already completed, so commands to a room with no bootstrap do not wait.
        /// </summary>
        private Task _bootstrap = Task.CompletedTask;

        public void Bootstrap(PublicRoomBootstrap bootstrap) =>
            _bootstrap = WriteLineAsync(JsonSerializer.Serialize(
                bootstrap, PublicRoomControl.Json), CancellationToken.None);

        public override global::System.Guid ChildExecutionId { get; } = global::System.Guid.Empty;

        public ProcessRoomHandle(Process process, global::System.Guid childExecutionId)
        {
            _process = process;
            ChildExecutionId = childExecutionId;
            // Forwards the process's exit to the base Exited event.
            _process.Exited += (_, _) => RaiseExited();
        }

        public void ObserveImportAcknowledgement(PublicImportAcknowledgement acknowledgement)
        {
            // Acknowledgements are forwarded only when the handle has a non-empty id and the id
            // matches, so LAN and unsupervised rooms never raise ImportAcknowledged.
            if (ChildExecutionId != global::System.Guid.Empty
                && acknowledgement.ChildExecutionId == ChildExecutionId)
            {
                RaiseImportAcknowledged(acknowledgement);
            }
        }

        public override async Task<bool> SendControlAsync(PublicRoomCommand command, CancellationToken cancellationToken)
        {
            // Fail closed only for non-private children: legacy direct spawns
            // are still allowed to close stdin, but such stdin is not control
            // authority and therefore must never receive a command.
            if (!_process.StartInfo.RedirectStandardInput) { return false; }
            // Returns true only after the line is written and flushed. If the bootstrap task
            // failed with an IOException, every later command returns false, while cancellation is
            // not caught and propagates to the caller.
            try
            {
                // A room must decode its private bootstrap before it can
                // honor stdin-EOF as control-channel poison.
                await _bootstrap.WaitAsync(cancellationToken);
                await WriteLineAsync(JsonSerializer.Serialize(
                    command, PublicRoomControl.Json), cancellationToken);
                return true;
            }
            catch (Exception error) when (error is IOException or InvalidOperationException)
            { return false; }
        }

        private async Task WriteLineAsync(string line, CancellationToken cancellationToken)
        {
            // The size check runs before taking the gate; an oversized line throws an IOException,
            // which SendControlAsync turns into false.
            if (!GaltarexTransferRules.FitsPrivateControlLine(line))
            { throw new IOException("Private supervisor message exceeds its bound."); }
            using CancellationTokenSource timeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            // The 10-second limit covers waiting for the gate as well as the write and flush; when
            // it expires, an OperationCanceledException is thrown.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            // One writer only: a command queued behind the bootstrap line must
            // not attach to the line-oriented stream mid-bootstrap, and settle
            // racing against a worker-stop rollback must not interleave bytes.
            await _inputGate.WaitAsync(timeout.Token);
            try
            {
                await _process.StandardInput.WriteLineAsync(line.AsMemory(), timeout.Token);
                await _process.StandardInput.FlushAsync(timeout.Token);
            }
            finally { _inputGate.Release(); }
        }

        public override bool HasExited
        {
            get
            {
                // An InvalidOperationException from the Process object is treated as an exited
                // room.
                try { return _process.HasExited; }
                catch (InvalidOperationException) { return true; }
            }
        }

        public override void Kill()
        {
            try
            {
                // The whole process tree is killed, including any children the room started.
                if (!_process.HasExited) { _process.Kill(entireProcessTree: true); }
            }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Process exited between HasExited check and Kill; nothing to do.
            }
        }

        public override void Dispose()
        {
            // Disposes the Process object, then the base call suppresses finalization.
            _process.Dispose();
            base.Dispose();
        }
    }
}
