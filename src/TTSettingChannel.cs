/*
 * Sends setting-change notifications to handlers, each filtered by a mask of setting values split
 * across two ulongs. A handler can match all settings, only the listed ones, or all but the listed
 * ones. Fire calls matching handlers in subscription order. An Unsubscribe made during a Fire is
 * queued until the outermost Fire ends. Purge drops handlers whose target is a destroyed Unity
 * object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class TTSettingChannel
{
    /// <summary>
    /// With IsOnly true, a setting matches when its bit is set; with it false, when its bit is
    /// clear, so an empty mask matches every setting.
    /// </summary>
    private struct Entry
    {
        public Action<TTSetting> Handler;
        public bool IsOnly;
        public ulong MaskLo;
        public ulong MaskHi;
    }

    private readonly List<Entry> _entries = new List<Entry>();
    private readonly List<Action<TTSetting>> _pendingRemovals = new List<Action<TTSetting>>();
    private int _fireDepth;

    private static void SetBit(ref ulong lo, ref ulong hi, TTSetting setting)
    {
        // Values 0–63 use lo and 64 upward use hi; setting 70 sets bit 6 of hi.
        int i = (int)setting;
        if (i < 64)
            lo |= (1UL << i);
        else
            hi |= (1UL << (i - 64));
    }

    private static bool HasBit(ulong lo, ulong hi, TTSetting setting)
    {
        int i = (int)setting;
        return i < 64 ? (lo & (1UL << i)) != 0 : (hi & (1UL << (i - 64))) != 0;
    }

    public void Subscribe(Action<TTSetting> handler)
    {
        if (handler == null)
            return;

        _entries.Add(new Entry
        {
            Handler = handler,
            IsOnly = false,
            MaskLo = 0,
            MaskHi = 0
        });
    }

    /// <summary>
    /// A null or empty list leaves the mask at zero, so this handler is never called.
    /// </summary>
    public void Subscribe(Action<TTSetting> handler, params TTSetting[] only)
    {
        if (handler == null)
            return;

        ulong lo = 0, hi = 0;
        if (only != null)
        {
            for (int i = 0; i < only.Length; i++)
                SetBit(ref lo, ref hi, only[i]);
        }

        _entries.Add(new Entry
        {
            Handler = handler,
            IsOnly = true,
            MaskLo = lo,
            MaskHi = hi
        });
    }

    public void SubscribeExcept(Action<TTSetting> handler, params TTSetting[] except)
    {
        if (handler == null)
            return;

        ulong lo = 0, hi = 0;
        if (except != null)
        {
            for (int i = 0; i < except.Length; i++)
                SetBit(ref lo, ref hi, except[i]);
        }

        _entries.Add(new Entry
        {
            Handler = handler,
            IsOnly = false,
            MaskLo = lo,
            MaskHi = hi
        });
    }

    public void Unsubscribe(Action<TTSetting> handler)
    {
        if (handler == null)
            return;

        // Defer if mid-fire to avoid List mutation exceptions.
        if (_fireDepth > 0)
        {
            // A queued handler still receives the rest of the current Fire if it matches.
            _pendingRemovals.Add(handler);
            return;
        }

        RemoveHandler(handler);
    }

    private void RemoveHandler(Action<TTSetting> handler)
    {
        // Walks backward so RemoveAt does not skip entries, and removes every equal delegate, so a
        // handler subscribed twice is dropped entirely.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            if (_entries[i].Handler == handler)
                _entries.RemoveAt(i);
        }
    }

    internal void Fire(TTSetting setting)
    {
        _fireDepth++;
        try
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                bool include = e.IsOnly
                    ? HasBit(e.MaskLo, e.MaskHi, setting)
                    : !HasBit(e.MaskLo, e.MaskHi, setting);

                if (!include)
                    continue;

                if (e.Handler == null)
                    continue;

                e.Handler(setting);
            }
        }
        finally
        {
            // Running in finally keeps the depth balanced even when a handler throws.
            _fireDepth--;

            if (_fireDepth == 0 && _pendingRemovals.Count > 0)
            {
                for (int i = 0; i < _pendingRemovals.Count; i++)
                    RemoveHandler(_pendingRemovals[i]);
                _pendingRemovals.Clear();
            }
        }
    }

    internal void Purge()
    {
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            Action<TTSetting> h = _entries[i].Handler;
            if (h == null)
                continue;

            // A destroyed Unity object is non-null by reference but false under Unity's bool
            // conversion; static or non-Unity targets cast to null and are kept.
            UnityEngine.Object o = h.Target as UnityEngine.Object;
            if (!ReferenceEquals(o, null) && !o)
                _entries.RemoveAt(i);
        }
    }
}
