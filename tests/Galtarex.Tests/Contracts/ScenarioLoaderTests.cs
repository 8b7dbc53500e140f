/*
 * Writes scenario JSON into a per-instance temp folder and reads it back through ScenarioLoader.
 * It covers a good load with defaults filled in and validation that reports every broken rule in a
 * fixed order. It also covers refusal of JSON that is not a scenario, FileNotFoundException for
 * missing or path-like names, and the error codes TryLoadByName returns. Catalog and ListAvailable
 * are checked over a mix of valid and invalid files and over a missing folder.
 */
using Galtarex.Contracts;

namespace Galtarex.Tests.Contracts;

/// <summary>Scenario files in a private temp folder, read through ScenarioLoader.</summary>
public sealed class ScenarioLoaderTests : IDisposable
{
    /// <summary>
    /// This fixture omits formatVersion, livePoints, maxLiveTraps and challengers, so the first
    /// test can observe their defaults.
    /// </summary>
    private const string Valid = """
        {
          "id": "siege-up-1",
          "name": "Siege Up",
          "difficulty": "Standard",
          "units": [ { "key": "marauder", "creatureId": 7, "cost": 12 } ],
          "budgets": { "wavePoints": [10, 20] },
          "waves": [ { "index": 0, "timeLimitSeconds": 60, "spawns": [ { "unit": "marauder", "count": 3, "at": "region:north" } ] } ],
          "triggers": [ { "on": "creatorFire:a1", "do": [ { "spawn": { "unit": "marauder", "at": "cursor" } }, { "banner": "Incoming" } ] } ]
        }
        """;

    private readonly string _directory = Directory.CreateTempSubdirectory("galtarex-scenarios-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Writes name.json into the temp folder and returns its full path, which tests compare with
    /// paths the loader reports.
    /// </summary>
    private string Write(string name, string json)
    {
        var path = Path.Combine(_directory, name + ".json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void LoadByName_ReadsTheScenarioAndKeepsDefaultsForOmittedFields()
    {
        Write("siege", Valid);

        var scenario = ScenarioLoader.LoadByName("siege", _directory);

        Assert.Equal("siege-up-1", scenario.Id);
        Assert.Equal(12, scenario.FindUnit("marauder")!.Cost);
        Assert.Equal(3, scenario.Waves[0].Spawns[0].Count);
        Assert.Equal("Incoming", scenario.Triggers[0].Do[1].Banner);
        Assert.Equal(ScenarioDefinition.SupportedFormatVersion, scenario.FormatVersion);
        Assert.Equal(ChallengeEconomy.ChallengeLivePointsCap, scenario.Budgets.LivePoints);
        Assert.Equal(TrapModel.MaxLiveTraps, scenario.Budgets.MaxLiveTraps);
        Assert.Equal(1, scenario.Challengers.Slots);
    }

    [Fact]
    public void LoadByName_ListsEveryBrokenRuleOfAnInvalidScenario()
    {
        // Each field breaks exactly one rule, and Assert.Collection expects exactly these twelve
        // messages in this order.
        var path = Write("broken", """
            {
              "formatVersion": 2,
              "id": " ",
              "difficulty": "nightmare",
              "units": [ { "key": "marauder", "creatureId": 7 } ],
              "budgets": { "livePoints": 100000, "maxLiveTraps": -1 },
              "waves": [
                { "spawns": [] },
                { "spawns": [ { "unit": "Marauder", "at": "xz:1,2,3" } ] }
              ],
              "triggers": [ { "on": "whenever", "do": [ { "trap": { "kind": "spikes", "at": "region:" } } ] } ],
              "challengers": { "slots": 0, "botPilots": { "defaults": { "difficulty": "godlike" } } }
            }
            """);

        // The loader gathers all rule breaches before throwing, rather than stopping at the first
        // one.
        var error = Assert.Throws<ScenarioFormatException>(() => ScenarioLoader.LoadByName("broken", _directory));

        // Origin is the full path of the file that failed.
        Assert.Equal(path, error.Origin);
        Assert.Collection(error.Errors,
            e => Assert.StartsWith("formatVersion 2", e),
            e => Assert.Equal("id is required", e),
            e => Assert.StartsWith("difficulty 'nightmare'", e),
            e => Assert.StartsWith("budgets.livePoints 100000", e),
            e => Assert.StartsWith("budgets.maxLiveTraps -1", e),
            e => Assert.Equal("waves[0] spawns nothing", e),
            // Unit keys match ordinally, so "Marauder" is not "marauder".
            e => Assert.StartsWith("waves[1].spawns[0].unit 'Marauder'", e),
            e => Assert.StartsWith("waves[1].spawns[0].at:", e),
            e => Assert.StartsWith("triggers[0].on:", e),
            e => Assert.StartsWith("triggers[0].do[0].trap.at:", e),
            e => Assert.StartsWith("challengers.slots 0", e),
            e => Assert.StartsWith("challengers.botPilots.defaults.difficulty 'godlike'", e));
    }

    [Theory]
    [InlineData("{ \"id\": ")]
    [InlineData("null")]
    [InlineData("{ \"id\": \"x\", \"waves\": null }")]
    public void LoadByName_RefusesAFileThatIsNotAScenario(string json)
    {
        Write("bad", json);

        var error = Assert.Throws<ScenarioFormatException>(() => ScenarioLoader.LoadByName("bad", _directory));

        Assert.Single(error.Errors);
    }

    [Fact]
    public void LoadByName_ThrowsFileNotFoundForAMissingOrNonPlainName()
    {
        Assert.Throws<FileNotFoundException>(() => ScenarioLoader.LoadByName("absent", _directory));
        // A name containing a relative path segment is reported the same way as an absent file.
        Assert.Throws<FileNotFoundException>(() => ScenarioLoader.LoadByName("../escape", _directory));
    }

    [Theory]
    [InlineData("absent", ScenarioLoadErrorCodes.NotFound)]
    [InlineData("../siege", ScenarioLoadErrorCodes.InvalidPath)]
    [InlineData("", ScenarioLoadErrorCodes.InvalidPath)]
    [InlineData("invalid", ScenarioLoadErrorCodes.InvalidContent)]
    public void TryLoadByName_ReportsWhyNoScenarioCameBack(string name, string code)
    {
        // Written in every case, so only the "invalid" name has a file; its empty waves list is
        // what fails validation.
        Write("invalid", """{ "id": "x", "waves": [] }""");

        var result = ScenarioLoader.TryLoadByName(name, _directory);

        Assert.Null(result.Scenario);
        Assert.Equal(code, result.ErrorCode);
        // Every failure must carry non-empty recovery text and technical detail, whatever its
        // code.
        Assert.NotEmpty(result.RecoveryText);
        Assert.NotEmpty(result.TechnicalDetail);
    }

    [Fact]
    public void Catalog_KeepsValidEntriesBesideTheIssuesOfInvalidFiles()
    {
        var validPath = Write("siege", Valid);
        // This file has only an id, which is not enough to pass validation.
        var invalidPath = Write("alpha", """{ "id": "a" }""");

        var catalog = ScenarioLoader.Catalog(_directory);

        // ListAvailable names both files, the invalid one included, in sorted order, while Catalog
        // splits them into one entry and one issue.
        Assert.Equal(["alpha", "siege"], ScenarioLoader.ListAvailable(_directory));
        var entry = Assert.Single(catalog.Entries);
        Assert.Equal(("siege", validPath, "siege-up-1"), (entry.Name, entry.Path, entry.Scenario.Id));
        var issue = Assert.Single(catalog.Issues);
        Assert.Equal(("alpha", invalidPath, ScenarioLoadErrorCodes.InvalidContent), (issue.Name, issue.Path, issue.ErrorCode));
    }

    [Fact]
    public void Catalog_OfAMissingFolderIsOneUnavailableIssue()
    {
        var missing = Path.Combine(_directory, "nowhere");

        // A missing folder does not throw: Catalog reports a single CatalogUnavailable issue and
        // ListAvailable returns nothing.
        var catalog = ScenarioLoader.Catalog(missing);

        Assert.False(catalog.HasEntries);
        Assert.Empty(ScenarioLoader.ListAvailable(missing));
        Assert.Equal(ScenarioLoadErrorCodes.CatalogUnavailable, Assert.Single(catalog.Issues).ErrorCode);
    }
}
