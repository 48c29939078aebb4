/*
 * Lets the host pair eligible human entries by tapping one player and then a second; tapping the
 * first again cancels that selection. Paint rebuilds the hint and a two-column grid from the
 * competition and the pending first pick, and it runs after every change to that pick and after
 * each save. Tap sends both ids, with the current fallback switch value, to the injected pair
 * callback. On success it shows a toast, writes a non-fallback pairing into both local entries,
 * resets the selection, runs done and repaints. On failure it keeps the selection and shows the
 * mapped problem.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// Host pairs partners by hand, tapping two players at a time. The fallback switch is
    /// passed along with each pairing.
    /// </summary>
    public sealed class CompHostPartnersSheet : CompCardSheet
    {
        private readonly CompetitionDetail _c;
        /// <summary>
        /// Takes the first id, the second id and the fallback flag; only the Ok of its result is
        /// read.
        /// </summary>
        private readonly Func<string, string, bool, Awaitable<Res<bool>>> _pair;
        private readonly Action _done;
        /// <summary>
        /// User id of the pending first pick, or null when none is selected. Tap compares it by
        /// plain string equality, while Paint matches it through Person.Is.
        /// </summary>
        private string _first;
        /// <summary>
        /// Updated by the switch's change callback and read at the moment the second player is
        /// tapped.
        /// </summary>
        private bool _fallback;
        private bool _busy;
        private KkScroll _list;
        private Label _hint, _problem;
        private KkSwitch _switch;

        public CompHostPartnersSheet(CompetitionDetail c,
            Func<string, string, bool, Awaitable<Res<bool>>> pair, Action done)
        {
            _c = c; _pair = pair; _done = done; W = 560; H = 340;
        }

        protected override void Build()
        {
            MakeCard(T("r22comp.partner.host_title"));
            _hint = CompUi.Line("", 11, KkFont.BodyBold, KkColors.Gold300, 18, TextAnchor.MiddleCenter, 7);
            Card.Add(_hint);
            var toggle = CompViews.Row(28);
            var tl = Kk.Text(T("r22comp.partner.fallback_label"), 11, KkFont.BodyBold,
                KkColors.TextSecondary, TextAnchor.MiddleLeft);
            tl.style.flexGrow = 1; Kk.Fit(tl, 7); toggle.Add(tl);
            _switch = new KkSwitch(false, on => _fallback = on);
            toggle.Add(_switch);
            Card.Add(toggle);
            _list = new KkScroll { ThumbAtRest = true };
            _list.style.flexGrow = 1;
            Card.Add(_list);
            _problem = Kk.Text("", 10.5f, KkFont.BodyBold, KkColors.StateDanger, TextAnchor.MiddleCenter);
            Kk.Show(_problem, false);
            Card.Add(_problem);
            Card.Add(Buttons(new KkButton(T("r22comp.close"), () => Close(), ButtonStyle.Ghost,
                W - 36, 36, 14, 12, KkFont.BodyBold, Cue.PanelClose)));
            Paint();
        }

        private void Paint()
        {
            _hint.text = _first == null
                ? T("r22comp.partner.host_pick_first")
                : T("r22comp.partner.host_pick_second", CompLabels.Name(_c.PersonOf(_first)));
            // The whole grid is discarded and rebuilt on each call, so highlights and partner
            // chips reflect the competition as it is at this call.
            _list.Clear(true);
            var grid = CompViews.Row(0);
            grid.style.flexWrap = Wrap.Wrap; grid.style.justifyContent = Justify.SpaceBetween;
            // Fits two cells per row: with W at 560, (560 - 36 - 8) / 2 gives 258, and
            // SpaceBetween leaves the 8 between them.
            float cell = (W - 36 - 8) / 2;
            foreach (var e in _c.Entries)
            {
                // The host sees every Ok human entry, including players who are already paired.
                if (e.Person.IsComputer || e.Out) continue;
                var cellRow = CompViews.Row(32);
                cellRow.style.width = cell; cellRow.style.marginBottom = 4;
                cellRow.style.paddingLeft = 8; cellRow.style.paddingRight = 8;
                Kk.Radius(cellRow, 10);
                bool mine = _first != null && e.Person.Is(_first);
                cellRow.style.backgroundColor = mine
                    ? KkColors.GlassFillStrong : KkColors.GlassFill;
                if (mine) Kk.Border(cellRow, KkColors.Coral);
                var name = Kk.Text(
                    (e.Queue.HasValue ? e.Queue.Value + " · " : "") + CompLabels.Name(e.Person), 12,
                    KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleLeft);
                name.style.flexGrow = 1; Kk.Fit(name, 7); cellRow.Add(name);
                // The arrow and colour of the chip depend on the fellBack flag that PartnerOf
                // returns. The chip is capped at 45% of the cell so the name keeps room.
                var (who, fellBack) = _c.PartnerOf(e.Person.UserId);
                if (who != null)
                {
                    var chip = Kk.Text((fellBack ? "⇄ " : "→ ") + CompLabels.Name(who.Person),
                        10, KkFont.BodyMedium,
                        fellBack ? KkColors.StateSuccess : KkColors.TextSecondary,
                        TextAnchor.MiddleLeft);
                    chip.style.maxWidth = cell * 0.45f;
                    Kk.Fit(chip, 6.5f);
                    cellRow.Add(chip);
                }
                string id = e.Person.UserId;
                Kk.Tap(cellRow, () => Tap(id), Cue.Confirm);
                grid.Add(cellRow);
            }
            _list.Add(grid);
        }

        private async void Tap(string userId)
        {
            if (_busy) return;
            // The first tap only records the selection and repaints; nothing is saved until a
            // second, different player is tapped.
            if (_first == null) { _first = userId; Paint(); return; }
            if (_first == userId) { _first = null; Paint(); return; }
            _busy = true;
            Res<bool> r;
            // Exceptions become a FAILED result so they share the failure path below.
            try { r = await _pair(_first, userId, _fallback); }
            catch (Exception ex)
            {
                Debug.LogWarning("[Partners] " + ex.Message);
                r = new Res<bool>("FAILED");
            }
            _busy = false;
            if (r.Ok)
            {
                Feedback.Play(Cue.Confirm);
                KkToast.Show(Card, T("r22comp.partner.saved"), H - 40);
                // Non-fallback pairings are written into both local entries right away, so the
                // repaint below shows them. Fallback pairings are not written here, so their chips
                // show whatever PartnerOf reports.
                if (!_fallback)
                {
                    var a = _c.EntryOf(_first); var b = _c.EntryOf(userId);
                    if (a != null && b != null)
                    { a.PartnerUserId = b.Person.UserId; b.PartnerUserId = a.Person.UserId; }
                }
                // The selection resets only on success; after a failure the first pick stays
                // highlighted so the host can try another second player.
                _first = null;
                _done?.Invoke();
                Paint();
                return;
            }
            Feedback.Play(Cue.Notice);
            _problem.text = CompLabels.Problem(r.Key);
            Kk.Show(_problem, true);
        }
    }
}
