using System.Diagnostics;
using System.Threading;
using Xunit;

namespace NorleTec.Tests;

// One class, so no two cases race for the one named mutex. Each owner and each Claim runs on a
// thread of its own, so whatever it holds is abandoned when that thread ends and no case leaves
// the mutex owned by a thread another case runs on.
public class SingleInstanceTests
{
    /// <summary>Takes the mutex on its own thread, which ends without releasing it once release is set.</summary>
    private static void TakeMutexUntil(ManualResetEventSlim release)
    {
        using var taken = new ManualResetEventSlim();
        new Thread(() =>
        {
            var mutex = new Mutex(false, "Local\\NorleTec.SingleInstance");
            try { mutex.WaitOne(); } catch (AbandonedMutexException) { }    // left by an earlier case
            taken.Set();
            release.Wait();
        }).Start();
        taken.Wait();
    }

    private static (bool Runs, long Ms) Claim()
    {
        var result = (Runs: false, Ms: 0L);
        var thread = new Thread(() =>
        {
            var sw = Stopwatch.StartNew();
            result = (SingleInstance.Claim(), sw.ElapsedMilliseconds);
        });
        thread.Start();
        thread.Join();
        return result;
    }

    [Fact]
    public void RunsOnceTheBudgetIsSpentWhenTheOwnerShowsNoWindow()
    {
        using var release = new ManualResetEventSlim();
        TakeMutexUntil(release);
        var (runs, ms) = Claim();
        release.Set();

        Assert.True(runs);
        Assert.True(ms >= 5000, $"gave up after {ms} ms");
    }

    [Fact]
    public void RunsAtOnceWhenTheOwnerDiesWhileItPolls()
    {
        using var release = new ManualResetEventSlim();
        TakeMutexUntil(release);
        using var timer = new Timer(_ => release.Set(), null, 300, Timeout.Infinite);
        var (runs, ms) = Claim();

        Assert.True(runs);
        Assert.True(ms < 5000, $"waited {ms} ms");
    }
}
