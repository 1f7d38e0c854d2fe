/*
 * Immutable event data with a command count and current and total byte counts, all set once in the
 * constructor.
 */
using System;

public class DrawCommandDecodeProgressEventArgs : EventArgs
{
    public readonly int Current;
    public readonly long CurrentBytes, AllBytes;
    public DrawCommandDecodeProgressEventArgs(int theCommands, long theCurrent,long theAll)
    {
        // Current takes the command count, not a byte figure.
        Current=theCommands;
        CurrentBytes = theCurrent;
        AllBytes = theAll;
    }
}
