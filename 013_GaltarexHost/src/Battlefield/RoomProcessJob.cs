using System.Diagnostics;

namespace Galtarex.Host.Battlefield;

/// <summary>
/// Ties room processes to this battlefield process: every room assigned here is killed, with its
/// children, when this process exits, so no room outlives the supervisor that listed it.
/// </summary>
public sealed class RoomProcessJob
{
    private readonly object _gate = new();
    private readonly List<Process> _rooms = new();

    private RoomProcessJob()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => KillAll();
    }

    /// <summary>The job for this process's rooms (the exit hook works on every platform, so never null here).</summary>
    public static RoomProcessJob? TryCreate() => new();

    /// <summary>Adds a started room process; rooms that already exited are dropped on the way.</summary>
    public void Assign(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        lock (_gate)
        {
            _rooms.RemoveAll(HasExited);
            _rooms.Add(process);
        }
    }

    private void KillAll()
    {
        lock (_gate)
        {
            foreach (var room in _rooms)
            {
                try
                {
                    if (!room.HasExited)
                        room.Kill(entireProcessTree: true);
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            }
            _rooms.Clear();
        }
    }

    private static bool HasExited(Process process)
    {
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }
}
