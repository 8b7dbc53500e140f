/*
 * Reads galtarex.config.json from a per-instance temp folder through GaltarexConfig.Load, which
 * returns the config together with a list of warnings. A missing file yields defaults and no
 * warnings. A partial file keeps defaults for whatever it omits. A malformed or invalid file
 * yields exactly one warning naming the path, and its server and logging sections equal a fresh
 * default config's.
 */
using Galtarex.Contracts;

namespace Galtarex.Tests.Contracts;

public sealed class GaltarexConfigTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temp folder, and Dispose removes it with its contents.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("galtarex-config-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void Load_WithoutAFileGivesTheDefaultsAndNoWarnings()
    {
        var (config, warnings) = GaltarexConfig.Load(Path.Combine(_directory, "galtarex.config.json"));

        Assert.Empty(warnings);
        Assert.Equal(GaltarexServerConfig.DefaultPort, config.Server.Port);
        Assert.Equal(GaltarexLogLevel.Info, config.Logging.Level);
        Assert.True(config.Social.Enabled);
        Assert.False(config.Telemetry.Enabled);
    }

    [Fact]
    public void Load_ReadsTheFileAndKeepsDefaultsForWhatItOmits()
    {
        var path = Path.Combine(_directory, "galtarex.config.json");
        // The client section also holds the game's own presentation keys, which the config ignores.
        File.WriteAllText(path, """
            {
              // comments are allowed
              "server": { "port": 5000 },
              "logging": { "level": "Debug", "console": false },
              "client": { "windowWidth": 1280, "windowHeight": 720, "directory": "127.0.0.1:1", "soloPacing": "Authored" },
              "pilots": { "enabled": false },
            }
            """);

        var (config, warnings) = GaltarexConfig.Load(path);

        Assert.Empty(warnings);
        Assert.Equal(5000, config.Server.Port);
        // BattlefieldPort keeps its default even though the server section sets only port.
        Assert.Equal(GaltarexServerConfig.DefaultBattlefieldPort, config.Server.BattlefieldPort);
        Assert.Equal((GaltarexLogLevel.Debug, false), (config.Logging.Level, config.Logging.Console));
        Assert.Equal(GaltarexLogLevel.Warn, config.Logging.SimSdkLevel);
        // Fullscreen stays false because the client section never sets it, while its unrelated
        // keys are ignored.
        Assert.Equal((1280, 720, false), (config.Client.WindowWidth, config.Client.WindowHeight, config.Client.Fullscreen));
        Assert.False(config.Pilots.Enabled);
        Assert.Equal(10.0d, config.Telemetry.HeartbeatSeconds);
    }

    [Theory]
    [InlineData("{ \"server\": ")]
    [InlineData("{ \"logging\": { \"level\": \"Loud\" } }")]
    [InlineData("{ \"server\": null }")]
    public void Load_OfAnUnreadableFileWarnsAndFallsBackToDefaults(string json)
    {
        var path = Path.Combine(_directory, "galtarex.config.json");
        File.WriteAllText(path, json);

        var (config, warnings) = GaltarexConfig.Load(path);

        // Assert.Single fails unless exactly one warning came back, and that warning must contain
        // the file path.
        Assert.Contains(path, Assert.Single(warnings));
        // Whole sections are compared with those of a fresh default config, so no value from the
        // bad file may leak through.
        Assert.Equal(new GaltarexConfig().Server, config.Server);
        Assert.Equal(new GaltarexConfig().Logging, config.Logging);
    }
}
