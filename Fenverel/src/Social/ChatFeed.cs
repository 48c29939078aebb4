/*
 * Holds a list of chat messages sorted by creation time and capped at a fixed size, with an id set
 * that always mirrors the list so membership checks are cheap. Adopt is the only way rows enter:
 * it filters out known ids, splices the rest at the end its flag names, re-sorts and trims the far
 * end. Remove drops a single row by id. Reconcile uses Remove and Adopt to fold a newest page in,
 * choosing between clearing the window, rebuilding it, or splicing the page in and dropping rows
 * the page shows were deleted.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Social
{
    /// <summary>
    /// The Majlis message window. It is pure and platform-free, so its behaviour (bounded
    /// memory, idempotent adoption, order across both ends, gap handling) can be driven
    /// without the device, the network, or a clock.
    ///
    /// It holds the oldest..newest run of messages the client has seen. It has three jobs:
    ///
    ///   1. BOUNDED. The window keeps at most <c>keep</c> messages and discards from the
    ///      end behind the reader.
    ///
    ///   2. IDEMPOTENT ADOPTION. A page and a socket message can both carry the same
    ///      message. Adopting an id twice is a no-op, not a duplicated bubble.
    ///
    ///   3. GAP HANDLING. A full newest page whose oldest message is newer than everything
    ///      held means rows were missed in between (<see cref="Reconcile"/>).
    /// </summary>
    public sealed class ChatFeed
    {
        private readonly int _keep;
        private readonly List<ChatMessage> _lines = new();
        /// <summary>
        /// Always holds exactly the ids in _lines; every path that adds or drops a row updates
        /// both, and Adopt relies on Add returning false to skip duplicates.
        /// </summary>
        private readonly HashSet<string> _ids = new();

        /// <summary>
        /// A keep below 1 is raised to 1, so a window that has adopted anything always keeps at
        /// least one row.
        /// </summary>
        public ChatFeed(int keep) => _keep = keep < 1 ? 1 : keep;

        /// <summary>Oldest first, newest last, ordered by creation time.</summary>
        public IReadOnlyList<ChatMessage> Lines => _lines;

        public int Count => _lines.Count;
        public ChatMessage Oldest => _lines.Count > 0 ? _lines[0] : null;
        public ChatMessage Newest => _lines.Count > 0 ? _lines[_lines.Count - 1] : null;
        /// <summary>
        /// A null id returns false without touching the set.
        /// </summary>
        public bool Contains(string id) => id != null && _ids.Contains(id);

        /// <summary>
        /// Empties the list and the id set together, so any message seen before can be adopted
        /// again afterwards.
        /// </summary>
        public void Clear()
        {
            _lines.Clear();
            _ids.Clear();
        }

        /// <summary>
        /// Fold a run of messages in — a page, a POST echo, or a socket arrival — and return
        /// exactly the ones that were not already here.
        ///
        /// <paramref name="older"/> says from which end a walking reader brought them: memory
        /// is discarded from the OTHER end, so the window keeps what the reader is looking at,
        /// however far back they scroll.
        ///
        /// The incoming run is placed at its end and the whole window is re-sorted by
        /// creation time.
        /// </summary>
        public List<ChatMessage> Adopt(IEnumerable<ChatMessage> incoming, bool older)
        {
            var added = new List<ChatMessage>();
            if (incoming == null)
                return added;

            foreach (var message in incoming)
            {
                // Add both tests and records the id, so a second copy of an id within the same
                // incoming run is skipped too.
                if (message == null || message.Id == null || !_ids.Add(message.Id))
                    continue;
                added.Add(message);
            }

            if (added.Count == 0)
                return added;

            // The splice end decides where new rows fall among held rows with the same creation
            // time, because ties keep their index from before the sort.
            if (older) _lines.InsertRange(0, added);
            else _lines.AddRange(added);

            // Creation time first; messages with the same instant keep the position they
            // had before the sort, so the order does not change from one pass to the next.
            var order = new Dictionary<string, int>(_lines.Count);
            // Ids in _lines are unique, so each id maps to exactly one pre-sort index for the
            // comparer.
            for (var i = 0; i < _lines.Count; i++) order[_lines[i].Id] = i;

            // List.Sort is not stable, so ties fall back to the recorded index rather than to
            // whatever order the sort leaves them in.
            _lines.Sort((a, b) =>
            {
                var byTime = a.CreatedAt.CompareTo(b.CreatedAt);
                return byTime != 0 ? byTime : order[a.Id].CompareTo(order[b.Id]);
            });

            // BOUND IT. Forgetting rows also forgets the ids they carried, so memory stays
            // flat under paging.
            //
            // Under older the reader is looking at the oldest run, so the newest end falls
            // away. Otherwise the reader is looking at the newest run and the oldest end
            // falls away.
            //
            // An incoming row the window no longer carries is dropped from the result; its id
            // is gone, so a later load can adopt it again.
            if (_lines.Count > _keep)
            {
                // Example: with keep 3 and [A1,A2,A3] held, adopting older [B0] gives four rows,
                // over 1 and forgetFrom 3, so A3 is dropped; adopting newer [A4] instead gives
                // forgetFrom 0, so A1 is dropped.
                var over = _lines.Count - _keep;
                var forgetFrom = older ? _keep : 0;
                for (var i = 0; i < over; i++)
                    _ids.Remove(_lines[forgetFrom + i].Id);
                _lines.RemoveRange(forgetFrom, over);
                // A run passed as older that sorts to the newest end can be trimmed straight away,
                // and is then not reported as added.
                added.RemoveAll(m => !_ids.Contains(m.Id));
            }

            return added;
        }

        /// <summary>Forget one message the server has deleted.</summary>
        public bool Remove(string id)
        {
            // Checking the id set first means an unknown id returns false without scanning the
            // list.
            if (id == null || !_ids.Remove(id))
                return false;

            // Only one row can match, since ids are unique in the window.
            _lines.RemoveAll(m => m.Id == id);
            return true;
        }

        /// <summary>
        /// The result of folding one fresh page in: what to add, what to take out, and
        /// whether the whole window changed under the caller.
        /// </summary>
        public sealed class Change
        {
            /// <summary>
            /// The window was discarded and rebuilt from the page: the caller must repaint
            /// rather than splice.
            /// </summary>
            public bool Reset;

            /// <summary>
            /// A reset counts as a change even if the page added nothing, so callers still repaint.
            /// </summary>
            public bool Any => Reset || Added.Count > 0 || Removed.Count > 0;

            public readonly List<ChatMessage> Added = new();

            /// <summary>Ids of messages the page proves were deleted (or that an empty page cleared).</summary>
            public readonly List<string> Removed = new();
        }

        /// <summary>
        /// Fold the newest page from the server in and report what the change means to
        /// anyone showing it.
        ///
        /// A page with no usable message empties the window and reports every held id as
        /// removed.
        ///
        /// A full page whose oldest message is newer than the newest held one leaves a gap:
        /// the window is discarded and rebuilt from the page (<see cref="Change.Reset"/>).
        ///
        /// Otherwise every held message newer than the page's oldest one that the page no
        /// longer carries is removed, and the page is adopted in place.
        /// </summary>
        public Change Reconcile(IReadOnlyList<ChatMessage> page, int pageSize)
        {
            var change = new Change();
            // A null page reports no change and leaves the window alone, unlike an empty page,
            // which clears it.
            if (page == null)
                return change;

            // The oldest message the page shipped — the floor of what it proves.
            ChatMessage floor = null;

            foreach (var message in page)
            {
                if (message == null || message.Id == null) continue;
                // Null and id-less entries are ignored; among rows with equal creation times, the
                // first one seen stays the floor.
                if (floor == null || message.CreatedAt < floor.CreatedAt)
                    floor = message;
            }

            // Reached for an empty page, or for one holding only null or id-less entries.
            if (floor == null)
            {
                // Nothing came back: empty the window rather than keep rows as "live".
                foreach (var held in _lines) change.Removed.Add(held.Id);
                Clear();
                return change;
            }

            // Captured before any removal or adoption, so the gap test compares against the window
            // as it stood.
            var newest = Newest;

            // A full page that starts after everything held leaves a gap behind it.
            bool Repaint() =>
                newest != null
                    && page.Count >= pageSize
                    && floor.CreatedAt > newest.CreatedAt;

            // page.Count also counts null entries, while this set gathers only usable ids.
            var landed = new HashSet<string>();
            foreach (var shipped in page)
            {
                if (shipped != null && shipped.Id != null) landed.Add(shipped.Id);
            }

            // Example: with pageSize 50, a page of 50 whose oldest row is at 100 while the newest
            // held row is at 90 resets the window; a page of 49 at the same times is spliced in,
            // since only a full page counts as leaving a gap. An empty window never resets.
            if (Repaint())
            {
                Clear();
                change.Reset = true;
                change.Added.AddRange(Adopt(page, older: false));
                return change;
            }

            // Held messages within the page's reach that the page no longer carries were
            // deleted. Messages older than the floor are absent by design.
            foreach (var held in _lines)
            {
                // Strictly newer than the floor, so a held row at the same instant as the floor is
                // kept even if the page lacks it.
                if (held.CreatedAt > floor.CreatedAt && !landed.Contains(held.Id))
                    change.Removed.Add(held.Id);
            }

            // Ids are gathered first and removed afterwards, because Remove changes _lines, which
            // the loop above enumerates.
            foreach (var removed in change.Removed) Remove(removed);

            // Adopting as newer means any overflow is trimmed from the oldest end.
            change.Added.AddRange(Adopt(page, older: false));
            return change;
        }
    }
}
