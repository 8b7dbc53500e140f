/*
 * Checks the errors a user meets when a network start fails. One test runs the host executable
 * three times, twice against a port already held by a listener here and once with an unknown
 * scenario, and checks exit code 1 and the stderr message of each. The other connects to an
 * in-process served match, sends a client hello of wire version 1 and expects a refusal with a
 * reason followed by the server closing the connection.
 */
using System.Net;
using System.Net.Sockets;
using Galtarex.Tests.Host;
using Galtarex.Net;
using TalvoVia;

namespace Galtarex.Tests.Network;

/// <summary>What a user meets when a network start goes wrong. Console redirection is process-wide, so these run alone.</summary>
[Collection("GameClient")]
public sealed class NetworkErrorTests
{
    [Fact]
    public void A_port_in_use_and_a_wrong_scenario_exit_1_with_their_message()
    {
        // The listener holds an OS-picked port for the whole test, so --serve and --battlefield
        // both find it in use; using releases it at the end.
        using var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port.ToString();

        var serve = HostJobsTests.Host("--serve", "--port", port);
        var battlefield = HostJobsTests.Host("--battlefield", "--port", port);
        // Port 0 keeps this run from failing on the port, so only the scenario name can make it
        // exit 1.
        var scenario = HostJobsTests.Host("--serve", "--port", "0", "--scenario", "no-such-arena");

        Assert.Equal(1, serve.Exit);
        Assert.Contains($"Cannot listen on port {port}: AddressAlreadyInUse", serve.Err);
        Assert.Equal(1, battlefield.Exit);
        Assert.Contains($"Cannot listen on port {port}: AddressAlreadyInUse", battlefield.Err);
        Assert.Equal(1, scenario.Exit);
        Assert.Contains("No scenario named 'no-such-arena'", scenario.Err);
    }

    [Fact]
    public async Task A_client_of_another_wire_version_is_refused_with_the_reason()
    {
        using var served = new NetworkMatchTests.Served();
        // The loop below drains this dispatcher while waiting, so the handlers attached to the
        // connection get to run.
        var dispatcher = new MainThreadDispatcher();
        using var connection = await PeerConnection.ConnectAsync("127.0.0.1", served.Port, dispatcher, TimeSpan.FromSeconds(5));
        ServerHello? answer = null;
        bool closed = false;
        // Only the first frame is kept, the server's reply to the hello.
        connection.FrameReceived += (_, frame) => answer ??= WireProtocol.ReadObjectFrame<ServerHello>(frame);
        connection.Closed += _ => closed = true;
        connection.Start();
        connection.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 1 }));

        // Polls every 10 ms for up to five seconds, ending early once the server has closed the
        // connection.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!closed && DateTime.UtcNow < deadline)
        {
            dispatcher.Drain();
            await Task.Delay(10);
        }

        Assert.NotNull(answer);
        Assert.False(answer!.Accepted);
        Assert.Equal("server speaks wire version 2", answer.Reason);
        Assert.True(closed, "the server kept the refused connection open");
    }
}
