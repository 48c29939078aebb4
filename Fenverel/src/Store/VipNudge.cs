/*
 * Decides on each return to the lobby whether to offer the soft subscription sheet to a
 * non-member. LobbyShown updates the level watermark, picks at most one reason, and schedules Show
 * 1.6 s later on the top screen's root. Show checks everything again, since the session flag,
 * membership, open sheets or the top screen may have changed during the wait. PlayerPrefs keep the
 * level watermark and mark each reason as shown forever, while a static flag limits every session
 * to one sheet.
 */
using Fenverel.Core.UI;
using Fenverel.Progress;
using Fenverel.Shell.Data;
using Fenverel.Shell.Home;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>
    /// The two soft moments that may offer the subscription to a
    /// non-subscriber back in the lobby: a level that rose, or a win streak
    /// of at least <see cref="StreakAt"/>. Each reason is shown once ever,
    /// a level-up outranks a streak, and at most one sheet appears per
    /// session.
    /// </summary>
    public static class VipNudge
    {
        public const int StreakAt = 3;

        /// <summary>Set once the streak sheet has been shown.</summary>
        const string PrefStreak = "vip.nudge.streak.v1";
        /// <summary>Set once the level-up sheet has been shown.</summary>
        const string PrefLevel = "vip.nudge.level.v1";
        /// <summary>The profile level last remembered — the watermark a
        /// lobby return compares against to notice a level-up.</summary>
        const string PrefLevelSeen = "vip.nudge.level_seen.v1";

        static bool _shownThisSession;

        /// <summary>
        /// Called when the lobby shows. If a level rose or a streak is long
        /// enough, and that reason has not been shown before, the soft sheet
        /// opens after a short delay.
        /// </summary>
        public static void LobbyShown(Router router)
        {
            if (router == null) return;
            // LevelRose runs before the early exits so the watermark is updated on every lobby
            // return, even for members; otherwise a level gained while subscribed would later read
            // as a fresh rise.
            bool level = LevelRose();
            if (_shownThisSession || Vip.Active) return;
            // A level-up outranks a streak.
            bool levelGate = level && !Seen(PrefLevel);
            // The streak is considered only when the level gate is not taken, e.g. a level rose
            // but its sheet was already shown, and a streak of 3 with its flag unset then still
            // qualifies.
            bool streakGate = !levelGate && Streak() >= StreakAt && !Seen(PrefStreak);
            if (!levelGate && !streakGate) return;
            // A beat of settling-in first, deferred on the top screen's root
            // so a screen pushed while this waits detaches the element and the
            // tick is skipped.
            var root = router.Top != null ? router.Top.Root : null;
            root?.schedule.Execute(() =>
            {
                // A null panel means the root was detached while waiting, so the sheet is dropped.
                if (root.panel != null) Show(router, levelGate);
            }).StartingIn(1600);
        }

        static void Show(Router router, bool level)
        {
            if (_shownThisSession || Vip.Active || router.HasSheet) return;
            // Only over the home screen itself.
            if (!(router.Top is HomeScreen)) return;
            // The session flag and the persisted mark are both set before opening, so neither a
            // second lobby return nor a new session repeats this reason.
            _shownThisSession = true;
            Mark(level ? PrefLevel : PrefStreak);
            router.Open(new VipSoftSheet(level));
        }

        /// <summary>
        /// True when the profile level is above the last remembered one. The
        /// first reading only records the level; the watermark is updated on
        /// every change.
        /// </summary>
        static bool LevelRose()
        {
            int now;
            // A failure to read the profile counts as no rise and leaves the watermark untouched.
            try { now = ProfileStore.Level.Level; }
            catch (System.Exception) { return false; }
            int seen = PlayerPrefs.GetInt(PrefLevelSeen, 0);
            if (now != seen) PlayerPrefs.SetInt(PrefLevelSeen, now);
            // A stored 0 means no earlier reading: stored 0, now 5 only records 5; stored 3, now 4
            // returns true and stores 4; a drop to 2 just rewrites the watermark.
            return seen > 0 && now > seen;
        }

        static int Streak()
        {
            try { return ProgressCounterStore.Current.WinStreak; }
            catch (System.Exception) { return 0; }
        }

        static bool Seen(string key)
            => PlayerPrefs.GetInt(key, 0) == 1;

        static void Mark(string key)
        {
            PlayerPrefs.SetInt(key, 1);
            // Saved at once so the once-ever mark survives a crash or kill.
            PlayerPrefs.Save();
        }
    }
}
