/*
 * Builds a modal sheet shown before joining a match already under way. It holds a title and status
 * line, a two-column grid of current participant totals, and a highlighted entry box with the
 * score the player would start on and the rule behind it. Below that come a note on timing and
 * fee, then confirm and postpone buttons. The constructor stores the JoinPreview and resolves the
 * game once, and the _bint flag it sets switches the status line and entry box to their Bint
 * wording. Build lays everything out at absolute positions inside a W×Hgt card, OnEnter animates
 * parts Build created, and Confirm or Postpone closes the sheet once, guarded by _decided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Social;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.KkMotion;

namespace Fenverel.Rooms
{
    /// <summary>سلّيب صغيرة تسأل قبل ما تدخل في وسط خوانة — وتعرض الدخول ومخطط النقاط.</summary>
    public sealed class LateJoinSheet : Sheet
    {
        /// <summary>
        /// Card width and height in panel units; every child is placed against these with a 24-unit
        /// inset, giving a content width of W - 48 = 512.
        /// </summary>
        private const float W = 560f;
        private const float Hgt = 334f;

        private readonly JoinPreview _p;
        private readonly string _roomName;
        private readonly Action _confirm;
        private readonly PlayingGame _game;
        private readonly bool _bint;

        private KkButton _go;
        private VisualElement _entry;
        /// <summary>
        /// Set by whichever of Confirm or Postpone runs first, so a second tap on either button
        /// does nothing.
        /// </summary>
        private bool _decided;

        public LateJoinSheet(JoinPreview preview, string roomName, Action confirm, string game = null)
        {
            _p = preview;
            _roomName = roomName;
            _confirm = confirm;
            // An explicit game argument wins over the preview's own Game; both may be null, and
            // FriendPlaying.Of receives whatever is left.
            _game = FriendPlaying.Of(game ?? preview?.Game);
            _bint = _game == PlayingGame.Bint;
        }

        /// <summary>عنوان السلّيب يتغيّر مع اللعبة.</summary>
        public static string TitleKey(string game)
        {
            // Resolves the same title key that Build uses, so a caller can show the title without
            // constructing the sheet.
            return FriendPlaying.LateJoinTitleKey(FriendPlaying.Of(game));
        }

        static string T(string key, params object[] args)
        {
            // Every string in the sheet goes through here as a localization key formatted with the
            // given arguments.
            return Loc.Tr(key, args);
        }

        protected override void Build()
        {
            // Top-left corner of the card on the panel; the shadow is added first at the same
            // rectangle so it sits beneath the card.
            float x = 142f;
            float y = 28f;

            Panel.Add(Kk.Shadow(x, y, W, Hgt, 24, 10f, 0.6f, 0f));
            var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22f, 90f)
                .Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            card.name = "late-join";
            Kk.Abs(card, x, y, W, Hgt);
            card.pickingMode = PickingMode.Position;
            Panel.Add(card);

            var title = Kk.Text(T(FriendPlaying.LateJoinTitleKey(_game)), 19f, KkFont.Title, KkColors.TextPrimary);
            Kk.Abs(title, 24f, 14f, W - 48f, 28f);
            Kk.Fit(title, 12f);
            card.Add(title);

            // When a room name is given it is put in front of the status with a " · " separator.
            string status = StatusLine(_p, _bint);
            if (!string.IsNullOrEmpty(_roomName))
            {
                status = _roomName + " · " + status;
            }
            var meta = Kk.Text(status, 12f, KkFont.Amiri, KkColors.Gold300);
            Kk.Abs(meta, 24f, 42f, W - 48f, 18f);
            Kk.Fit(meta, 9f);
            card.Add(meta);

            var scoresTitle = Kk.Text(T("join.late.scores"), 11f, KkFont.Amiri, KkColors.TextSecondary, TextAnchor.MiddleRight);
            Kk.Abs(scoresTitle, Kk.Dx(24f, W - 48f, W), 66f, W - 48f, 16f);
            card.Add(scoresTitle);

            // The score grid spans y 84 to 184, so the entry box at 190, the note at 258 and the
            // buttons at 290 stack without overlap.
            card.Add(Scores(24f, 84f, W - 48f));

            _entry = EntryBox(24f, 190f, W - 48f, 64f);
            card.Add(_entry);

            var note = Kk.Text(Note(), 11f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            Kk.Abs(note, 24f, 258f, W - 48f, 30f);
            Kk.Fit(note, 8f);
            card.Add(note);

            // Centres two 180-wide buttons with a 14 gap: (560 - 360 - 14) / 2 = 93, so postpone
            // starts at 93 and confirm at 93 + 194 = 287 before each x passes through Kk.Dx.
            float bx = (W - 2 * 180f - 14f) / 2f;
            _go = new KkButton(T("join.late.confirm"), Confirm, ButtonStyle.Primary, 180f, 38f, 14f, 14f, Fenverel.Core.UI.KkFont.Title, Cue.RoundWin);
            _go.name = "late-confirm";
            var postpone = new KkButton(T("join.late.postpone"), Postpone, ButtonStyle.Ghost, 180f, 38f);
            postpone.name = "late-postpone";
            Kk.Abs(_go, Kk.Dx(bx + 180f + 14f, 180f, W), 290f, 180f, 38f);
            Kk.Abs(postpone, Kk.Dx(bx, 180f, W), 290f, 180f, 38f);
            card.Add(_go);
            card.Add(postpone);
        }

        public static string StatusLine(JoinPreview p, bool bint)
        {
            // Bint shows only the current round; other games show the round out of Rounds, worded
            // for pairs or solo play.
            if (bint)
            {
                return T("join.late.status_bint", p.Round);
            }

            return T(p.Pairs ? "join.late.status_pairs" : "join.late.status_solo", p.Round, p.Rounds);
        }

        string Note()
        {
            // Timing is always shown; the fee part is appended only when StoreEconomy.NoStakes is
            // false, and a Fee of zero or less reads as free.
            string when = _p.When == JoinPreview.JoinsAt.NextMatch ? T("join.late.when_next_match") : T("join.late.when_next_round");
            if (StoreEconomy.NoStakes)
            {
                return when;
            }

            string fee = _p.Fee > 0 ? T("join.late.fee", RoomsText.Coins(_p.Fee)) : T("join.late.fee_free");
            return when + " · " + fee;
        }

        VisualElement Scores(float x, float y, float w)
        {
            var list = Kk.Box("scores");
            Kk.Abs(list, x, y, w, 100f);

            // Sorts a copy, so the preview's list keeps its order: ascending Total with ties
            // broken by seat, so the lowest total comes first.
            var order = new List<JoinPreview.Participant>(_p.Participants);
            order.Sort((a, b) => a.Total != b.Total ? a.Total.CompareTo(b.Total) : a.Seat.CompareTo(b.Seat));

            // Fills column by column: with 5 participants rows = ceil(5 / 2) = 3, so indexes 0–2
            // go in column 0 and 3–4 in column 1; with none, rows is clamped to 1 and no cells are
            // made.
            int cols = 2;
            int rows = Mathf.Max(1, Mathf.CeilToInt(order.Count / (float)cols));
            // Pairs games with team totals shrink the grid to 76 so the team line at y 80 fits in
            // the 100-high box. Rows are at most 24 high and centred: 3 rows in 100 give rowH 24
            // and top (100 - 72) / 2 = 14.
            float boxH = _p.Pairs && _p.TeamTotals != null ? 76f : 100f;
            float rowH = Mathf.Min(24f, boxH / rows);
            float top = Mathf.Max(0f, (boxH - rows * rowH) / 2f);
            float colW = (w - 10f) / cols;

            for (int i = 0; i < order.Count; i++)
            {
                JoinPreview.Participant p = order[i];
                int col = i / rows;
                int row = i % rows;

                // The cell whose seat matches the preview's own Seat gets a gold border; all
                // others use the glass stroke.
                var cell = Kk.Solid(KkColors.Faint(0.06f), 10f,
                    p.Seat == _p.Seat ? KkColors.WithAlpha(KkColors.Gold300, 0.6f) : KkColors.GlassStroke);
                // In right-to-left languages the row is reversed, so the dot and name stay on the
                // reading-start side and the total at the end.
                cell.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                cell.style.alignItems = Align.Center;
                cell.style.paddingLeft = 10f;
                cell.style.paddingRight = 10f;
                // Column 0 is placed at the far x and column 1 at 0 before Kk.Dx; with w = 512,
                // colW = 251, so column 0 starts at 261.
                float cellX = (cols - 1 - col) * (colW + 10f);
                Kk.Abs(cell, Kk.Dx(cellX, colW, w), top + row * rowH, colW, rowH - 3f);

                if (p.Team != null)
                {
                    var dot = Kk.Solid(TeamLook.Color(p.Team.Value), 4f);
                    dot.style.width = 8f;
                    dot.style.height = 8f;
                    dot.style.marginLeft = 4f;
                    dot.style.marginRight = 4f;
                    cell.Add(dot);
                }

                var name = Kk.Text(Who(p), 11.5f, KkFont.Amiri,
                    p.IsBot || p.Away ? KkColors.TextSecondary : KkColors.TextPrimary,
                    Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
                // The name grows and shrinks while the total stays a fixed 54 wide, so a long name
                // is fitted down to a minimum of 7 instead of pushing the score out.
                name.style.flexGrow = 1f;
                name.style.flexShrink = 1f;
                Kk.Fit(name, 7f);
                cell.Add(name);

                // A negative total is drawn in the success colour; zero and positive totals use
                // the normal text colour.
                var total = Kk.Text(Table.H.Num(p.Total), 12f, KkFont.Title,
                    p.Total < 0 ? KkColors.StateSuccess : KkColors.TextPrimary, TextAnchor.MiddleCenter);
                total.style.width = 54f;
                total.style.flexShrink = 0f;
                cell.Add(total);

                list.Add(cell);
            }

            // Each team becomes a "<team name> <number>" part, indexed by position in TeamTotals,
            // and the parts are joined with " · " on one line under the grid.
            if (_p.Pairs && _p.TeamTotals != null && _p.TeamTotals.Count > 0)
            {
                var parts = new List<string>();
                for (int i = 0; i < _p.TeamTotals.Count; i++)
                {
                    parts.Add(TeamLook.Name(i) + " " + Table.H.Num(_p.TeamTotals[i]));
                }

                var totals = Kk.Text(T("join.late.teams", string.Join(" · ", parts)), 11f, KkFont.Amiri, KkColors.TextSecondary, TextAnchor.MiddleCenter);
                Kk.Abs(totals, 0f, 80f, w, 18f);
                Kk.Fit(totals, 8f);
                list.Add(totals);
            }

            return list;
        }

        static string Who(JoinPreview.Participant p)
        {
            // Bots and participants without a name both show the computer label; an away player
            // keeps their name inside the left-table wording.
            if (p.IsBot || string.IsNullOrEmpty(p.Name))
            {
                return T("join.late.computer");
            }

            return p.Away ? T("join.late.left", p.Name) : p.Name;
        }

        VisualElement EntryBox(float x, float y, float w, float h)
        {
            var box = Kk.Solid(KkColors.WithAlpha(KkColors.Gold300, 0.1f), 14f,
                KkColors.WithAlpha(KkColors.Gold300, 0.55f));
            Kk.Abs(box, x, y, w, h);
            box.name = "entry";

            // Picks the headline and rule in priority order: Bint first, then a next-match join or
            // a missing EntryQaid, then the EntryKind values "newTeam" and "existingTeam", and
            // finally the solo wording.
            string headline;
            string line;
            if (_bint)
            {
                (headline, line) = BintEntry(_p);
            }
            else if (_p.When == JoinPreview.JoinsAt.NextMatch || _p.EntryQaid == null)
            {
                headline = T(_p.When == JoinPreview.JoinsAt.NextMatch ? "join.late.entry_next_match" : "join.late.entry_unknown");
                line = T("join.late.rule_none");
            }
            else if (_p.EntryKind == "newTeam")
            {
                // For a new team the headline shows EntryTeamQaid (0 when absent) and the rule
                // shows EntryQaid; the existing-team case swaps which value goes where.
                headline = T("join.late.entry_team", Table.H.Num(_p.EntryTeamQaid ?? 0));
                line = T("join.late.rule_team", Table.H.Num((int)_p.EntryQaid));
            }
            else if (_p.EntryKind == "existingTeam")
            {
                headline = T("join.late.entry", Table.H.Num((int)_p.EntryQaid));
                line = T("join.late.rule_existing_team", Table.H.Num(_p.EntryTeamQaid ?? 0));
            }
            else
            {
                headline = T("join.late.entry", Table.H.Num((int)_p.EntryQaid));
                line = T("join.late.rule_solo");
            }

            var head = Kk.Text(headline, 17f, KkFont.Title, KkColors.Gold300,
                TextAnchor.MiddleCenter);
            Kk.Abs(head, 12f, 6f, w - 24f, 28f);
            Kk.Fit(head, 10f);
            box.Add(head);

            var rule = Kk.Text(line, 11f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            Kk.Abs(rule, 12f, 36f, w - 24f, 20f);
            Kk.Fit(rule, 8f);
            box.Add(rule);
            return box;
        }

        /// <summary>عنوان الدخول وسطر القاعدة في البنت.</summary>
        public static (string Headline, string Line) BintEntry(JoinPreview p)
        {
            // A join at the next match and an unknown entry score both fall back to the solo rule
            // text.
            if (p.When == JoinPreview.JoinsAt.NextMatch)
            {
                return (T("join.late.entry_next_match_bint"), T("join.late.rule_solo"));
            }

            if (p.EntryQaid == null)
            {
                return (T("join.late.entry_unknown"), T("join.late.rule_solo"));
            }

            // EntryQaid is known to be non-null here; the cap rule shows joins + 1, so an entry of
            // 50 puts 51 in the rule line.
            int joins = (int)p.EntryQaid;
            return (T("join.late.entry_bint", Table.H.Num(joins)),
                BintEntryCapped(p) ? T("join.late.rule_bint_cap", Table.H.Num(joins + 1)) : T("join.late.rule_solo"));
        }

        /// <summary>هل نقاط الدخول أقل من نقاط المتصدّر زائد واحد.</summary>
        public static bool BintEntryCapped(JoinPreview p)
        {
            if (p.EntryQaid == null)
            {
                return false;
            }

            // Finds the highest total among everyone except the preview's own seat; int.MinValue
            // means no other participant was seen.
            int leader = int.MinValue;
            foreach (JoinPreview.Participant x in p.Participants)
            {
                if (x.Seat != p.Seat && x.Total > leader)
                {
                    leader = x.Total;
                }
            }

            // With no other participants the result is false. Example: other totals 40 and 55 with
            // an entry of 50 give leader 55, and 50 < 56, so it is capped; an entry of 56 would
            // not be.
            return leader != int.MinValue && (int)p.EntryQaid < leader + 1;
        }

        void Confirm()
        {
            if (_decided)
            {
                return;
            }

            // Marked as decided and closed before the callback runs, so the join action starts
            // after the sheet is dismissed and cannot fire twice.
            _decided = true;
            Close();
            _confirm?.Invoke();
        }

        void Postpone()
        {
            if (_decided)
            {
                return;
            }

            _decided = true;
            // The stage frame is read before Close, so the toast is hosted on the frame the sheet
            // was shown on, whatever Close changes.
            var frame = Stage.Frame;
            Close();
            KkToast.Show(frame, T("join.late.postponed"), 330f);
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            // _entry and _go are created in Build, so this relies on Build having run before the
            // sheet enters.
            KkMotion.Pop(_entry, 0.18f, 0.9f, 0.45f);
            _go.Shimmer(2.6f, 0.6f);
        }
    }
}
