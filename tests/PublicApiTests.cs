/*
 * Tests HostedAssetRequestGate, HostedAssetStreamDeadline and DRABETROVolumeChangeCounter
 * directly, without a window, using short timeouts and spin waits on their public counters.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class PublicApiTests
{
    [Fact]
    public void GateAdmitsParallelThenQueuedReadsAndNothingPastThem()
    {
        // As the asserts show, two callers are admitted at once and one more may wait, so
        // CurrentAdmitted reaches 3 and a fourth is refused at once.
        var gate = new HostedAssetRequestGate(2, 1);
        IDisposable first = gate.TryEnter(0), second = gate.TryEnter(0);
        Assert.NotNull(first);
        Assert.NotNull(second);
        Assert.Null(gate.TryEnter(0));
        Assert.Equal(2, gate.CurrentAdmitted);
        var queued = Task.Run(() => gate.TryEnter(10000));
        Assert.True(SpinWait.SpinUntil(() => gate.CurrentAdmitted == 3, 5000));
        Assert.Null(gate.TryEnter(10000));
        first.Dispose();
        Assert.NotNull(queued.Result);
        // Disposing the same handle a second time must not release another slot, so two stay
        // active.
        first.Dispose();
        Assert.Equal(2, gate.CurrentActive);
        Assert.Equal(2, gate.CurrentAdmitted);
    }

    [Fact]
    public void IdleDeadlineAbortsAndClosesTheStream()
    {
        var output = new MemoryStream();
        bool aborted = false;
        // The stream idles out after 50 ms, well before the 60 s limit, and the callback records
        // the abort.
        var deadline = new HostedAssetStreamDeadline(output, 50, 60000, () => aborted = true);
        Assert.True(SpinWait.SpinUntil(() => deadline.Expired, 5000));
        Assert.True(aborted);
        Assert.False(output.CanWrite);
        Assert.False(deadline.Complete());
    }

    [Fact]
    public void ProgressKeepsTheResponseAliveUntilItCompletes()
    {
        var output = new MemoryStream();
        // Progress every 100 ms keeps the 400 ms idle limit from firing, even though 800 ms pass
        // in total.
        var deadline = new HostedAssetStreamDeadline(output, 400, 60000);
        for (int i = 0; i < 8; i++)
        {
            Thread.Sleep(100);
            deadline.Progress();
        }
        Assert.True(deadline.Complete());
        Assert.False(deadline.Expired);
        Assert.True(output.CanWrite);
    }

    [Fact]
    public void VolumeChangeCounterCountsConcurrentNotifications()
    {
        ISDSVolumeChangeCallback counter = new DRABETROVolumeChangeCounter();
        // Each OnNotify must return 0, and all 1000 parallel calls must be counted, with none
        // lost.
        Parallel.For(0, 1000, i => Assert.Equal(0, counter.OnNotify(IntPtr.Zero)));
        Assert.Equal(1000, ((DRABETROVolumeChangeCounter)counter).ChangeCount);
    }
}
