using System.Threading;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Counts evidence that this instance is actually doing things: tag network messages.
/// </summary>
public static class TTActivitySignals
{
    /// <summary>
    /// Only ever changed through Interlocked, so concurrent callers never lose a count; wraps to
    /// negative after int.MaxValue messages.
    /// </summary>
    static int sNetworkMessages;

    /// <summary>Tag messages handled since launch.</summary>
    public static int NetworkMessages => Volatile.Read( ref sNetworkMessages );

    /// <summary>Count one received tag message. Safe from any thread.</summary>
    public static void NoteNetworkMessage( short theType )
    {
        // Ping (68) and PingResponse (69) are keep-alive housekeeping, not program work: counting them
        // would make idle instances look active to their own watchdogs.
        if ( theType == 68 || theType == 69 )
            return;
        // Atomic increment: the note can arrive from network threads while the main thread reads.
        Interlocked.Increment( ref sNetworkMessages );
    }
}
