using System.Diagnostics;
using System.Text.Json;
using Galtarex.Accounts;
using Galtarex.Match;
using Galtarex.Net;
using Talnodor.Platform.Sdk.Galtarex;
using TalvoVia;

namespace Galtarex.Tests.PlatformStandIn;

/// <summary>`Galtarex.Host --worker` and `--certify`, run as users run them (the built host beside the tests).</summary>
public sealed class PublicWorkerJobsTests : IAsyncLifetime
{
    /// <summary>
    /// One temp directory per test instance holds the manifests, the worker's state directory and
    /// the certify evidence.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("galtarex-worker-").FullName;
    /// <summary>
    /// Every started host is recorded here so that DisposeAsync can stop any that is still running.
    /// </summary>
    private readonly List<Process> _hosts = [];
    private StandIn _platform = null!;

    public async Task InitializeAsync() => _platform = await StandIn.StartAsync();

    public async Task DisposeAsync()
    {
        // A failed test leaves no host (or room child) running.
        foreach (Process host in _hosts)
        {
            if (!host.HasExited) host.Kill(entireProcessTree: true);
            host.Dispose();
        }
        // Hosts are stopped first, then the platform they talk to, and last the directory their
        // manifests and state live in.
        await _platform.DisposeAsync();
        Directory.Delete(_directory, recursive: true);
    }

    private string Manifest(string keyId, GaltarexReleaseIdentity release)
    {
        // A fresh GUID file name keeps two manifests written in one test, as the refusal test
        // does, from overwriting each other.
        string path = Path.Combine(_directory, "worker-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            environment = "dev", workerId = "worker-1", platformUrl = _platform.Address.ToString(), workerKeyId = keyId, maximumRooms = 2,
            stateDirectory = Path.Combine(_directory, "state"), minimumFreeDiskGiB = 1, minimumFreeMemoryMiB = 512, roomMemoryMiB = 256, release,
        }));
        return path;
    }

    private Process Host(params string[] args)
    {
        // The host binary is looked up beside the test assembly, with the `.exe` suffix only on
        // Windows.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Galtarex.Host.exe" : "Galtarex.Host"))
        {
            // Stdin carries the credential line, and stdout and stderr are collected by
            // EndedAsync; redirection needs UseShellExecute off.
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        Process host = Process.Start(start)!;
        _hosts.Add(host);
        return host;
    }

    private static async Task<(int Exit, string Output)> EndedAsync(Process host)
    {
        // Both reads start before the wait, so the host is never left blocked on a full pipe while
        // the test waits for it to exit.
        Task<string> output = host.StandardOutput.ReadToEndAsync(), error = host.StandardError.ReadToEndAsync();
        // Throws TimeoutException if the host has not exited within 60 s.
        await host.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        // Stdout and then stderr are joined, so assertions find a message on either stream.
        return (host.ExitCode, await output + await error);
    }

    /// <summary>
    /// Retries up to 300 times, 100 ms apart, until the probe returns non-null. When a dispatcher
    /// is given, it is drained before each probe so work queued on it runs first.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe, MainThreadDispatcher? dispatcher = null) where T : class
    {
        for (int i = 0; i < 300; i++)
        {
            dispatcher?.Drain();
            if (await probe() is { } value) return value;
            await Task.Delay(100);
        }
        throw new TimeoutException("The job did not get there within 30 s.");
    }

    [Fact]
    public async Task Worker_RegistersTakesTheRoomServesItThroughTheRelayAndStopsOnCtrlC()
    {
        // The test ends early (and passes) off Linux, because it stops the worker with `kill
        // -INT`.
        if (!OperatingSystem.IsLinux()) return;
        var (keyId, credential, _, _) = await _platform.RegisterWorkerAsync("worker-1");
        GaltarexReleaseIdentity release = StandIn.ThisBuild();
        Process worker = Host("--worker", Manifest(keyId, release));
        // The credential is written as one line on the host's stdin, not put in the manifest.
        await worker.StandardInput.WriteLineAsync(credential);
        var (ownerId, http) = await _platform.SignInAsync("Ada");
        var owner = new GaltarexClient(http, "dev");

        // Polls until the platform lists at least one scenario, then uses the first.
        GaltarexScenario scenario = await EventuallyAsync(async () => (await owner.ScenariosAsync()).Value?.FirstOrDefault());
        // The seats `open` and `bot` here are what the final output assertion expects the room
        // server to report.
        var request = new GaltarexCreateRoomRequest(Guid.NewGuid(), "Yard", scenario.Id, scenario.Revision,
            scenario.Sha256, ownerId, 0, 0, ["open", "bot"], release);
        // The room is refused until the worker's first heartbeat has reported it ready.
        GaltarexRoom room = await EventuallyAsync(async () => (await owner.CreateAsync(request)).Value);
        GaltarexAdmissionTicket ticket = await EventuallyAsync(async () => (await owner.TicketAsync(room.Id, new GaltarexTicketRequest("master", release))).Value);
        var dispatcher = new MainThreadDispatcher();
        using PeerConnection master = await PeerConnection.ConnectRelayAsync(ticket.RelayUri, ticket.Ticket, dispatcher, TimeSpan.FromSeconds(10));
        ServerHello? hello = null;
        // `??=` keeps only the first frame, decoded as ServerHello.
        master.FrameReceived += (_, frame) => hello ??= WireProtocol.ReadObjectFrame<ServerHello>(frame);
        master.Start();
        // Without this hello no ServerHello arrives, and the wait below would time out.
        master.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 2 }));
        await EventuallyAsync(() => Task.FromResult(hello), dispatcher);
        // Ctrl+C, as a terminal sends it.
        using (Process interrupt = Process.Start("kill", ["-INT", worker.Id.ToString()])) await interrupt.WaitForExitAsync();
        var (exit, output) = await EndedAsync(worker);

        Assert.True(hello!.Accepted);
        Assert.Equal(("match", MatchSimulation.SimCoreToken), (hello.ServerKind, hello.SimCoreToken));
        // Exit 0 with no "stopped" line means a clean shutdown; the refusal test shows that line
        // with exit 1.
        Assert.Equal(0, exit);
        Assert.DoesNotContain("Public worker stopped", output);
        // The room server seats what the platform room holds, not the scenario's challenger slots.
        Assert.Contains("scenario=proving-ground pot=0 seats=open,bot", output);
    }

    [Fact]
    public async Task Worker_ABadManifestOrAMissingCredentialIsRefused()
    {
        var (keyId, _, _, _) = await _platform.RegisterWorkerAsync("worker-1");
        // The release carries a random SimulationToken that matches no build, so the manifest is
        // refused.
        Process foreign = Host("--worker", Manifest(keyId, StandIn.ThisBuild() with { SimulationToken = Guid.NewGuid().ToString("N") }));
        Process silent = Host("--worker", Manifest(keyId, StandIn.ThisBuild()));
        // Closing stdin leaves the host no credential line to read, and it stops with
        // JsonException.
        silent.StandardInput.Close();

        // Both hosts run at once; their results are awaited in turn.
        var refusedManifest = await EndedAsync(foreign);
        var refusedCredential = await EndedAsync(silent);

        Assert.Equal((1, true), (refusedManifest.Exit, refusedManifest.Output.Contains("Public worker stopped (InvalidOperationException).")));
        Assert.Equal((1, true), (refusedCredential.Exit, refusedCredential.Output.Contains("Public worker stopped (JsonException).")));
    }

    [Fact]
    public async Task Certify_PlaysTheScenarioWritesItsEvidenceAndRefusesAnUnattestedSimulation()
    {
        var (keyId, _, _, _) = await _platform.RegisterWorkerAsync("worker-1");
        string evidence = Path.Combine(_directory, "evidence");

        // Arguments are the scenario id, the manifest path and the evidence directory that the
        // host writes into.
        var (exit, output) = await EndedAsync(Host("--certify", "proving-ground", Manifest(keyId, StandIn.ThisBuild()), evidence));
        using JsonDocument outcome = JsonDocument.Parse(File.ReadAllText(Path.Combine(evidence, "outcome.json")));

        // The stand-in simulation is not the module the evidence projection attests, so every
        // command is journaled as a replay gap and the clear is refused by the host's own check.
        Assert.Equal(1, exit);
        Assert.Contains("Scenario certification refused (IOException).", output);
        // The outcome file is still written and reports a victory even though certification is
        // refused.
        Assert.Equal("victory", outcome.RootElement.GetProperty("outcome").GetString());
        Assert.True(File.Exists(Path.Combine(evidence, "journal.jsonl")));
        Assert.False(File.Exists(Path.Combine(evidence, "certificate.json")));
    }
}
