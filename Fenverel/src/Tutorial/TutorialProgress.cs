/*
 * Keeps the tutorial record in PlayerPrefs under four versioned keys: the completed lesson ids as
 * a JSON array, the last lesson opened, a practice flag and a pending-offer flag. The completed
 * set is read once and cached. Every write goes through Save, which flushes PlayerPrefs and raises
 * Changed. Complete also counts finished catalog lessons and raises CourseCompleted when they
 * reach the catalog size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Core.Json;
using UnityEngine;

namespace Fenverel.Tutorial
{
    /// <summary>
    /// Which lessons are taken, and the practice game, and whether to ask a new
    /// player one time. Remembered between launches.
    ///
    /// The offer is remembered because it is decided on launch, and the player
    /// answers it later.
    /// </summary>
    public static class TutorialProgress
    {
        const string CompletedKey = "tutorial.completed.v1";
        const string LastKey = "tutorial.last.v1";
        const string PracticeKey = "tutorial.practice_done.v1";
        const string OfferKey = "tutorial.offer_pending.v1";

        /// <summary>
        /// Null until Completed is first read or DevSet replaces it.
        /// </summary>
        static HashSet<string>? _completed;

        /// <summary>Fired whenever the record changes.</summary>
        public static event Action? Changed;
        /// <summary>Fired when the last lesson of the course is completed.</summary>
        public static event Action? CourseCompleted;

        /// <summary>
        /// A missing or empty key, text that does not parse, or JSON that is not a list all give an
        /// empty set, and non-string entries are skipped; the live set is returned, so only
        /// Complete and DevSet write it back.
        /// </summary>
        public static HashSet<string> Completed
        {
            get
            {
                if (_completed != null) return _completed;
                _completed = new HashSet<string>();
                var raw = PlayerPrefs.GetString(CompletedKey, null);
                if (!string.IsNullOrEmpty(raw) && Json.TryParse(raw, out var o) && o is List<object> list)
                    foreach (var x in list)
                        if (x is string s) _completed.Add(s);
                return _completed;
            }
        }

        public static string? LastLesson => PlayerPrefs.GetString(LastKey, null);

        public static bool PracticeDone => PlayerPrefs.GetInt(PracticeKey, 0) == 1;

        /// <summary>Asked once after a new player arrives — and remembered until
        /// they answer, so leaving does not cancel it.</summary>
        public static bool OfferPending => PlayerPrefs.GetInt(OfferKey, 0) == 1;

        public static void Opened(string lessonId)
        {
            // Returns early when the same lesson is reopened, so no write happens and Changed does
            // not fire.
            if (LastLesson == lessonId) return;
            PlayerPrefs.SetString(LastKey, lessonId);
            Save();
        }

        public static void Complete(string lessonId)
        {
            // HashSet.Add is false for an id already held, so completing a lesson twice writes
            // nothing and raises no event; the ids are stored in ordinal order.
            if (!Completed.Add(lessonId)) return;
            PlayerPrefs.SetString(CompletedKey,
                Json.Write(Completed.OrderBy(x => x, StringComparer.Ordinal).Cast<object>().ToList()));
            Save();
            // Every lesson passed: the course is done.
            if (DoneCount == LessonCatalog.All.Count) CourseCompleted?.Invoke();
        }

        public static void PracticeFinished()
        {
            PlayerPrefs.SetInt(PracticeKey, 1);
            Save();
        }

        /// <summary>
        /// A player who has never taken a lesson is asked once whether they would
        /// like the short course. It is not pushed on anyone: the course is
        /// offered and answered, and the answer kept either way.
        /// </summary>
        public static void MarkNewPlayer()
        {
            // Only a player with no completed lessons is flagged; a flag that is already set stays
            // until OfferAnswered clears it.
            if (Completed.Count > 0) return;
            PlayerPrefs.SetInt(OfferKey, 1);
            Save();
        }

        public static void OfferAnswered()
        {
            PlayerPrefs.SetInt(OfferKey, 0);
            Save();
        }

        /// <summary>The first lesson not yet taken, or null when the course is done.</summary>
        public static Lesson? NextLesson => LessonCatalog.All.FirstOrDefault(
            l => !Completed.Contains(l.Id));

        /// <summary>
        /// Counts only ids present in the catalog, so stored ids the catalog lacks are ignored.
        /// </summary>
        public static int DoneCount => LessonCatalog.All.Count(l => Completed.Contains(l.Id));

        /// <summary>
        /// Sets the record outright, so a preview route can show the course at a
        /// given point.
        /// </summary>
        public static void DevSet(IEnumerable<string> completed, bool practice = false)
        {
            // Replaces both the cache and the stored list, and sets or clears the practice flag;
            // the last lesson and the offer flag are left as they are.
            _completed = new HashSet<string>(completed);
            PlayerPrefs.SetString(CompletedKey,
                Json.Write(_completed.Cast<object>().ToList()));
            PlayerPrefs.SetInt(PracticeKey, practice ? 1 : 0);
            Save();
        }

        static void Save()
        {
            // The flush comes before the event, so listeners that read PlayerPrefs see the new
            // values.
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
