/*
 * Keeps tutorial progress in PlayerPrefs under three keys: the completed lesson ids as a JSON
 * array, the last lesson opened, and a flag for practice done. The completed set is read and
 * parsed once, then cached in memory. Each write calls Save, which flushes PlayerPrefs and then
 * raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Core.Json;
using UnityEngine;

namespace Fenverel.Features.Tutorial.Bint
{
    // The lessons the student has finished, the last one opened and whether practice is done,
    // kept in PlayerPrefs.
    public static class BintTutorialProgress
    {
        const string CompletedKey = "bint_tutorial.completed.v1";
        const string LastKey = "bint_tutorial.last.v1";
        const string PracticeKey = "bint_tutorial.practice_done.v1";

        static HashSet<string> _completed;

        public static event Action Changed;

        public static HashSet<string> Completed
        {
            get
            {
                // After the first read, only the cache is used; DevSet replaces the cache
                // directly.
                if (_completed != null) return _completed;
                _completed = new HashSet<string>();
                string raw = PlayerPrefs.GetString(CompletedKey, null);
                // A missing or unparsable value, or one that is not a JSON array, leaves the set
                // empty; items that are not strings are skipped.
                if (!string.IsNullOrEmpty(raw) && Json.TryParse(raw, out object parsed) && parsed is List<object> list)
                    foreach (object item in list)
                        if (item is string id) _completed.Add(id);
                return _completed;
            }
        }

        public static string LastLesson => PlayerPrefs.GetString(LastKey, null);

        public static bool PracticeDone => PlayerPrefs.GetInt(PracticeKey, 0) == 1;

        public static void Opened(string lessonId)
        {
            // Reopening the same lesson writes nothing and raises no event.
            if (LastLesson == lessonId) return;
            PlayerPrefs.SetString(LastKey, lessonId);
            Save();
        }

        public static void Complete(string lessonId)
        {
            // Add returns false for an id already stored, so a repeated completion saves nothing
            // and raises no event.
            if (!Completed.Add(lessonId)) return;
            // The ids are sorted ordinally, so the same set is always stored as the same string.
            PlayerPrefs.SetString(CompletedKey, Json.Write(Completed.OrderBy(x => x, StringComparer.Ordinal).Cast<object>().ToList()));
            Save();
        }

        public static void PracticeFinished()
        {
            if (PracticeDone) return;
            PlayerPrefs.SetInt(PracticeKey, 1);
            Save();
        }

        /// <summary>
        /// The first lesson in catalog order that is not yet complete; null once all of them are.
        /// </summary>
        public static BintLesson NextLesson => BintLessonCatalog.All.FirstOrDefault(l => !Completed.Contains(l.Id));

        /// <summary>
        /// Only ids that are in the catalog are counted; any other stored ids are ignored.
        /// </summary>
        public static int DoneCount => BintLessonCatalog.All.Count(l => Completed.Contains(l.Id));

        public static void DevSet(IEnumerable<string> completed, bool practice = false)
        {
            _completed = new HashSet<string>(completed);
            PlayerPrefs.SetString(CompletedKey, Json.Write(_completed.Cast<object>().ToList()));
            PlayerPrefs.SetInt(PracticeKey, practice ? 1 : 0);
            Save();
        }

        static void Save()
        {
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
