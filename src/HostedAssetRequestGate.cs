using System;
using System.IO;
using System.Threading;

// Cooperative admission token for the in-app asset reads. A caller may
// actively read up to maximumParallel assets so an unrelated payload does not
// wait for a slow one, and up to maximumQueued later reads may wait before
// their own bounded attempt. This is not an execution sandbox: an admitted
// read must still own, close, and bound its own file I/O so a stalled read
// cannot retain an actively reading thread.
public sealed class HostedAssetRequestGate
{
    private readonly SemaphoreSlim admitted;
    private readonly SemaphoreSlim active;
    private int admittedCount;
    private int activeCount;

    public int MaximumParallel { get; private set; }
    public int MaximumAdmitted { get; private set; }
    public int CurrentActive { get { return Volatile.Read(ref activeCount); } }
    public int CurrentAdmitted { get { return Volatile.Read(ref admittedCount); } }

    public HostedAssetRequestGate(int maximumParallel, int maximumQueued)
    {
        // The last test keeps the sum from overflowing int. For example, 4 parallel and 6 queued
        // give MaximumAdmitted 10.
        if (maximumParallel <= 0 ||
            maximumQueued < 0 ||
            maximumQueued > int.MaxValue - maximumParallel)
        {
            throw new ArgumentOutOfRangeException();
        }
        MaximumParallel = maximumParallel;
        MaximumAdmitted = maximumParallel + maximumQueued;
        active = new SemaphoreSlim(maximumParallel, maximumParallel);
        admitted = new SemaphoreSlim(MaximumAdmitted, MaximumAdmitted);
    }

    public IDisposable TryEnter(int waitMilliseconds)
    {
        if (waitMilliseconds < 0)
        {
            throw new ArgumentOutOfRangeException("waitMilliseconds");
        }
        // Wait(0) never blocks, so once maximumParallel + maximumQueued callers are inside, each
        // further caller gets null at once instead of joining an unbounded line.
        if (!admitted.Wait(0))
        {
            return null;
        }
        Interlocked.Increment(ref admittedCount);
        bool acquiredActive = false;
        try
        {
            acquiredActive = active.Wait(waitMilliseconds);
            if (acquiredActive)
            {
                Interlocked.Increment(ref activeCount);
            }
            return acquiredActive ? new Lease(this) : null;
        }
        finally
        {
            // This also covers an exception from Wait, so an admission slot is never kept by a
            // caller that holds no active slot.
            if (!acquiredActive)
            {
                Interlocked.Decrement(ref admittedCount);
                admitted.Release();
            }
        }
    }

    private void Exit()
    {
        // The counters drop before the semaphores are released. A newly admitted caller's
        // increment therefore cannot briefly push the counters above the configured maximums.
        Interlocked.Decrement(ref activeCount);
        Interlocked.Decrement(ref admittedCount);
        active.Release();
        admitted.Release();
    }

    private sealed class Lease : IDisposable
    {
        private HostedAssetRequestGate owner;

        internal Lease(HostedAssetRequestGate owner)
        {
            this.owner = owner;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent. Only the first Dispose on a lease releases its
            // slots, so a double dispose cannot push either semaphore past its maximum.
            HostedAssetRequestGate previous =
                Interlocked.Exchange(ref owner, null);
            if (previous != null)
            {
                previous.Exit();
            }
        }
    }
}

// Bounds a hosted-asset response that has already begun. The limiter admits new
// responses, but an accepted response could otherwise keep its asset stream
// open indefinitely. Completion and expiry race only unambiguously: exactly one
// side wins. If expiry wins, its timer callback performs cancellation and
// stream close before returning, and the owner still checks Expired to report
// an incomplete asset.
public sealed class HostedAssetStreamDeadline : IDisposable
{
    private readonly Stream output;
    private readonly int idleMilliseconds;
    private readonly Action abort;
    private readonly object stateGate = new object();
    private Timer idleTimer;
    private Timer totalTimer;
    private bool disposed;
    private bool expired;

    public bool Expired
    {
        get { lock (stateGate) { return expired; } }
    }

    public HostedAssetStreamDeadline(
        Stream output,
        int idleMilliseconds,
        int totalMilliseconds)
        : this(output, idleMilliseconds, totalMilliseconds, null)
    {
    }

    public HostedAssetStreamDeadline(
        Stream output,
        int idleMilliseconds,
        int totalMilliseconds,
        Action abort)
    {
        if (output == null) throw new ArgumentNullException("output");
        if (idleMilliseconds <= 0)
            throw new ArgumentOutOfRangeException("idleMilliseconds");
        if (totalMilliseconds <= 0)
            throw new ArgumentOutOfRangeException("totalMilliseconds");
        this.output = output;
        this.idleMilliseconds = idleMilliseconds;
        this.abort = abort;
        idleTimer = new Timer(Expire, null, idleMilliseconds, Timeout.Infinite);
        totalTimer = new Timer(Expire, null, totalMilliseconds, Timeout.Infinite);
    }

    // Call after a successful write to extend the idle deadline. It does not
    // extend the total deadline or resurrect a response that already expired.
    public void Progress()
    {
        lock (stateGate)
        {
            if (!disposed && !expired)
            {
                // This runs under the lock because Complete nulls the timers. Checking disposed
                // first keeps Change off a disposed timer.
                idleTimer.Change(idleMilliseconds, Timeout.Infinite);
            }
        }
    }

    private void Expire(object ignored)
    {
        lock (stateGate)
        {
            // Both timers call this method. Whichever fires first, or Complete, claims the
            // response, and every later caller returns here.
            if (disposed || expired) return;
            expired = true;
        }
        // Abort before closing the owner stream. Only expected teardown
        // failures are contained so the timer callback thread stays alive,
        // and the close below remains a best-effort fallback.
        if (abort != null)
        {
            try { abort(); } catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
        try
        {
            output.Close();
        }
        catch (IOException)
        {
            // A slow or already-failed peer is precisely the case being fenced;
            // never let teardown failure unwind the timer's thread.
        }
        catch (ObjectDisposedException)
        {
            // The stream may already be closed by the owner.
        }
        catch (InvalidOperationException)
        {
            // The underlying response object was already consumed.
        }
    }

    // Returns true only when the deadline did not claim the response first.
    public bool Complete()
    {
        Timer idle;
        Timer total;
        lock (stateGate)
        {
            // A repeated Complete or Dispose reports the same result as the first call and does
            // not dispose the timers again.
            if (disposed) return !expired;
            disposed = true;
            idle = idleTimer;
            total = totalTimer;
            idleTimer = null;
            totalTimer = null;
        }
        // These are disposed outside the lock. An Expire callback that already passed its check
        // may still be closing the stream, and that case shows up in the Expired read below.
        idle.Dispose();
        total.Dispose();
        // Expire sets expired inside the same lock before it does any teardown. So if expiry won
        // the race, this returns false even while the stream is still being closed.
        return !Expired;
    }

    public void Dispose()
    {
        Complete();
    }
}
