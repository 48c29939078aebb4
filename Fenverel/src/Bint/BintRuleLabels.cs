/*
 * Turns a rule set into short localized phrases and remembers which rules were played last.
 * Changes compares each option against a fresh BintOptions, taken as the book's rules, and adds
 * one phrase per difference; Compact and Name build on that list and on the preset table.
 * BintRulePresets saves the last rules as JSON in PlayerPrefs. When the saved rules are missing,
 * unreadable or invalid, it falls back to defaults from remote content, and then to a plain
 * BintOptions.
 */
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using UnityEngine;

namespace Fenverel.Bint
{
    /// <summary>What a set's rules mean, said in words instead of adjusting a knob the
    /// player has never seen.</summary>
    public static class BintRulesText
    {
        /// <summary>
        /// Every key is prefixed with "bint.rules.", so "change.limit" is looked up as
        /// "bint.rules.change.limit", and args fill that text's placeholders.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            return Loc.Tr("bint.rules." + key, args);
        }

        /// <summary>Every change from the book's own rules. Empty for the true book.</summary>
        public static List<string> Changes(BintOptions o)
        {
            // A fresh instance is the reference for every numeric comparison below, so a change to
            // BintOptions' defaults changes what counts as a change.
            var d = new BintOptions();
            var c = new List<string>();
            // Null options give an empty list, which Compact and callers treat as the book.
            if (o == null) return c;
            if (o.Limit != d.Limit) c.Add(T("change.limit", o.Limit));
            // The flags are tested against a fixed value rather than against d, so each phrase
            // appears only when its flag is in that one state.
            if (!o.EndOnReach) c.Add(T("change.end_pass"));
            if (o.FaslScoresAll) c.Add(T("change.fasl_all"));
            // With passing off, one phrase stands for the whole group, and pass count, cycle and
            // fasl passing are not reported.
            if (!o.Passing) c.Add(T("change.no_passing"));
            else
            {
                if (o.PassCount != d.PassCount) c.Add(T("change.pass_count", o.PassCount));
                // The phrase key is built from the cycle's wire name, so every wire name needs a
                // matching "change.cycle_" text.
                if (o.Cycle != d.Cycle) c.Add(T("change.cycle_" + BintOptions.CycleWire(o.Cycle)));
                if (!o.FaslPassing) c.Add(T("change.fasl_no_pass"));
            }
            if (!o.Doubling) c.Add(T("change.no_doubling"));
            else if (!o.DoubleHearts) c.Add(T("change.no_double_hearts"));
            if (!o.Minus) c.Add(T("change.no_minus"));
            else
            {
                if (o.MinusReward != d.MinusReward) c.Add(T("change.minus_reward", o.MinusReward));
                if (o.MinusPenalty != d.MinusPenalty) c.Add(T("change.minus_penalty", o.MinusPenalty));
            }
            // A zero bonus gets its own "off" phrase instead of showing the number 0.
            if (o.NoTrickBonus == 0) c.Add(T("change.no_trick_off"));
            else if (o.NoTrickBonus != d.NoTrickBonus) c.Add(T("change.no_trick", o.NoTrickBonus));
            if (!o.FullCollection) c.Add(T("change.no_collection"));
            else if (o.CollectionPoints != d.CollectionPoints) c.Add(T("change.collection", o.CollectionPoints));
            // Pass time is reported only while passing is on, because it has no effect otherwise.
            if (o.PassSeconds != d.PassSeconds && o.Passing) c.Add(T("change.pass_seconds", o.PassSeconds));
            if (o.WindowSeconds != d.WindowSeconds) c.Add(T("change.window_seconds", o.WindowSeconds));
            return c;
        }

        /// <summary>The few that matter, for cards and column headers.</summary>
        public static string Compact(BintOptions o, int max = 2)
        {
            var all = Changes(o);
            if (all.Count == 0) return T("book");
            // With five changes and max 2, the first two are joined and followed by the "more"
            // text with 3.
            var shown = all.Count <= max ? all : all.GetRange(0, max);
            var s = string.Join(" · ", shown);
            return all.Count <= max ? s : s + " · " + T("more", all.Count - max);
        }

        /// <summary>The preset whose rules these are, or none of them.</summary>
        public static string Name(BintOptions o)
        {
            // The first preset whose rules are Same wins, and rules that match none are named
            // "mine".
            foreach (var p in BintRulePresets.All)
            {
                if (p.Rules.Same(o)) return T("preset." + p.Id);
            }
            return T("preset.mine");
        }
    }

    /// <summary>The rule sets worth starting from, and the rules that were played last.</summary>
    public static class BintRulePresets
    {
        /// <summary>
        /// Changing this key leaves earlier saved rules unread, so players start again from the
        /// server defaults.
        /// </summary>
        const string PrefsLast = "bint.rules.last.v1";

        public static BintOptions LoadLast()
        {
            // Any failure while reading or decoding falls through to the server defaults, so
            // callers never see a broken saved set.
            try
            {
                var raw = PlayerPrefs.GetString(PrefsLast, "");
                if (string.IsNullOrEmpty(raw)) return ServerDefaults();
                var last = BintOptions.FromJson(Json.Decode(raw));
                // Invalid returning null is taken as valid, and invalid rules are dropped rather
                // than corrected.
                if (last.Invalid() == null) return last;
            }
            catch (System.Exception) { }
            return ServerDefaults();
        }

        public static BintOptions ServerDefaults()
        {
            return DefaultsFrom(Fenverel.Core.Content.RemoteContent.Json("bint.defaultRules"));
        }

        public static BintOptions DefaultsFrom(object value)
        {
            // Only a non-empty dictionary is parsed. Null, an empty map or any other type gives
            // the book's rules.
            if (value is IDictionary<string, object> map && map.Count > 0)
            {
                var raw = BintOptions.FromJson(map);
                if (raw.Invalid() == null) return raw;
            }
            return new BintOptions();
        }

        public static void SaveLast(BintOptions o)
        {
            // Save is called straight away so the rules persist even if the app is killed before
            // PlayerPrefs would otherwise be written.
            PlayerPrefs.SetString(PrefsLast, Json.Encode(o.ToJson()));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// The order matters to Name: with book first, default rules are always named "book".
        /// </summary>
        public static readonly Preset[] All =
        {
            new Preset { Id = "book", Rules = new BintOptions() },
            new Preset { Id = "quick", Rules = new BintOptions { Limit = 101, PassSeconds = 20, WindowSeconds = 8 } },
            new Preset { Id = "direct", Rules = new BintOptions { Passing = false, Minus = false } },
        };

        public sealed class Preset
        {
            public string Id;
            public BintOptions Rules;
        }
    }
}
