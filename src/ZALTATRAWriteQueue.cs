using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

// Unbounded MPSC queue between the main thread and a TCP write thread, wrapped in a Monitor for blocking wait.
public sealed class ZALTATRAWriteQueue
{
  /// <summary>
  /// Closed wins over pending data, since Close clears the queue; Timeout only occurs when a finite
  /// timeout has elapsed with nothing queued.
  /// </summary>
  public enum TakeResult { Data, Timeout, Closed }

  private readonly Queue<ZALTATRATransmissionProtocol.DataPackage> itsPackages = new Queue<ZALTATRATransmissionProtocol.DataPackage>();
  private bool itsClosed;

  public int Count
  {
    get
    {
      lock (itsPackages)
        return itsPackages.Count;
    }
  }

  public void Enqueue (ZALTATRATransmissionProtocol.DataPackage thePackage)
  {
    lock (itsPackages)
    {
      // Packages enqueued after Close are dropped silently, so producers need no check of their
      // own.
      if (itsClosed)
        return;
      itsPackages.Enqueue(thePackage);
      // A single Pulse is enough for the one consumer thread; Close uses PulseAll so every waiter
      // sees the closed flag.
      Monitor.Pulse(itsPackages);
    }
  }

  // Dequeues one package, blocking up to theTimeoutMs milliseconds for one to become available (-1 = forever).
  // Wake events: new package, Close.
  public TakeResult Take (int theTimeoutMs, out ZALTATRATransmissionProtocol.DataPackage thePackage)
  {
    thePackage = default;
    Stopwatch aTimer = theTimeoutMs == -1 ? null : Stopwatch.StartNew();
    lock (itsPackages)
    {
      // Loops because Wait can return without a package; each pass re-checks state and the
      // remaining time.
      while (true)
      {
        if (itsClosed)
          return TakeResult.Closed;
        if (itsPackages.Count > 0)
        {
          thePackage = itsPackages.Dequeue();
          return TakeResult.Data;
        }
        if (aTimer == null)
          Monitor.Wait(itsPackages);
        else
        {
          // Remaining time is recomputed from the stopwatch, so repeated wakeups never extend the
          // total wait past theTimeoutMs.
          long aRemaining = theTimeoutMs - aTimer.ElapsedMilliseconds;
          if (aRemaining <= 0)
            return TakeResult.Timeout;
          Monitor.Wait(itsPackages, (int) aRemaining);
        }
      }
    }
  }

  // Unblocks the waiting TCP write thread and discards pending packages. Re-open with a new instance.
  public void Close ()
  {
    lock (itsPackages)
    {
      itsClosed = true;
      itsPackages.Clear();
      Monitor.PulseAll(itsPackages);
    }
  }
}
