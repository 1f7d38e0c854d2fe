/*
 * Wraps an event so late subscribers are not missed: once Initialize has run, a handler added with
 * + is also called immediately; Invoke only calls current handlers and sets no flag.
 */
using System;

public class StickyAction
{
    private bool _isInitialized = false;
    private event Action _handlers;

    public static StickyAction operator +(StickyAction sticky, Action handler)
    {
        sticky._handlers += handler;
        if (sticky._isInitialized)
            handler();
        return sticky;
    }

    public static StickyAction operator -(StickyAction sticky, Action handler)
    {
        sticky._handlers -= handler;
        return sticky;
    }

    public void Initialize()
    {
        _isInitialized = true;
        _handlers?.Invoke();
    }

    public void Invoke()
    {
        _handlers?.Invoke();
    }
}
