/*
 * Keeps one lazily loaded ProgressCounters instance backed by a JSON string in PlayerPrefs, with
 * Record methods that increment it, write it back and raise Changed. Save serialises the cached
 * field, so Current has to be read before any write; every Record method goes through Current,
 * which either loads from prefs or starts empty. Forget clears both stored keys and the cache, so
 * the next read starts at zero.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Fenverel.Core;
using Fenverel.Core.Json;
using Fenverel.Core.UI;

namespace Fenverel.Progress
{
    /// <summary>
    /// The counters, persisted — counting is the player's, not the panel's. What the result screens record lands here
    /// whether or not anyone has opened Progress, so when the player does, the counts already reflect it.
    /// </summary>
    public static class ProgressCounterStore
    {
        public const string PrefsKey = "progress.stats.v1";

        static ProgressCounters _current;

        public static ProgressCounters Current
        {
            get
            {
                // Only the first read parses prefs; later reads return the cached object, so edits
                // to it are live before they are saved.
                if (_current != null) return _current;
                Dictionary<string, object> root = Parse(PlayerPrefs.GetString(PrefsKey, null));
                // Missing, empty or unparsable data, or JSON that is not an object, all give a
                // fresh zeroed record.
                _current = root == null ? new ProgressCounters() : ProgressCounters.FromJson(root);
                return _current;
            }
        }

        public static event Action Changed;

        /// <summary>Fired after a match has been counted, with whether it was won.</summary>
        public static event Action<bool> MatchRecorded;

        public static void RecordRound(bool won, bool descended)
        {
            ProgressCounters c = Current;
            c.RoundsPlayed++;
            if (won) c.RoundsWon++;
            if (descended) c.Descents++;
            Save();
        }

        public static void RecordMatch(bool won)
        {
            ProgressCounters c = Current;
            c.MatchesPlayed++;
            if (won) c.MatchesWon++;
            // A win extends the streak and a loss resets it: with streak 4 and best 4, a win makes
            // both 5, while a loss sets the streak to 0 and leaves the best at 4.
            c.WinStreak = won ? c.WinStreak + 1 : 0;
            if (c.WinStreak > c.BestWinStreak) c.BestWinStreak = c.WinStreak;
            Save();
            // Raised after Save, so listeners see the stored totals; Changed has already fired by
            // this point.
            MatchRecorded?.Invoke(won);
        }

        public static void RecordGiftSent() { Current.GiftsSent++; Save(); }

        /// <summary>Back to an empty record — the counters and the stored daily tasks both go.</summary>
        public static void Forget()
        {
            // Clearing the cache first means the next Current read loads from the key deleted
            // below, which gives an empty record.
            _current = null;
            PlayerPrefs.DeleteKey(PrefsKey);
            PlayerPrefs.DeleteKey("progress.daily_tasks.v1");
            PlayerPrefs.Save();
            DailyTasksStore.Reset();
            Changed?.Invoke();
        }

        static void Save()
        {
            PlayerPrefs.SetString(PrefsKey, Json.Write(_current.ToJson()));
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        internal static Dictionary<string, object> Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return Json.TryParse(json, out object v) ? v as Dictionary<string, object> : null;
        }
    }
}
