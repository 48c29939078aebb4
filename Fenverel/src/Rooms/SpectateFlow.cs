/*
 * Runs a spectator's path into a live room. Start asks the rooms service for a spectator slot,
 * joins the room's socket line, then opens a watch table through OnlineMatchSession, or through
 * BintOnlineSession when the first read reports BINT_UNSUPPORTED. Open and OpenBint store the
 * current screen and session in shared static fields. They follow each pending next match by
 * replacing their own table rather than stacking another. WatchedRoom and Seated read those
 * fields, so Seated hands over only the table still on top. PlayIn turns a spectator into a seated
 * player through a fresh room read and a join, and the shared _busy flag keeps Start and PlayIn
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Shell;
using Fenverel.Table;
using Fenverel.Tournaments;
using UnityEngine;

namespace Fenverel.Rooms
{
    /// <summary>
    /// Watching a live room. The request carries no seat — it never
    /// takes one — and the socket then delivers the same match a
    /// seated player gets. Forgetting it is the difference between
    /// vanishing and bumping a real seat off, which is why
    /// <see cref="GameSocket.Unspectate"/> is sent and the table is
    /// never closed unannounced.
    /// </summary>
    public static class SpectateFlow
    {
        /// <summary>
        /// Quick rooms named as such — the roster and the lobby's
        /// own list.
        /// </summary>
        static readonly HashSet<string> _quick = new HashSet<string>();

        /// <summary>
        /// Rooms opened as competition watches. WATCH does not echo
        /// competition, and NEXT can place a watch after the feed
        /// returns to a normal table.
        /// </summary>
        static readonly HashSet<string> _competition = new HashSet<string>();

        /// <summary>
        /// Set by Start and PlayIn for their whole run and cleared in their finally blocks. While
        /// it is true both return at once, so a second tap during an await is dropped, not queued.
        /// </summary>
        static bool _busy;

        /// <summary>
        /// The most recently opened watch table. Seated compares it with router.Top to decide
        /// between replacing the table and pushing over it.
        /// </summary>
        static KkScreen _screen;
        /// <summary>
        /// After Open or OpenBint at most one of this and _bintSession is non-null, because each
        /// clears the other; Seated clears whichever one it hands over.
        /// </summary>
        static OnlineMatchSession _session;

        /// <summary>
        /// Set only by OpenBint, so WatchedRoom falls back to it only when no standard session is
        /// live.
        /// </summary>
        static BintOnlineSession _bintSession;

        public static bool Busy => _busy;
        public static bool IsQuick(string roomId)
            => roomId != null && _quick.Contains(roomId);

        /// <summary>Whether this room's watch is competition-bound.</summary>
        public static bool IsCompetition(string roomId)
            => roomId != null && _competition.Contains(roomId);

        /// <summary>
        /// The roster does not carry Quick; the room file does and
        /// is the durable read. One GET when a spectator arrives
        /// records the answer.
        /// </summary>
        static async void LearnRoom(string roomId)
        {
            // LearnRoom is async void, so Start does not wait for it: the room enters _quick only
            // when the read returns, and a failure is logged rather than thrown to the caller.
            try
            {
                var detail = await RoomsService.Detail(
                    new Room { Id = roomId, IsRemote = true });
                // A null detail or a non-quick room leaves the set unchanged. Nothing in this
                // class removes an id, so a room once seen as quick stays in the set.
                if (detail != null && detail.Quick) _quick.Add(roomId);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Spectate] room read: " + e.Message);
            }
        }

        /// <param name="competition">
        /// Open the table bound to the competition match — the
        /// roster's <c>tournamentMatch</c> the SPECTATE reply hands
        /// over (§14.2), recorded so NEXT evidence and a watch the
        /// server refuses later make it reader-only instead of a
        /// phantom grid.
        /// </param>
        public static async void Start(Router router, string roomId,
                                       Action<TableArgs> tableExtra = null,
                                       bool competition = false)
        {
            // A second Start while one is running, or a null router, returns silently with no
            // toast.
            if (_busy || router == null) return;
            // Map and row carry the id even when this is not NEO; a
            // blank id is a corrupt row and names no room to watch.
            if (string.IsNullOrEmpty(roomId))
            {
                Refuse(router, "spectate.err_failed");
                return;
            }

            // Competition mint failures are evidentiary, not native
            // Online Room code. Keep the code mapping on the normal
            // path; translate the bound-watch subset by exact key.
            Func<string, string> words = k => competition
                ? CompetitionWatchErrors.Key(k)
                : RoomWire.SpectateError(k);

            // _busy is raised only after the cheap checks, so an early refusal above never leaves
            // it set. origin records the screen in view, so later awaits can tell whether the user
            // has navigated away.
            _busy = true;
            var origin = router.Top;
            // Becomes true once the server has granted the spectator slot. The catch uses it to
            // undo the registration only when one exists.
            bool registered = false;
            try
            {
                // The service returns either a spectator list or a miss code. list is null on
                // every refusal, and miss names the reason.
                var (list, miss) = await RoomsService.Spectate(roomId);

                // This local Leave is handed to both session types as their close callback, and is
                // called directly on every failed read below, so each of those paths sends both
                // Unspectate and StopSpectating.
                void Leave()
                {
                    GameSocket.Unspectate(roomId);
                    RoomsService.StopSpectating(roomId);
                }

                // Seated since the roster was read: go play instead.
                if (miss == "ALREADY_SEATED" && competition)
                {
                    // A competition watch never becomes a seat from here; only the normal path
                    // continues to ReturnToSeat.
                    Refuse(router, "comp_watch.err_seated");
                    return;
                }
                if (miss == "ALREADY_SEATED")
                {
                    await ReturnToSeat(router, roomId, origin);
                    return;
                }
                if (list == null)
                {
                    // words maps the miss through the competition or the normal error table chosen
                    // above, by the competition flag.
                    Refuse(router, words(miss));
                    return;
                }
                registered = true;
                // Competition rooms are remembered so IsCompetition stays true across NEXT. Normal
                // rooms get a background detail read instead, which may mark them quick.
                if (competition) _competition.Add(roomId);
                else LearnRoom(roomId);

                // Follow first: with a Match the WATCH below is the
                // initial table, and the spectator list only sizes
                // its empty seats once it arrives.
                RoomSpectators.Follow(roomId);
                RoomSpectators.Apply(roomId, list);

                // The spectator is on the room's line now, so the
                // watched table rides on it; WATCH below is only the
                // late-join read. If the server refuses the named
                // Match, this watch ends. No match at all opens the
                // live-wait table on the line; the board, clock and
                // brackets arrive with the first turn.
                GameSocket.WatchRoom(roomId);

                // Watch yields either a session or a miss code. list.MatchId may be null, which is
                // the no-match case the comment above describes.
                var (session, watchMiss) = await OnlineMatchSession.Watch(
                    roomId, list.MatchId, Leave, false);

                // A table this client cannot draw is retried through
                // the separate Bint read/wire path; every other miss
                // continues through the existing Watch handling below.
                if (session == null && watchMiss == "BINT_UNSUPPORTED")
                {
                    // Only the BINT_UNSUPPORTED miss reaches this second read, which takes the
                    // same MatchId and the same Leave callback.
                    var (bintSession, bintMiss) = await BintOnlineSession.Watch(
                        roomId, list.MatchId, Leave);
                    if (bintSession == null)
                    {
                        // Leave runs before any branching, so the slot granted above is released
                        // whatever the Bint miss was.
                        Leave();
                        // Seated between the Bint read and WATCH.
                        if (bintMiss == "ALREADY_SEATED")
                        {
                            await ReturnToSeat(router, roomId, origin);
                            return;
                        }
                        // The toast appears only while the user is still on origin; after
                        // navigating away the failure stays silent. For example, a null MatchId
                        // with NO_VIEW shows spectate.no_match, while a set MatchId with NO_VIEW
                        // goes through words.
                        if (router.Top == origin)
                            Refuse(router, list.MatchId == null
                                           && bintMiss == "NO_VIEW"
                                ? "spectate.no_match" // raced between rows
                                : words(bintMiss));
                        return;
                    }
                    // Left while WATCH was in flight: the server
                    // already holds this spectator's registration,
                    // so release it rather than wait for a table.
                    if (router.Top != origin || router.HasSheet)
                    {
                        // This session never gets a table, so this is the only place it is closed.
                        bintSession.Close();
                        return;
                    }
                    // Music stops only once a table is certain to open; every refusal path above
                    // leaves it playing.
                    Music.Stop();
                    // The Bint table takes a CompetitionTableInfo rather than a TableArgs
                    // callback, so CompetitionOf reads it back out of tableExtra; a normal watch
                    // passes null.
                    OpenBint(router, bintSession, true,
                        competition ? CompetitionOf(tableExtra) : null,
                        competition);
                    // Returning here keeps the Bint outcome from reaching the standard-session
                    // checks below, where session is still null.
                    return;
                }

                if (session == null && watchMiss == "ALREADY_SEATED")
                {
                    // The player took a seat between the roster read and WATCH on the standard
                    // path: release the watch, then restore the player's own seat.
                    Leave();
                    await ReturnToSeat(router, roomId, origin);
                    return;
                }
                if (session == null)
                {
                    // Any other miss releases the registration first; the toast rule below is the
                    // same as in the Bint branch.
                    Leave();
                    if (router.Top == origin)
                        Refuse(router, list.MatchId == null
                                       && watchMiss == "NO_VIEW"
                            ? "spectate.no_match" // raced between rows
                            : words(watchMiss));
                    return;
                }
                // Left while WATCH was in flight: the server already
                // holds this spectator's registration, so release it
                // rather than wait for a table.
                if (router.Top != origin || router.HasSheet)
                {
                    session.Close();
                    return;
                }

                Music.Stop();
                // push is true, so the watch table stacks above origin and going back returns
                // there.
                Open(router, session, true, tableExtra, competition);
            }
            catch (Exception e)
            {
                // Any await above can throw into this catch; the finally below still clears _busy.
                Debug.LogWarning("[Spectate] start: " + e.Message);
                // The reply did not land on our emit; the server may
                // list a spectator nobody owns.
                if (registered) Leave(roomId);
            }
            finally
            {
                // Reached after every early return as well, so no path leaves the flow locked.
                _busy = false;
            }
        }

        /// <summary>
        /// Single Elimination "Play In": seat by allocation, not by
        /// clicking an empty visual seat. The watch socket is left
        /// first so the same account can become the seated player.
        /// </summary>
        public static async void PlayIn(Router router, string roomId,
                                        int? seat = null)
        {
            // Shares _busy with Start, so a play-in cannot begin while a watch is being opened, or
            // the reverse.
            if (_busy || router == null) return;
            if (string.IsNullOrEmpty(roomId))
            {
                Refuse(router, "spectate.unavailable");
                return;
            }
            _busy = true;
            try
            {
                var (fresh, known) = await RoomsService.DetailRead(
                    new Room { Id = roomId, IsRemote = true });
                if (fresh == null)
                {
                    // DetailRead returns the fresh room plus whether it was known: a known room
                    // that reads null is reported gone, and an unknown one as a failed join.
                    Refuse(router, known ? "join.room_gone" : "online.join_failed");
                    return;
                }
                // A direct row can outrun its file; starting gives
                // neither a seat nor a confidentiality decision.
                if (fresh.IsPrivate && !fresh.KnownCode)
                {
                    // Checked before Join is called, so no join request is sent for a private room
                    // without a known code.
                    Refuse(router, "spectate.err_private");
                    return;
                }

                // The roster/detail reads are the only source for the
                // bracket slot; Join derives it from those files.
                var result = await RoomsService.Join(
                    fresh, false, null, false, false, seat);
                // A dead session must open the app's sign-in sheet,
                // not hide behind a table wait that can never admit
                // it (the join flow's own NoSession rule).
                if (result.Check == JoinCheck.NoSession
                    && SessionExpiry.ShowIfNeeded())
                    return;

                // The same quick ruling the row seat asks — the
                // preview's own answer, mapped to the spectator's
                // `spectate.err_quick_*` copy rather than the joining
                // path's `online.quick.*` tips.
                if (fresh.Quick && result.Check == JoinCheck.Reserve)
                {
                    // For a quick room, a Reserve answer means no seat is free for a player
                    // entering now.
                    Refuse(router, "spectate.quick_full");
                    return;
                }
                if (fresh.Quick
                    && result.Check == JoinCheck.LateConfirm
                    && result.Preview?.When
                       == JoinPreview.JoinsAt.NextMatch)
                {
                    // A quick room whose late-join preview would seat the player only from the
                    // next match is refused as its last round.
                    Refuse(router, "spectate.quick_last_round");
                    return;
                }
                if (result.Check == JoinCheck.NeedsCode)
                {
                    Refuse(router, "spectate.err_private");
                    return;
                }

                // JoinRefusalKey covers the remaining refusals. A null key means the join went
                // through, and AfterJoin takes over navigation.
                var refused = RoomsRoutes.JoinRefusalKey(result);
                if (refused != null)
                {
                    Refuse(router, refused);
                    return;
                }

                RoomsRoutes.AfterJoin(router, result);
            }
            catch (Exception e)
            {
                // Failures are only logged. Unlike Start, PlayIn tracks no spectator registration,
                // so it releases nothing here.
                Debug.LogWarning("[Spectate] play in: " + e.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// The room the watched table belongs to, until that table
        /// closes. Overlays (chat) read this rather than holding a
        /// handle to the flow.
        /// </summary>
        public static string WatchedRoom
        {
            get
            {
                // The standard session is checked first. A closed session on either side counts as
                // no watched room, so the getter returns null once the table closes, even before
                // any field is cleared.
                if (_session != null && !_session.IsClosed) return _session.RoomId;
                return _bintSession != null && !_bintSession.IsClosed
                    ? _bintSession.RoomId
                    : null;
            }
        }

        static void OpenBint(Router router, BintOnlineSession session, bool push,
                             CompetitionTableInfo competitionInfo = null,
                             bool competition = false)
        {
            var screen = BintTable(session, competitionInfo);

            // Decided once, so "the next table is about to appear"
            // never becomes "two tables exist": after the first move
            // the searching sheet is deliberately on top, and a
            // LATER NextMatch must not see that sheet as "off top"
            // and open a third table over it.
            bool moved = false;
            // onTop is declared before Move so that Move can unsubscribe it by reference; it is
            // assigned just after.
            Action<KkScreen> onTop = null;
            void Move()
            {
                if (moved) return;
                // Once the session is closed, only the router handler is removed; the NextMatch
                // handler and the timer stay, but each call returns at this check.
                if (session.IsClosed) { router.Changed -= onTop; return; }
                var pending = session.PendingNext;
                // Following waits until this table is on top with no sheet over it, so a next
                // match never opens beneath another screen.
                if (pending == null || router.Top != screen || router.HasSheet) return;
                moved = true;
                router.Changed -= onTop;
                // Follow yields the session for the next match. push is false, so the new table
                // replaces this one and the stack depth stays the same over any number of matches;
                // each recursive call wires its own handlers.
                OpenBint(router, session.Follow(pending), false, competitionInfo,
                    competition);
            }
            onTop = _ => Move();
            // Three triggers call Move: the session's NextMatch event, any router change and a
            // one-second timer. The moved flag lets only the first effective one act.
            session.NextMatch += _ => Move();
            router.Changed += onTop;
            // The buffer is usually half a second and can outlast one
            // look at the table.
            screen.Root.schedule.Execute(Move).Every(1000);

            // The fields are set before the push, so WatchedRoom and Seated see the new table from
            // the moment it is shown.
            _screen = screen;
            _session = null;
            _bintSession = session;

            if (competition)
            {
                // A competition watch has one fixed server slot set.
                // If the competition reader dies, close instead of
                // staying bound to a local file.
                CloseOnRefusal(router, screen, session.RoomId,
                               () => session.IsClosed);
            }

            // Start pushes the first table; each followed match replaces the one before it.
            if (push) router.Push(screen);
            else router.Replace(screen);
        }

        /// <summary>Bint-command watching table.</summary>
        public static KkScreen BintTable(BintOnlineSession session,
                                         CompetitionTableInfo competition = null)
            => BintRoutes.Table(new BintArgs
            {
                Seats = session.First != null && session.First.View != null
                        ? session.First.View.N : 4,
                RoomId = session.RoomId,
                Online = session,
                RecordMatch = false,
                Competition = competition
            });

        /// <summary>The competition switch the room's <c>tableExtra</c>
        /// sets, read back out.</summary>
        public static CompetitionTableInfo CompetitionOf(Action<TableArgs> tableExtra)
        {
            if (tableExtra == null) return null;
            // The callback runs against a throwaway TableArgs, and only its Competition value is
            // kept; any other settings it makes are discarded.
            var probe = new TableArgs();
            tableExtra(probe);
            return probe.Competition;
        }

        static void Open(Router router, OnlineMatchSession session, bool push,
                         Action<TableArgs> tableExtra = null,
                         bool competition = false)
        {
            // Same structure as OpenBint, but the standard table takes tableExtra directly and
            // clears _bintSession instead of _session.
            var screen = Table(session, tableExtra);

            // Decided once, so "the next table is about to appear"
            // never becomes "two tables exist": after the first move
            // the searching sheet is deliberately on top, and a
            // LATER NextMatch must not see that sheet as "off top"
            // and open a third table over it.
            bool moved = false;
            Action<KkScreen> onTop = null;
            void Move()
            {
                if (moved) return;
                if (session.IsClosed) { router.Changed -= onTop; return; }
                var pending = session.PendingNext;
                if (pending == null || router.Top != screen || router.HasSheet) return;
                moved = true;
                router.Changed -= onTop;
                // The recursive Open passes tableExtra and the competition flag on, so every
                // followed match keeps the same table settings and refusal watch.
                Open(router, session.Follow(pending), false, tableExtra, competition);
            }
            onTop = _ => Move();
            session.NextMatch += _ => Move();
            router.Changed += onTop;
            // The buffer is usually half a second and can outlast one
            // look at the table.
            screen.Root.schedule.Execute(Move).Every(1000);

            _screen = screen;
            _session = session;
            _bintSession = null;

            // Bound watch: if the competition reader dies while the
            // socket survives, close instead of staying bound to a
            // local file.
            if (competition)
                CloseOnRefusal(router, screen, session.RoomId,
                               () => session.IsClosed);

            if (push) router.Push(screen);
            else router.Replace(screen);
        }

        /// <summary>
        /// A bound competition watch loses its authority when the
        /// server refuses it mid-watch. The socket reports a
        /// spectate refusal naming the room and the reason; the
        /// bound table then closes instead of staying on a local
        /// file, and the refusal is shown on the screen below.
        /// </summary>
        static void CloseOnRefusal(Router router, KkScreen screen,
                                   string roomId, Func<bool> closed)
        {
            // Declared null first so that the lambda can unsubscribe itself by reference.
            Action<string, string> refused = null;
            refused = (room, key) =>
            {
                // Refusals for other rooms are ignored. The first one for this room unsubscribes
                // even if the table is already closed or covered, so the handler acts at most
                // once.
                if (room != roomId) return;
                GameSocket.SpectateRefused -= refused;
                if (closed() || router.Top != screen) return;

                Feedback.Play(Cue.InvalidInput);
                // Pops the bound table only when a screen lies below it, and the toast then lands
                // on that screen. At depth 1 the table stays and the toast shows on the table
                // itself.
                if (router.Depth > 1) router.Pop();
                var top = router.Top;
                if (top != null)
                    KkToast.Show(top.Root, Loc.Tr(
                        CompetitionWatchErrors.Key(key)), 330f);
            };
            GameSocket.SpectateRefused += refused;

            // Every two seconds the screen's scheduler checks closed() and drops the subscription
            // once the session has closed, so a table that ends without a refusal does not keep
            // the handler.
            screen.Root.schedule.Execute(() =>
            {
                if (closed()) GameSocket.SpectateRefused -= refused;
            }).Every(2000);
        }

        /// <summary>Hands a watched table to the game that follows.</summary>
        public static void Seated(Router router, string roomId,
                                  KkScreen next)
        {
            var session = _session;
            if (session != null && !session.IsClosed
                && session.RoomId == roomId && router.Top == _screen)
            {
                // Only the live table may become a player table.
                session.Seated();
                // Unlike Leave, this path sends neither Unspectate nor StopSpectating; the socket
                // only forgets the watch, and the account stays in the room as the player.
                GameSocket.ForgetSpectating(roomId);
                _screen = null;
                _session = null;
                // The watch table is swapped in place for the player table, so back does not
                // return to a dead watch.
                router.Replace(next);
                return;
            }
            var bintSession = _bintSession;
            if (bintSession != null && !bintSession.IsClosed
                && bintSession.RoomId == roomId && router.Top == _screen)
            {
                bintSession.Seated();
                GameSocket.ForgetSpectating(roomId);
                _screen = null;
                _bintSession = null;
                router.Replace(next);
                return;
            }
            // If the watch is closed, belongs to another room or is not on top, next is pushed and
            // the stored fields are left as they are.
            router.Push(next);
        }

        /// <summary>
        /// Whose own seat the watch found. Through the server's
        /// file, so the screen the spectator came from is restored
        /// over a waiting room built from it.
        /// </summary>
        static async Awaitable ReturnToSeat(Router router, string roomId,
                                            KkScreen origin)
        {
            // The room is read whether or not the user is still on origin.
            var own = await RoomsService.Detail(
                new Room { Id = roomId, IsRemote = true });
            if (router.Top == origin)
            {
                var top = router.Top;
                if (top != null) KkToast.Show(top.Root,
                    Loc.Tr("spectate.own_seat"), 330f);
                // A null detail leaves only the toast; otherwise the waiting room is pushed over
                // origin.
                if (own != null) router.Push(RoomsRoutes.Waiting(own, 0));
            }
        }

        public static KkScreen Table(OnlineMatchSession session,
            Action<TableArgs> extra = null)
            => RoomsRoutes.OnlineTable(session, a =>
            {
                // Spectator is switched on and recording off before extra runs. Because extra runs
                // last, a caller's settings such as Competition are applied on top.
                a.Spectator = true;
                a.Record = false;

                // The seat's name, avatar and live progress belong to
                // the players.
                a.PlayerName = null;
                a.Avatar = null;
                extra?.Invoke(a);
            });

        static void Leave(string roomId)
        {
            // Same two calls as the local Leave in Start. The catch there uses this one because
            // the local function is declared inside the try block.
            GameSocket.Unspectate(roomId);
            RoomsService.StopSpectating(roomId);
        }

        static void Refuse(Router router, string key)
        {
            // The error cue plays even when no screen is on top; the toast is skipped only in that
            // case.
            Feedback.Play(Cue.InvalidInput);
            var top = router.Top;
            if (top != null)
                KkToast.Show(top.Root, Loc.Tr(key), 330f);
        }
    }
}
