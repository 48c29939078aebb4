/*
 * Runs delayed actions on the main thread against Unity's real-time clock, using disposal of the
 * returned handle as cancellation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// Main-thread timers driven by <see cref="PushPump"/>. At most one due
    /// action runs per tick; a disposed timer is dropped without running.
    /// </summary>
    internal sealed class FrameScheduler : IPushScheduler
    {
        /// <summary>
        /// Disposing only clears Action; the entry stays in the list until Tick sweeps it out.
        /// </summary>
        sealed class Entry : IDisposable
        {
            public float Due;
            public Action Action;
            public void Dispose() => Action = null;
        }

        readonly List<Entry> _entries = new();

        public IDisposable After(float seconds, Action action)
        {
            var entry = new Entry { Due = Time.realtimeSinceStartup + Mathf.Max(0f, seconds), Action = action };
            _entries.Add(entry);
            return entry;
        }

        public void Tick(float now)
        {
            if (_entries.Count == 0) return;
            // Walking backwards keeps RemoveAt from shifting entries still to visit, and checks
            // the newest entries first.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];
                if (entry.Action == null)
                {
                    _entries.RemoveAt(i);
                    continue;
                }
                if (entry.Due > now) continue;
                _entries.RemoveAt(i);
                Action action = entry.Action;
                // Cleared before the call, so a Dispose on this handle from inside the action has
                // no effect.
                entry.Action = null;
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
                // With two timers due at once, the later-added one runs now and the other on the
                // next tick.
                return;
            }
        }
    }
}
