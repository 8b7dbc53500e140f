/*
 * Checks text parsing of room seat plans and the normalizing of seat identities and display names.
 * RoomSeatPlan.TryParse either returns a plan whose ToString prints canonical text, or returns a
 * null plan and an error message. SeatIdentity keeps a user id only for the "user" kind with a
 * non-blank id and treats every other case as a guest.
 */
using Galtarex.Net;

namespace Galtarex.Tests.Net;

public class SeatRulesTests
{
    [Fact]
    public void Seat_plan_parses_and_prints_back()
    {
        // Entries are trimmed and "OPEN" is matched without regard to case; an empty class field
        // between colons is allowed, and printing gives lowercase text with no spaces.
        Assert.True(RoomSeatPlan.TryParse("bot:launcher:hard, OPEN ,bot::easy", out var plan, out _));
        Assert.Equal((1, 2), (plan.OpenSeatCount, plan.BotSeatCount));
        Assert.Equal("bot:launcher:hard,open,bot::easy", plan.ToString());
    }

    /// <summary>
    /// Cases in order: empty text, an empty entry, a class on an open seat, a bot with an extra
    /// field, an unknown difficulty, an unknown seat kind, and a five-entry plan.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("open,,open")]
    [InlineData("open:launcher")]
    [InlineData("bot:a:hard:x")]
    [InlineData("bot:launcher:impossible")]
    [InlineData("seat")]
    [InlineData("open,open,open,open,bot")]
    public void Seat_plan_refuses_malformed_text(string text)
    {
        // On failure the plan is null and the error explains why, so callers need not check both.
        Assert.False(RoomSeatPlan.TryParse(text, out var plan, out var error));
        Assert.Null(plan);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void Seat_identity_keeps_ids_only_on_id_bearing_kinds()
    {
        // The kind is trimmed and lowercased and the id trimmed; a blank id, the guest kind or an
        // unknown kind each give a guest with no id.
        Assert.Equal(new NormalizedIdentity("user", "vex_1"),
            SeatIdentity.Normalize(new JoinRequest { IdentityKind = " USER ", TalnodorUserId = " vex_1 " }));
        Assert.Equal(new NormalizedIdentity("guest"),
            SeatIdentity.Normalize(new JoinRequest { IdentityKind = "guest", TalnodorUserId = "vex_1" }));
        Assert.Equal(new NormalizedIdentity("guest"),
            SeatIdentity.Normalize(new JoinRequest { IdentityKind = "user", TalnodorUserId = "   " }));
        Assert.Equal(new NormalizedIdentity("guest"),
            SeatIdentity.Normalize(new JoinRequest { IdentityKind = "pirate", TalnodorUserId = "vex_1" }));
        Assert.Equal("Challenger", SeatIdentity.NormalizeDisplayName("   ", "Challenger"));
        // Forty characters are cut to MaxDisplayNameLength, and a blank name takes the supplied
        // fallback.
        Assert.Equal(SeatIdentity.MaxDisplayNameLength, SeatIdentity.NormalizeDisplayName(new string('n', 40), "x").Length);
    }
}
