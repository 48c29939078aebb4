/*
 * Shows a scrolled sheet where the current player picks a partner from the field's eligible
 * entries, or clears their current pick. Build reads the competition once, so the list reflects
 * its state when the sheet opened. Each row's tap and the clear button call Pick, which hands the
 * chosen user id, or null to clear, to the injected choose callback. On success the sheet closes
 * and then runs done; on failure or an exception it stays open, shows the mapped problem text and
 * shakes the card.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// "Who's your partner?" lists the whole field except computers, the unavailables and me,
    /// scrolled, each tappable to choose. Players who asked me and players already taken are marked.
    /// </summary>
    public sealed class CompPartnerSheet : CompCardSheet
    {
        private readonly CompetitionDetail _c;
        private readonly string _me;
        /// <summary>
        /// Receives a user id to save as my partner, or null to clear it; only the Ok of its result
        /// decides whether the sheet closes.
        /// </summary>
        private readonly Func<string, Awaitable<Res<bool>>> _choose;
        private readonly Action _done;
        private Label _problem;
        /// <summary>
        /// Held true for the length of one await in Pick, so repeat taps are ignored instead of
        /// starting overlapping saves.
        /// </summary>
        private bool _busy;

        public CompPartnerSheet(CompetitionDetail c, string me, Func<string, Awaitable<Res<bool>>> choose, Action done)
        {
            _c = c; _me = me; _choose = choose; _done = done; W = 480; H = 330;
        }

        protected override void Build()
        {
            MakeCard(T("r22comp.partner.sheet_title"));
            Card.Add(Kk.Text(
                T("r22comp.partner.sheet_hint"),
                10.5f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, true));

            var list = new KkScroll { ThumbAtRest = true };
            list.style.flexGrow = 1; list.style.marginTop = 6;
            var asked = _c.AskedBy(_me);
            string mine = _c.EntryOf(_me)?.PartnerUserId;
            foreach (var e in _c.Entries)
            {
                // Rows are skipped for computers, for myself and for any entry whose status is not
                // Ok.
                if (e.Person.IsComputer || e.Person.Is(_me) || e.Out) continue;
                var row = CompViews.Row(34);
                Kk.Radius(row, 10); row.style.paddingLeft = 8; row.style.paddingRight = 8;
                row.style.marginBottom = 4;
                bool chosen = mine != null && e.Person.Is(mine);
                row.style.backgroundColor = chosen ? KkColors.GlassFillStrong : KkColors.GlassFill;
                if (chosen) Kk.Border(row, KkColors.Coral);
                var name = Kk.Text(CompLabels.Name(e.Person, _me), 13, KkFont.BodyBold,
                    KkColors.TextPrimary, TextAnchor.MiddleLeft);
                name.style.flexGrow = 1; Kk.Fit(name, 8); row.Add(name);
                // The asked-you chip wins over taken, and my own current partner never gets the
                // taken chip even though its PartnerUserId is set.
                if (asked.Contains(e))
                    row.Add(CompViews.StateChip(T("r22comp.partner.asked_you"), KkColors.StateSuccess, 18));
                else if (e.PartnerUserId != null && !e.Person.Is(mine))
                    row.Add(CompViews.StateChip(T("r22comp.partner.taken"), KkColors.TextSecondary, 18));
                // Taken per row, so each tap passes this entry's id as it was when the sheet was
                // built.
                string id = e.Person.UserId;
                Kk.Tap(row, () => Pick(id), Cue.Confirm);
                list.Add(row);
            }
            Card.Add(list);
            _problem = Kk.Text("", 10.5f, KkFont.BodyBold, KkColors.StateDanger, TextAnchor.MiddleCenter);
            Kk.Show(_problem, false);
            Card.Add(_problem);

            var clear = new KkButton(T("r22comp.partner.clear"), () => Pick(null),
                ButtonStyle.Ghost, (W - 46) / 2, 36, 14, 12, KkFont.BodyBold, Cue.Blocked)
            { Enabled = mine != null };
            Card.Add(Buttons(
                new KkButton(T("r22comp.close"), () => Close(), ButtonStyle.Ghost,
                    (W - 46) / 2, 36, 14, 12, KkFont.BodyBold, Cue.PanelClose),
                clear
            ));
        }

        private async void Pick(string userId)
        {
            if (_busy) return;
            _busy = true;
            Res<bool> r;
            // Any exception from choose is logged and turned into a FAILED result, so it follows
            // the same error path as a refused save.
            try { r = await _choose(userId); }
            catch (Exception ex) { Debug.LogWarning("[Partner] " + ex.Message); r = new Res<bool>("FAILED"); }
            // Cleared before the outcome is handled, so after a failure the player can tap again
            // at once.
            _busy = false;
            if (r.Ok)
            {
                Feedback.Play(Cue.Confirm);
                // Closes first, so done runs with the sheet already dismissed.
                Close(); _done?.Invoke();
                return;
            }
            Feedback.Play(Cue.Notice);
            _problem.text = CompLabels.Problem(r.Key);
            Kk.Show(_problem, true);
            KkMotion.Shake(Card);
        }
    }
}
