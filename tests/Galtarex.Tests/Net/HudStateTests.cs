/*
 * Checks the challenger view of the HUD and class name resolution. HudVisibility.ForChallenger
 * clears the master's budget and cooldown figures and keeps only telegraphed traps, the filtered
 * state is sent through a JSON envelope and a FrameReader, and the source state is left unchanged.
 * ClassCatalog.Resolve maps a requested class onto the catalog's spelling or a fallback.
 */
using Galtarex.Net;

namespace Galtarex.Tests.Net;

public class HudStateTests
{
    [Fact]
    public void Challenger_hud_hides_the_masters_purse_and_hidden_traps()
    {
        var truth = new HudState
        {
            Tick = 120, LiveBudget = 40, LiveBudgetMax = 100, MaxLiveTraps = 4, PossessionCooldownTicks = 30,
            Traps = [new TrapView { Id = 1, Telegraph = true }, new TrapView { Id = 2, Telegraph = false }],
            PilotedSeats = [new PilotedSeatView { SeatId = 2, Name = "Ada" }],
        };
        // The filtered state is checked only after encoding, framing and decoding, so fields that
        // are hidden must also stay hidden on the wire.
        Assert.True(WireProtocol.TryEncodeJsonEnvelope(WireOpcode.HudState, HudVisibility.ForChallenger(truth), out var frame, out _));
        var reader = new global::TalvoVia.FrameReader();
        reader.Append(frame, frame.Length);
        reader.Next(out var decoded);
        Assert.True(WireProtocol.TryReadEnvelope(decoded, out var opcode, out var body));

        var seen = WireProtocol.ReadJson<HudState>(body)!;

        Assert.Equal(WireOpcode.HudState, opcode);
        // Tick passes through, while the budget, its maximum and the possession cooldown all read
        // 0; MaxLiveTraps is not checked here.
        Assert.Equal((120, 0, 0, 0), (seen.Tick, seen.LiveBudget, seen.LiveBudgetMax, seen.PossessionCooldownTicks));
        Assert.Equal(1, Assert.Single(seen.Traps!).Id);
        Assert.Equal("Ada", Assert.Single(seen.PilotedSeats!).Name);
        // The source still holds both traps, so ForChallenger builds a filtered copy rather than
        // editing its input.
        Assert.Equal(2, truth.Traps!.Count);
    }

    [Theory]
    [InlineData("LAUNCHER", "launcher")]
    [InlineData("", "brawler")]
    [InlineData(null, "brawler")]
    [InlineData("pirate", "brawler")]
    public void Class_resolves_to_the_catalogs_spelling_or_the_default_kit(string? requested, string expected)
    {
        // "LAUNCHER" resolves to the catalog's lowercase spelling; empty, null or unknown names
        // fall back to "brawler", the first catalog entry; an empty catalog gives an empty string
        // for every input.
        Assert.Equal(expected, ClassCatalog.Resolve(requested, ["brawler", "launcher"]));
        Assert.Equal(string.Empty, ClassCatalog.Resolve(requested, []));
    }
}
