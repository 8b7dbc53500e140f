using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// Hosts LAN rooms for friends: runs the server's room directory (<c>Galtarex.Host --battlefield --port n</c>)
/// as a child process from beside the client, and stops it when the player leaves. The room directory client
/// checks the server's simulation token when it connects.
/// </summary>
public sealed class LocalBattlefieldHost
{
    private Process? _process;

    /// <summary>Null once the directory accepts connections on <paramref name="port"/>; otherwise the player-facing error.</summary>
    public async Task<string?> StartAsync(int port, string simCoreToken)
    {
        Stop();
        // The host's own executable: its battlefield starts each room by running itself again.
        var host = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Galtarex.Host.exe" : "Galtarex.Host");
        if (!File.Exists(host))
            return Loc.T("friends.hostMissing");
        // --parent-stdin: the directory stops when this client's end of its stdin closes.
        var start = new ProcessStartInfo(host) { UseShellExecute = false, RedirectStandardInput = true };
        foreach (var argument in new[] { "--battlefield", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture), "--parent-stdin" })
            start.ArgumentList.Add(argument);
        try
        {
            _process = Process.Start(start);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            LoggingBootstrap.Warn($"The room directory could not start: {e.Message}");
            return Loc.T("friends.hostFailed");
        }

        // The directory is up once it takes a connection; a server that exits first has failed.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            if (_process is null || _process.HasExited)
                return Loc.T("friends.hostFailed");
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return null;
            }
            catch (SocketException)
            {
                await Task.Delay(200);
            }
        }

        Stop();
        return Loc.T("friends.hostFailed");
    }

    public void Stop()
    {
        var process = _process;
        _process = null;
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
        process.Dispose();
    }

    /// <summary>What friends type to join: this machine's LAN address and the port.</summary>
    public static string JoinHint(int port)
    {
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
        return Loc.T("friends.hosting", ("address", $"{address}:{port}"));
    }
}
