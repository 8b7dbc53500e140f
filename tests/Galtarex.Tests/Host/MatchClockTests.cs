using Galtarex.Match;

namespace Galtarex.Tests.Host;

public class MatchClockTests
{
    [Fact]
    public void The_clock_carries_part_ticks_and_drops_what_a_late_pass_cannot_catch_up()
    {
        var clock = new MatchClock(50);
        Assert.Equal(0, clock.Advance(0.015f));
        Assert.Equal(1, clock.Advance(0.015f));
        // Two seconds late: a pass runs a bounded burst and counts the rest as dropped.
        var ran = clock.Advance(2f);
        Assert.True(ran < 100);
        Assert.Equal(100 - ran, clock.TicksDropped);

        Assert.Equal(25, MatchClock.SecondsToTicks(0.5f, 50));
        Assert.Equal(1, MatchClock.SecondsToTicks(0.001f, 50));
        Assert.Equal(0, MatchClock.SecondsToTicks(-1f, 50));
    }
}
