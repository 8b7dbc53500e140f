/*
 * Checks that JoinGate.Evaluate compares a join request's wire version, role and optional class
 * against a server's advertised identity, and returns one issue code per failed check rather than
 * stopping at the first. The Request and Codes helpers build a request that fits the Open server
 * by default and reduce the verdict to its codes, so each case changes exactly one input.
 */
using Galtarex.Host.Serve;
using Galtarex.Net;

namespace Galtarex.Tests.Host;

public class JoinGateTests
{
    private static readonly ServerIdentity Open = new(2, "core", "scenario", 1,
        MasterSeatFree: true, MatchInProgress: false, OpenSeatsRemaining: 1, AvailableClasses: ["Mage", "Warrior"]);

    private static JoinRequest Request(string role, int wire = 2, string? classId = null) => new()
    {
        Role = role,
        Compat = new JoinCompat { WireVersion = wire, SimCoreToken = "core" },
        Loadout = classId is null ? null : new ChallengerLoadout { ClassId = classId },
    };

    private static IEnumerable<string> Codes(JoinRequest request, ServerIdentity server) =>
        JoinGate.Evaluate(request, server).Issues.Select(issue => issue.Code);

    [Fact]
    public void A_join_is_admitted_only_when_build_role_seat_match_state_and_class_all_fit()
    {
        Assert.Empty(Codes(Request("challenger", classId: "mage"), Open));
        Assert.Empty(Codes(Request("master"), Open));

        // Each single-fault case is compared as a whole sequence, so an extra code from any other
        // check would fail it.
        Assert.Equal([JoinIssueCodes.WireMismatch], Codes(Request("challenger", wire: 1), Open));
        Assert.Equal([JoinIssueCodes.UnknownRole], Codes(Request("spectator"), Open));
        Assert.Equal([JoinIssueCodes.SeatTaken], Codes(Request("master"), Open with { MasterSeatFree = false }));
        Assert.Equal([JoinIssueCodes.LobbyFull], Codes(Request("challenger"), Open with { OpenSeatsRemaining = 0 }));
        Assert.Equal([JoinIssueCodes.UnknownClass], Codes(Request("challenger", classId: "Bard"), Open));
        // Every problem is reported at once.
        Assert.Equal([JoinIssueCodes.WireMismatch, JoinIssueCodes.MatchStarted, JoinIssueCodes.LobbyFull],
            Codes(Request("challenger", wire: 1), Open with { MatchInProgress = true, OpenSeatsRemaining = 0 }));
    }
}
