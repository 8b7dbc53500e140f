/*
 * Runs each Galtarex.Host job by calling the host assembly's entry point through reflection, with
 * Console.Out and Console.Error swapped for StringWriters, and checks the exit code and the
 * captured text. Tests that need a config file or a broken scenario write it beside the test
 * binaries and delete it in a finally block, so the next test starts from the same directory
 * contents. Console redirection is process-wide, so the class belongs to the HostConsole
 * collection, which disables parallel runs. The last test does not run Main; it round-trips a
 * public-room bootstrap through the JSON options that the parent and child share.
 */
using System.Reflection;
using System.Text.Json;
using Galtarex.Host;

namespace Galtarex.Tests.Host;

/// <summary>Console redirection is process-wide, so these run alone.</summary>
[CollectionDefinition(nameof(HostConsole), DisableParallelization = true)]
public sealed class HostConsole;

/// <summary>Each job of Galtarex.Host, run through the program's own Main as a user runs it.</summary>
[Collection(nameof(HostConsole))]
public class HostJobsTests
{
    /// <summary>
    /// WriteBrokenScenario puts files in this directory too, so every test that calls it deletes
    /// that file again; otherwise later --list-scenarios runs would still see the file.
    /// </summary>
    private static readonly string ScenarioDirectory = Path.Combine(AppContext.BaseDirectory, "content", "scenarios");

    /// <summary>
    /// Returns the exit code and everything written to stdout and stderr during one call of the
    /// host's Main.
    /// </summary>
    internal static (int Exit, string Out, string Err) Host(params string[] args)
    {
        // The entry point of the assembly that holds HostOptions is the program's Main; the
        // null-forgiving operator assumes that assembly is an executable.
        var entry = typeof(HostOptions).Assembly.EntryPoint!;
        // The original writers are kept so the finally block can restore them even if Main throws,
        // which reaches the caller wrapped in TargetInvocationException.
        TextWriter oldOut = Console.Out, oldErr = Console.Error;
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // The collection expression [args] wraps the string array as the single element of the
            // object array, so reflection passes it as Main's one parameter instead of spreading
            // its items; the cast requires Main to return int.
            var exit = entry.Invoke(null, [args]);
            return ((int)exit!, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>A scenario that breaks several rules, written beside the real ones for one test.</summary>
    private static string WriteBrokenScenario()
    {
        // An eight-character GUID suffix keeps names apart across runs; the name without ".json"
        // is what --validate and --list-scenarios take.
        var name = "broken-" + Guid.NewGuid().ToString("N")[..8];
        // The validate test below expects four problems from this text, with the empty id first
        // and the unknown unit third.
        File.WriteAllText(Path.Combine(ScenarioDirectory, name + ".json"),
            """{ "id": "", "difficulty": "extreme", "waves": [ { "spawns": [ { "unit": "ghost", "at": "nowhere" } ] } ] }""");
        return name;
    }

    [Fact]
    public void Help_and_no_arguments_print_usage_a_bad_option_fails_with_2_and_version_names_the_host()
    {
        var help = Host("--help");
        Assert.Equal(0, help.Exit);
        Assert.StartsWith("Usage: Galtarex.Host --smoke", help.Out);
        // Running with no arguments must print exactly the same text as --help.
        Assert.Equal(help.Out, Host().Out);

        // An unknown option exits with 2, writes nothing to stdout and puts both the error and the
        // usage on stderr.
        var bad = Host("--bogus");
        Assert.Equal(2, bad.Exit);
        Assert.Empty(bad.Out);
        Assert.StartsWith("Galtarex.Host: unknown option '--bogus'.", bad.Err);
        Assert.Contains("Usage: Galtarex.Host --smoke", bad.Err);

        var version = Host("--version");
        Assert.Equal(0, version.Exit);
        Assert.StartsWith("Galtarex.Host ", version.Out);
    }

    [Fact]
    public void Smoke_prints_a_hash_that_the_seed_decides()
    {
        // Two runs with the same seed must print identical lines, and a different seed must change
        // the 16-hex-digit hash.
        var first = Host("--smoke", "300", "--seed", "7");
        var again = Host("--smoke", "300", "--seed", "7");
        var other = Host("--smoke", "300", "--seed", "8");

        Assert.Equal(0, first.Exit);
        Assert.Matches(@"^SMOKE ticks=300 seed=7 hash=[0-9a-f]{16}\r?\n$", first.Out);
        Assert.Equal(first.Out, again.Out);
        // Only the text after "hash=" is compared, because the seed field differs between these
        // runs anyway.
        Assert.NotEqual(first.Out.Split("hash=")[1], other.Out.Split("hash=")[1]);
    }

    [Fact]
    public void Run_plays_the_proving_ground_out_and_writes_the_summary_when_telemetry_is_on()
    {
        var config = Path.Combine(AppContext.BaseDirectory, "galtarex.config.json");
        var telemetry = Path.Combine(Path.GetTempPath(), "galtarex-host-test-" + Guid.NewGuid().ToString("N"));
        // This serializes to {"telemetry":{"enabled":true,"directory":...}}; a fresh temp
        // directory gives the summary file a place the finally block can remove.
        File.WriteAllText(config, JsonSerializer.Serialize(new { telemetry = new { enabled = true, directory = telemetry } }));
        try
        {
            var run = Host("--run", "proving-ground", "--seed", "3", "--pot", "500", "--verbose");

            Assert.Equal(0, run.Exit);
            // Splitting on '\n' with TrimEntries also strips a trailing '\r', so the StartsWith
            // and EndsWith checks hold for either newline style.
            var lines = run.Out.Split('\n', StringSplitOptions.TrimEntries);
            Assert.Contains(lines, l => l.EndsWith("BANNER Hold the proving ground!"));
            Assert.Contains(lines, l => l.EndsWith("WAVE 2 cleared"));
            Assert.Contains(lines, l => l.StartsWith("seats: Bot-1") && l.Contains("#101 (bot)"));
            Assert.Contains(lines, l => l.StartsWith("seat #101 ") && l.Contains("hp="));
            Assert.Contains(lines, l => l.StartsWith("OUTCOME Victory waves=3/3 ") && l.Contains(" hash="));
            Assert.Contains(lines, l => l.StartsWith("PRIZE #"));
            Assert.Contains(lines, l => l.StartsWith("POT 500 ") && l.EndsWith("balances=True"));
            Assert.Contains(lines, l => l.StartsWith("IDENTITY ") && l.Contains(" seed=3 "));

            // There must be exactly one SUMMARY line; the text after the prefix is used as a file
            // path, and that file is parsed as JSON.
            var summary = Assert.Single(lines, l => l.StartsWith("SUMMARY "))["SUMMARY ".Length..];
            using var written = JsonDocument.Parse(File.ReadAllText(summary));
            Assert.Equal("Victory", written.RootElement.GetProperty("outcome").GetString());
            Assert.Equal(3, written.RootElement.GetProperty("wavesCleared").GetInt32());
        }
        finally
        {
            File.Delete(config);
            if (Directory.Exists(telemetry)) Directory.Delete(telemetry, recursive: true);
        }
    }

    [Fact]
    public void Serve_verbose_keeps_console_logging_when_the_log_file_cannot_be_opened()
    {
        var config = Path.Combine(AppContext.BaseDirectory, "galtarex.config.json");
        // GetTempFileName creates a real file, so a path beneath it can't be opened as a log file,
        // which is the failure this test needs.
        var notADirectory = Path.GetTempFileName();
        File.WriteAllText(config, JsonSerializer.Serialize(new { logging = new { file = Path.Combine(notADirectory, "host.log") } }));
        try
        {
            // The unknown scenario makes serve exit with 1; stderr must carry both the logging
            // fallback warning and the scenario error, showing console logging still works.
            var serve = Host("--serve", "--scenario", "no-such-scenario", "--verbose");

            Assert.Equal(1, serve.Exit);
            Assert.Contains("continuing with console logging only.", serve.Err);
            Assert.Contains("No scenario named 'no-such-scenario'", serve.Err);
        }
        finally
        {
            File.Delete(config);
            File.Delete(notADirectory);
        }
    }

    [Fact]
    public void List_scenarios_shows_each_one_and_marks_a_broken_one_invalid()
    {
        var broken = WriteBrokenScenario();
        try
        {
            var list = Host("--list-scenarios");

            Assert.Equal(0, list.Exit);
            Assert.Contains("proving-ground           Proving Ground — 3 wave(s), 3 seat(s), arena 1", list.Out);
            // The alignment {broken,-24} left-justifies the name in 24 characters, matching the
            // padded name column of the line above.
            Assert.Contains($"{broken,-24} (invalid — run --validate {broken})", list.Out);
        }
        finally
        {
            File.Delete(Path.Combine(ScenarioDirectory, broken + ".json"));
        }
    }

    [Fact]
    public void Validate_accepts_the_shipped_scenario_and_numbers_the_problems_of_a_broken_one()
    {
        var valid = Host("--validate", "proving-ground");
        Assert.Equal(0, valid.Exit);
        Assert.StartsWith("VALID proving-ground — Proving Ground, 3 wave(s), 4 unit(s), 3 trigger(s), 3 seat(s)", valid.Out);

        var broken = WriteBrokenScenario();
        try
        {
            var invalid = Host("--validate", broken);

            Assert.Equal(1, invalid.Exit);
            // Problems are counted in the header and numbered from 1, two spaces in, on stderr.
            Assert.StartsWith($"INVALID {broken} (4 problem(s))", invalid.Err);
            Assert.Contains("  1. id is required", invalid.Err);
            Assert.Contains("  3. waves[0].spawns[0].unit 'ghost' is not a key in units", invalid.Err);
        }
        finally
        {
            File.Delete(Path.Combine(ScenarioDirectory, broken + ".json"));
        }
    }

    [Fact]
    public void A_public_room_bootstrap_carries_its_loadout_policy_through_the_parent_pipe()
    {
        var policy = new Talnodor.Platform.Sdk.Galtarex.GaltarexLoadoutPolicyBinding(1, "standard-kit", "kit-1", 1,
            new string('a', 64), "eligible-1", new string('b', 64), "normal-1", new string('c', 64));
        // The fourth constructor argument is passed as null!; only LoadoutPolicy is compared after
        // the round trip.
        var sent = new Galtarex.Host.Serve.PublicRoomBootstrap("dev", Guid.NewGuid(), new string('0', 64), null!, new string('d', 64))
        { LoadoutPolicy = policy, ChildExecutionId = Guid.NewGuid() };
        // The parent writes the line with PublicRoomControl.Json and the child reads it back with the same options.
        var line = JsonSerializer.Serialize(sent, Galtarex.Host.Serve.PublicRoomControl.Json);
        var read = JsonSerializer.Deserialize<Galtarex.Host.Serve.PublicRoomBootstrap>(line, Galtarex.Host.Serve.PublicRoomControl.Json)!;
        // Assert.Equal uses the binding type's own Equals, so every field has to survive
        // serialization.
        Assert.Equal(policy, read.LoadoutPolicy);
    }
}
