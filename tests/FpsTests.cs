/*
 * Checks the fps capture commands through T.Run: each test starts a capture on its own pid,
 * appends timed presents to the feed file, waits for delivery, then reads fps.get, fps.mark or the
 * bench results, whose expected numbers follow from the gaps fed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Présentations d'un pid inventé, ajoutées au fichier que lit le stand-in advapi32 pendant la session.
public class FpsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty feed file and points
    /// STUB_PRESENT_FEED at it.
    /// </summary>
    readonly string feed = T.File("STUB_PRESENT_FEED", "");
    /// <summary>
    /// Stopping after each test keeps a capture from running into the next test's fps.start.
    /// </summary>
    public void Dispose() { T.Run("fps.stop"); }

    // "pid fournisseur id décalage-ms;…" (D = DXGI, 9 = D3D9), horodatés à maintenant + décalage ;
    // le stand-in livre toutes les 0,1 s.
    void Feed(string presents)
    {
        // Offsets become Stopwatch ticks, ms × Frequency / 1000, added to the current timestamp,
        // so -1500 places a present 1.5 s in the past.
        long now = Stopwatch.GetTimestamp();
        File.AppendAllLines(feed, presents.Split(';').Select(p => p.Trim().Split(' ')).Select(p => p[0] + " "
            + (p[1] == "D" ? "CA11C036-0102-4A2D-A6AD-F03CFED5D3C9" : "783ACA0A-790E-4D7F-8451-AA850511C6B9") + " " + p[2]
            + " " + (now + (long)(double.Parse(p[3]) * Stopwatch.Frequency / 1000))));
        // Waiting 300 ms spans several 0.1 s delivery rounds, so the presents are seen before the
        // next assertion.
        Thread.Sleep(300);
    }

    // Présentations DXGI du pid séparées par ces écarts (ms), la dernière à `end` ms de maintenant.
    static string Gaps(int pid, double end, params double[] gaps)
    {
        // Gaps(4243, 0, 10, 20, 30) starts at -60 and gives presents at -60, -50, -30 and 0.
        double t = end - gaps.Sum();
        return pid + " D 42 " + t + string.Concat(gaps.Select(g => ";" + pid + " D 42 " + (t += g)));
    }

    static string Get(int points) { return T.S(T.Run("fps.get", "{points:" + points + "}")); }

    [Fact]
    public void GetGivesFpsFrametimeLowAndGraphOfTheProcess()
    {
        Assert.Equal(true, T.Run("fps.start", "{pid:4242}"));
        Feed(Gaps(4242, 0, Enumerable.Repeat(10.0, 30).ToArray()));
        // Thirty 10 ms gaps give 31 presents within the last second, hence fps 31, frametime 10
        // and low1 100; Get(3) keeps three graph points.
        Assert.StartsWith("{\"active\":true,\"pid\":4242,\"api\":\"DirectX 10-12\",\"fps\":31,\"low1\":100,\"frametime\":10,\"graph\":[10,10,10],", Get(3));
    }

    [Fact]
    public void MarkSummarisesTheZoneAndResetsOnlyWhenAsked()
    {
        T.Run("fps.start", "{pid:4243}");
        Feed(Gaps(4243, 0, 10, 20, 30));
        // Frametimes 10, 20 and 30 average 20 ms, so avg is 50 fps; the worst, 30 ms, gives low1
        // and low01 of 33.3 and a P99 of 30.
        const string zone = "{\"frames\":3,\"avg\":50,\"low1\":33.3,\"low01\":33.3,\"frametimeAvg\":20,\"frametimeP99\":30,\"stutters\":0,";
        Assert.StartsWith(zone, T.S(T.Run("fps.mark", "{reset:false}")));
        Assert.StartsWith(zone, T.S(T.Run("fps.mark")));
        Assert.StartsWith("{\"frames\":0,\"avg\":null,\"low1\":null,\"low01\":null,\"seconds\":", T.S(T.Run("fps.mark")));
    }

    [Fact]
    public void BenchGivesSummaryAndWorstFrametimeCurve()
    {
        T.Run("fps.start", "{pid:4244}");
        // The 1420 ms gap up to the first bench present is left out, so the curve is 20, 25, 10
        // and avg is 3000 / 55 = 54.5.
        Feed(Gaps(4244, -1500, 10));
        Assert.Equal(true, T.Run("fps.benchStart"));
        Feed("4244 D 42 -80;4244 D 42 -60;4244 D 42 -35;4244 D 42 -25");
        var r = T.D(T.Run("fps.benchStop"));
        Assert.Equal("[20,25,10]", T.S(r["curve"]));
        Assert.Equal("3 54.5 DirectX 10-12", r["frames"] + " " + r["avg"] + " " + r["api"]);
    }

    [Fact]
    public void StopEndsTheCaptureAndARestartCapturesAgain()
    {
        T.Run("fps.start", "{pid:4245}");
        Feed(Gaps(4245, -1500, 10));
        Assert.Equal(true, T.Run("fps.stop"));
        Assert.StartsWith("{\"active\":false,\"pid\":0,", Get(3));
        T.Run("fps.start", "{pid:4245}");
        Feed(Gaps(4245, 0, 10, 10));
        Assert.StartsWith("{\"active\":true,\"pid\":4245,\"api\":\"DirectX 10-12\",\"fps\":3,", Get(3));
    }

    [Fact]
    public void LongGapsOtherProcessesAndTheOtherApiAreLeftOut()
    {
        T.Run("fps.start", "{pid:4246}");
        // Presents fall at -4018, -4008, -3008 and -2009. The expected graph keeps 10 and 999 but
        // drops the 1000 and 1969 ms gaps. From the second feed only -40, -30 and -20 count,
        // leaving out the D3D9 line, id 43 and pid 4247.
        Feed(Gaps(4246, -2009, 10, 1000, 999));
        Feed("4246 D 42 -40;4246 9 1 -35;4246 D 55 -30;4246 D 43 -25;4247 D 42 -22;4246 D 42 -20");
        Assert.StartsWith("{\"active\":true,\"pid\":4246,\"api\":\"DirectX 10-12\",\"fps\":3,\"low1\":1,\"frametime\":10,\"graph\":[10,999,10,10],", Get(9));
    }

    [Fact]
    public void StutterIsTwiceTheMedianAndOverTwelveMs()
    {
        T.Run("fps.start", "{pid:4248}");
        // The median is 8, and 17 exceeds both 16 and 12, so there is one stutter; 14 does not.
        // After the reset, the median is 4 and 10 exceeds 8 but not 12, so there are none.
        Feed(Gaps(4248, -1500, 8, 8, 8, 8, 8, 17, 14));
        Assert.Equal(1, T.D(T.Run("fps.mark"))["stutters"]);
        Feed(Gaps(4248, 0, 4, 4, 4, 4, 4, 10));
        Assert.Equal(0, T.D(T.Run("fps.mark"))["stutters"]);
    }

    [Fact]
    public void StaleAfterOneAndAHalfSecondsWithoutPresent()
    {
        T.Run("fps.start", "{pid:4249}");
        Feed(Gaps(4249, -1600, 10, 10));
        // The last present is 1.6 s old, so fps, low1 and frametime turn null while the graph
        // keeps both gaps.
        Assert.StartsWith("{\"active\":true,\"pid\":4249,\"api\":\"DirectX 10-12\",\"fps\":null,\"low1\":null,\"frametime\":null,\"graph\":[10,10],", Get(3));
    }

    [Fact]
    public void NewPidResetsStatisticsButNotTheBench()
    {
        T.Run("fps.start", "{pid:4250}");
        T.Run("fps.benchStart");
        Feed(Gaps(4250, 0, 10, 10));
        T.Run("fps.start", "{pid:4251}");
        Feed("4251 9 1 -20;4251 9 1 -10;4251 9 1 0");
        Assert.StartsWith("{\"active\":true,\"pid\":4251,\"api\":\"DirectX 9\",\"fps\":3,\"low1\":100,\"frametime\":10,\"graph\":[10,10],", Get(3));
        Assert.Equal(2, T.D(T.Run("fps.mark"))["frames"]);
        // Statistics restart with pid 4251, whose three D3D9 presents give 2 frametimes, while the
        // bench keeps 2 + 2 = 4 across both pids.
        Assert.Equal(4, T.D(T.Run("fps.benchStop"))["frames"]);
    }
}
