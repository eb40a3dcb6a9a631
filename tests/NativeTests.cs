/*
 * Checks the timer-resolution, memory and gamma commands through T.Run on this Linux machine.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class NativeTests
{
    [Fact]
    public void TimerRequestIsRaisedToTheFinestThenReleased()
    {
        // Asking for 2500 is expected to give current 5000, equal to max, the finest value;
        // timer.get then reports the same state.
        const string set = "{\"min\":156250,\"max\":5000,\"current\":5000,\"active\":true,\"requested\":5000}";
        Assert.Equal(set, T.S(T.Run("timer.set", "{value:2500}")));
        Assert.Equal(set, T.S(T.Run("timer.get")));
        // Reset returns current to min and clears active, while requested still shows 5000.
        Assert.Equal("{\"min\":156250,\"max\":5000,\"current\":156250,\"active\":false,\"requested\":5000}", T.S(T.Run("timer.reset")));
    }

    [Fact]
    public void MemoryStatusIsThisMachines()
    {
        var m = T.D(T.Run("mem.status"));
        // The first /proc/meminfo line is MemTotal in kB, so times 1024 it must equal total in
        // bytes.
        long kb = long.Parse(File.ReadLines("/proc/meminfo").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal((ulong)kb * 1024, m["total"]);
        Assert.InRange((ulong)m["avail"], 1UL, (ulong)m["total"]);
        Assert.InRange((uint)m["load"], 0U, 100U);
    }

    [Fact]
    public void CleanEmptiesProcessesAndPurgesStandbyOnlyWhenAsked()
    {
        var without = T.D(T.Run("mem.clean", "{standby:false}"));
        Assert.Equal(false, without["standbyPurged"]);
        Assert.True((int)without["processes"] > 0);
        // Without arguments mem.clean purges standby too.
        Assert.Equal(true, T.D(T.Run("mem.clean"))["standbyPurged"]);
    }

    [Fact]
    public void GammaRampGoesToEachScreenThenResets()
    {
        // Two displays are expected, one per screen of the test setup.
        Assert.Equal("{\"displays\":2}", T.S(T.Run("gamma.set", "{brightness:70,contrast:40,gamma:1.2}")));
        Assert.Equal(true, T.Run("gamma.reset"));
    }
}
