/*
 * Runs the Quick-play search for both games through RoomsService.Quick and acts on the outcome: a
 * found room opens its waiting screen, a lost link leads to a table against the computer, and any
 * other error becomes a toast. Static fields carry state across calls: _busy blocks overlapping
 * searches, _generation counts the searches started, _unanswered holds the one search owed a
 * retry, and _last keeps the latest settings for the offline offer. Settle is added to
 * Connectivity.Restored once, guarded by _listening. On each restore it first leaves the rooms
 * queued in LeaveWhenBack, then runs the owed search again.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Domain.Pairs;
using Fenverel.Online;
using Fenverel.Rooms;
using UnityEngine;

namespace Fenverel.Shell.Setup
{
    /// <summary>
    /// What Fenverel and Bint both do on Quick play: search, and on a found
    /// room go straight in. Without a link the player is offered a table
    /// against the computer instead, and a search the link swallowed is
    /// tried again once it comes back.
    /// </summary>
    public static class QuickSearch
    {
        /// <summary>
        /// True while Go or Again waits on a search; their finally blocks clear it.
        /// </summary>
        static bool _busy;
        /// <summary>
        /// The search owed a retry because it failed for want of a link.
        /// </summary>
        static Unanswered _unanswered;
        /// <summary>
        /// Makes sure Remember and OfferOffline add Settle to Connectivity.Restored only once.
        /// </summary>
        static bool _listening;
        /// <summary>
        /// Settings of the latest search from Go or Again, without Router or From; OfferOffline
        /// reads it to rebuild the same table offline.
        /// </summary>
        static Unanswered _last;
        /// <summary>
        /// Go and Again each bump this; Settle records it before its await and drops its result if
        /// it has changed.
        /// </summary>
        static int _generation;
        /// <summary>
        /// Id of the room the latest Go or Again found; Settle leaves a dropped room only when it
        /// is not this one.
        /// </summary>
        static string _found;

        /// <summary>
        /// Rooms the player left behind to play offline; Settle leaves them once the link is back.
        /// </summary>
        static readonly List<Room> LeaveWhenBack = new List<Room>();

        public static bool SettleCurrent(int startedAt, int now) => startedAt == now;

        /// <summary>
        /// Clears static state when Unity registers subsystems, so nothing carries over from an
        /// earlier play session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _busy = false;
            _unanswered = null;
            _listening = false;
            _generation = 0;
            _last = null;
            _found = null;
            LeaveWhenBack.Clear();
        }

        /// <summary>OFFLINE and TIMEOUT are what came back while the link
        /// was down: the search is still owed, see <see cref="Settle"/>.</summary>
        public static bool NeedsSettling(string key) => key == "OFFLINE" || key == "TIMEOUT";

        /// <summary>
        /// Only the newest owed search is kept; it replaces any older one.
        /// </summary>
        static void Remember(Unanswered search)
        {
            _unanswered = search;
            if (_listening)
                return;
            _listening = true;
            Connectivity.Restored += Settle;
        }

        public static void SettleNow() => Settle();

        static async void Settle()
        {
            // Queued rooms are left first, even when no search is owed. The list is copied and
            // cleared before the awaits, so rooms queued during them wait for the next restore.
            if (!Connectivity.IsOffline && LeaveWhenBack.Count > 0)
            {
                Room[] stale = LeaveWhenBack.ToArray();
                LeaveWhenBack.Clear();
                foreach (Room left in stale)
                    await RoomsService.Leave(left);
            }

            Unanswered search = _unanswered;
            // Does nothing while offline or while Go or Again runs; the owed search stays in
            // _unanswered unless a new Go or Again clears it.
            if (search == null || _busy || Connectivity.IsOffline)
                return;
            // Cleared before the await, so a second restore during the search finds nothing to
            // run.
            _unanswered = null;
            int generation = _generation;
            try
            {
                var (room, error) = await RoomsService.Quick(search.Game, search.Mode, search.Seats, search.Rounds, search.Level);
                // If a newer Go or Again started, or one is running now, this result is dropped.
                // Once that search ends a found room is left, unless the search found it too (a
                // quick call gives up the caller's waiting table and may seat it there again) or
                // its match has begun (the search meets that as a live match the player settles).
                if (!SettleCurrent(generation, _generation) || _busy)
                {
                    while (_busy)
                        await Awaitable.NextFrameAsync();
                    if (room != null && room.Id != _found && !room.InMatch)
                        await RoomsService.Leave(room);
                    return;
                }
                if (room == null)
                {
                    // After another link failure the search is owed again, unless a newer one was
                    // remembered during the await.
                    if (NeedsSettling(error) || error == "NOT_SENT")
                    {
                        if (_unanswered == null)
                            _unanswered = search;
                    }
                    return;
                }
                // Enters the room only if the player is still on the screen the search started
                // from; otherwise the seat is given back through Leave.
                if (search.Router.Top == search.From)
                {
                    Music.Stop();
                    search.Router.Push(RoomsRoutes.Waiting(room, 0));
                    return;
                }
                await RoomsService.Leave(room);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Quick] settle: " + e.Message);
            }
        }

        public static async void Go(Router router, KkButton start, Action<string> toast, string game,
            TableMode mode, int seats, int? rounds = null, int level = 1)
        {
            if (_busy)
                return;
            if (Connectivity.IsOffline)
            {
                PlayOffline(router, game, mode, seats, rounds, level, "r42net.offline_vs_computer");
                return;
            }
            // The seat count is converted before it is stored, so _last and any owed search carry
            // the server's value.
            seats = BintQuickSeats.ForServer(game, seats);
            _busy = true;
            // Bumping the generation makes any Settle still waiting on its search drop the result.
            _generation++;
            _unanswered = null;
            _last = new Unanswered { Game = game, Mode = mode, Seats = seats, Rounds = rounds, Level = level };
            KkScreen from = router.Top;
            string label = start.Label.text;
            start.SetText(Loc.Tr("quick.searching"), false);
            start.Enabled = false;
            try
            {
                var (room, error) = await RoomsService.Quick(game, mode, seats, rounds, level);
                _found = room?.Id;
                if (room != null)
                {
                    Music.Stop();
                    router.Push(RoomsRoutes.Waiting(room, 0));
                    return;
                }
                // Silent errors end here, with no sound, toast or fallback.
                if (LiveSeatPost.Silent(error))
                    return;
                // OFFLINE and TIMEOUT are owed a retry and also get the offline table below;
                // NOT_SENT only gets the offline table, with no retry.
                if (NeedsSettling(error))
                    Remember(new Unanswered { Game = game, Mode = mode, Seats = seats, Rounds = rounds, Level = level, Router = router, From = from });
                if (OfflineFallback(error))
                {
                    PlayOffline(router, game, mode, seats, rounds, level, "r42net.offline_vs_computer");
                    return;
                }
                Feedback.Play(Cue.InvalidInput);
                // For UNAUTHORIZED the toast is skipped when SessionExpiry shows its own prompt.
                if (error == "UNAUTHORIZED" && SessionExpiry.ShowIfNeeded())
                    return;
                toast(Problem(error));
            }
            finally
            {
                _busy = false;
                start.SetText(label, false);
                start.Enabled = true;
            }
        }

        public static async void Again(Router router, KkScreen waiting, Room room, Action leaving,
            string seatedKey = "live.again_new_table")
        {
            if (_busy || router == null || waiting == null || room == null)
                return;
            string game = room.Game;
            TableMode mode = room.Mode;
            int seats = room.Seats;
            // Bint searches always pass null rounds; only fenverel reuses the room's rounds.
            int? rounds = game == "fenverel" ? room.QuickRounds : (int?)null;
            int level = room.QuickLevelIndex;

            if (Connectivity.IsOffline)
            {
                // When offline and the player has already left the waiting screen, nothing
                // happens.
                if (router.Top != waiting)
                    return;
                leaving?.Invoke();
                KkScreen table = OfflineTable(game, mode, seats, rounds, level);
                // With no offline table available, the waiting screen is just popped.
                if (table == null)
                {
                    router.Pop();
                    return;
                }
                Music.Stop();
                router.Replace(table);
                KkToast.Show(table.Root, Loc.Tr("r42net.offline_vs_computer"), 330f);
                return;
            }

            seats = BintQuickSeats.ForServer(game, seats);
            _busy = true;
            _generation++;
            _unanswered = null;
            _last = new Unanswered { Game = game, Mode = mode, Seats = seats, Rounds = rounds, Level = level };
            try
            {
                var (found, error) = await RoomsService.Quick(game, mode, seats, rounds, level);
                _found = found?.Id;
                // If the player left the waiting screen during the search, a found room is left at
                // once and nothing else changes.
                if (router.Top != waiting)
                {
                    if (found != null)
                        await RoomsService.Leave(found);
                    return;
                }
                // The leaving callback runs before the waiting screen is replaced or popped.
                leaving?.Invoke();
                if (found != null)
                {
                    KkScreen next = RoomsRoutes.Waiting(found, 0);
                    router.Replace(next);
                    KkToast.Show(next.Root, Loc.Tr(seatedKey), 330f);
                    return;
                }
                // On failure the waiting screen is popped, and the error is toasted on whatever
                // screen is then on top, if there is one.
                router.Pop();
                if (LiveSeatPost.Silent(error))
                    return;
                Feedback.Play(Cue.InvalidInput);
                KkScreen top = router.Top;
                if (top != null)
                    KkToast.Show(top.Root, Problem(error), 330f);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Quick] again: " + e.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// The errors that lead to a table against the computer: OFFLINE, TIMEOUT and NOT_SENT.
        /// </summary>
        public static bool OfflineFallback(string key) => NeedsSettling(key) || key == "NOT_SENT";

        /// <summary>
        /// Any game other than bint goes to fenverel quick play. Missing rounds default to 7 for
        /// Pairs and 5 otherwise, so Pairs with null rounds plays 7.
        /// </summary>
        public static KkScreen OfflineTable(string game, TableMode mode, int seats, int? rounds, int level)
        {
            if (game != "bint")
                return AppRoutes.QuickPlay(seats, level, rounds ?? (mode == TableMode.Pairs ? 7 : 5), mode);
            return AppRoutes.BintQuickPlay(seats, level);
        }

        public static void OfferOffline(Router router, KkScreen waiting, Room room)
        {
            // The offer appears only while the waiting screen is on top and no other sheet is
            // open.
            if (router == null || waiting == null || room == null || router.Top != waiting || router.HasSheet)
                return;

            var sheet = new OfflineOfferSheet(() =>
            {
                if (router.Top != waiting)
                    return;
                // Uses the last search's settings when it was for this room's game; otherwise it
                // uses the room's mode and seats, no rounds and level 1.
                Unanswered last = _last != null && _last.Game == room.Game ? _last : null;
                KkScreen table = OfflineTable(room.Game,
                    last != null ? last.Mode : room.Mode,
                    last != null ? last.Seats : room.Seats,
                    last != null ? last.Rounds : null,
                    last != null ? last.Level : 1);
                if (table == null)
                    return;
                // The room is queued once per Id, and Settle is subscribed just as Remember would
                // do it, so the room is left when the link returns.
                if (!LeaveWhenBack.Exists(r => r.Id == room.Id))
                    LeaveWhenBack.Add(room);
                if (!_listening)
                {
                    _listening = true;
                    Connectivity.Restored += Settle;
                }
                Music.Stop();
                router.Replace(table);
                KkToast.Show(table.Root, Loc.Tr("r42net.offline_vs_computer"), 330f);
            });
            router.Open(sheet);

            // The handler removes itself and closes the sheet when the link returns; Closed
            // removes it too, so a sheet dismissed another way leaves no handler behind.
            Action restored = null;
            restored = () =>
            {
                Connectivity.Restored -= restored;
                sheet.Close(false);
            };
            Connectivity.Restored += restored;
            sheet.Closed += () => Connectivity.Restored -= restored;
        }

        /// <summary>
        /// Pushes the offline table above the current screen, unlike Again, which replaces the
        /// waiting screen.
        /// </summary>
        static void PlayOffline(Router router, string game, TableMode mode, int seats, int? rounds, int level, string toastKey)
        {
            KkScreen table = OfflineTable(game, mode, seats, rounds, level);
            if (table == null)
                return;
            Music.Stop();
            router.Push(table);
            KkToast.Show(table.Root, Loc.Tr(toastKey), 330f);
        }

        /// <summary>
        /// Maps server error keys to text keys; unknown and null keys both fall to the default.
        /// </summary>
        public static string ProblemKey(string key)
        {
            switch (key)
            {
                case "UNAUTHORIZED":
                case "NO_SESSION":
                    return "quick.err.session";
                case "OFFLINE":
                case "TIMEOUT":
                case "NOT_SENT":
                    return "quick.err.offline";
                case "RATE_LIMITED":
                    return "rooms.start_error.busy";
                case "FEATURE_DISABLED":
                    return "quick.err.disabled";
                default:
                    return "quick.err.other_plain";
            }
        }

        static string Problem(string key) => Loc.Tr(ProblemKey(key));

        /// <summary>
        /// One search's settings. Router and From are set only for an owed search, so Settle can
        /// check that the player is still where the search began.
        /// </summary>
        sealed class Unanswered
        {
            public string Game;
            public TableMode Mode;
            public int Seats;
            public int? Rounds;
            public int Level;
            public Router Router;
            public KkScreen From;
        }
    }
}
