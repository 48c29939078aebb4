/*
 * Builds the end-of-round overlay. The constructor first works out who took part in the round and
 * each seat's total before it. It then assembles a title, the revealed-card chips, a column
 * header, one animated row per seat and a footer with buttons and an optional countdown. Every row
 * reads from the shared view's totals and from one RoundResult, and each row's numbers count up
 * shortly after the row slides in. Advancing always goes through one guarded method, so the timer
 * and the continue button together fire the callback at most once.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Bint
{
    /// <summary>نتيجة الجولة: الورق المأخوذ يُفتح ويُحسب.
    ///
    /// البطاقتان الدالّتان (Q♠ و10♦، وتتضاعف قيمتهما إن كُشفتا) ثم القلوب كرزمة، ثم الأرقام:
    /// نقاط الورق ← الأثر ← الفرق ← الحصيلة من ← إلى. المُستلم الإجباري يُعلَن بشارة.
    ///
    /// الصفوف مرتّبة تصاعدياً بالمجموع.
    /// </summary>
    internal sealed class BintRoundResult
    {
        // عروض الأعمدة.
        private const float ColPlace = 44, ColPlayer = 140, ColTricks = 40, ColTaken = 150,
                            ColPoints = 54, ColLine = 118, ColDelta = 66, ColLedger = 80;

        /// <summary>
        /// The view is read throughout; its N, Totals, Me, History, Dealer and GameEnds are treated
        /// as already including the round shown.
        /// </summary>
        readonly BintView _v;
        readonly SeatProfile[] _cast;
        readonly System.Action _onNext;
        readonly VisualElement _root;
        /// <summary>
        /// The round being displayed. It is never null after construction, because an empty seat
        /// list stands in when the view has no last round.
        /// </summary>
        readonly RoundResult _res;
        /// <summary>
        /// Every seat is true unless the round is flagged Fasl and a matching history entry says
        /// otherwise.
        /// </summary>
        readonly bool[] _in;       // شارك في هذه الجولة
        /// <summary>
        /// For participants this is Totals minus the round's Delta; for seats that sat out it
        /// equals Totals, so their ledger never animates.
        /// </summary>
        readonly int[] _before;    // المجموع قبل
        /// <summary>
        /// Places come from the current totals and are shared by the title chip, the place column
        /// and the first-place highlight.
        /// </summary>
        readonly int[] _places;
        /// <summary>
        /// Holds the countdown tween; it stays default when autoSeconds is zero or less, which is
        /// why Next checks isAlive before stopping it.
        /// </summary>
        Tween _timer;
        /// <summary>
        /// Footer creates this label and the bar below only when the countdown is on, and the
        /// countdown tween rewrites both every frame.
        /// </summary>
        Label _nextLabel;
        VisualElement _bar;
        /// <summary>
        /// Set by the first call to Next, so later button presses or a late timer completion do
        /// nothing.
        /// </summary>
        bool _fired;

        /// <summary>
        /// Static entry point that returns only the root element; the instance stays reachable
        /// through the button and tween callbacks that capture it.
        /// </summary>
        public static VisualElement Build(BintView v, SeatProfile[] cast, int autoSeconds,
                                          System.Action onNext, System.Action onLedger)
            => new BintRoundResult(v, cast, autoSeconds, onNext, onLedger)._root;

        /// <summary>
        /// Participation must run before _before is filled, because seats that sat out keep their
        /// current total.
        /// </summary>
        BintRoundResult(BintView v, SeatProfile[] cast, int autoSeconds, System.Action onNext, System.Action onLedger)
        {
            _v = v;
            _cast = cast;
            _onNext = onNext;
            // With no last round an empty result is used, so every Seat lookup falls back to a
            // default SeatRound.
            _res = v.Last ?? new RoundResult { Seats = System.Array.Empty<SeatRound>() };
            _in = new bool[v.N];
            _before = new int[v.N];
            Participation();
            // Example: a participating seat now at 40 with a Delta of -12 had 52 before, while a
            // seat that sat out stays at 40.
            for (int i = 0; i < v.N; i++)
                _before[i] = v.Totals[i] - (_in[i] ? Seat(i).Delta : 0);
            // الرتبة تبقى على المجموع الحالي — الجولة المعروضة داخلة فيه.
            _places = BintPanelUi.Places(v.Totals);

            _root = BintPanelUi.Overlay("bint-round-result");
            var scrim = H.Scrim(BintPanelUi.Scrim);
            _root.Add(scrim);
            // The scrim fades in over 0.14 seconds, faster than the panel's own 0.24 second
            // entrance.
            KkMotion.Opacity(scrim, 0, 1, 0.14f);

            // With more than four seats, rows shrink from 47 to 38 pixels, and avatars and some
            // fonts get smaller as well.
            bool compact = v.N > 4;
            var wrap = H.Panel(ColPlace, 14, 756, 362);
            var panel = H.Surface(wrap);
            H.Pad(panel, 22, 14, 22, 0);
            panel.style.alignItems = UnityEngine.UIElements.Align.Stretch;
            panel.Add(Title());
            panel.Add(Reveals());
            panel.Add(Head());
            var body = H.Column(UnityEngine.UIElements.Align.Stretch);
            // Rows follow ascending totals, so row index i is not the seat number; the seat comes
            // from order[i].
            var order = Order();
            // Stays -1 unless some seat's Kind is Collect; if several were, the one lowest in the
            // table is kept.
            int collector = -1;
            for (int i = 0; i < order.Length; i++)
            {
                var sr = Seat(order[i]);
                if (sr.Kind == RoundKind.Collector) collector = sr.Seat;
                var row = Row(sr, compact);
                body.Add(row);
                // يدخل صفّاً صفّاً ثم تُعَدّ أرقامه.
                KkMotion.Enter(row, 0.16f + 0.07f * i, rise: 8, duration: 0.24f);
                // Each row starts 0.07 seconds after the one before, and its numbers start 0.14
                // seconds after the row; the third row (i = 2) enters at 0.30 and counts from
                // 0.44.
                Numbers(row, sr, 0.3f + 0.07f * i);
            }
            panel.Add(body);
            panel.Add(BintPanelUi.Spacer());
            panel.Add(Footer(autoSeconds, onLedger));
            _root.Add(wrap);
            // t runs from 0 to 1 over 0.24 seconds, fading the panel in, raising it from 18 pixels
            // below and scaling it from 0.98 to 1; at t = 0.5 it sits 9 pixels low at scale 0.99.
            Tween.Custom(wrap, 0f, 1f, 0.24f, (e, t) =>
            {
                e.style.opacity = t;
                e.style.translate = new Translate(0, 18f * (1f - t));
                float sc = 0.98f + 0.02f * t;
                e.style.scale = new Scale(new Vector2(sc, sc));
            }, Ease.OutCubic);

            // المستلم الإجباري: بشارة لا قرار.
            if (collector >= 0) Flourish(collector);
            else Sound();
            // Must come after Footer, because the countdown callback writes to _bar and
            // _nextLabel, which Footer creates under the same autoSeconds > 0 condition.
            Countdown(autoSeconds);
        }

        /// <summary>
        /// In a normal round every seat counts as in; only Fasl rounds look participation up.
        /// </summary>
        void Participation()
        {
            for (int i = 0; i < _v.N; i++) _in[i] = true;
            if (!_res.Fasl) return;
            // Participants is indexed in step with History, so the entry k matched by round number
            // selects row k; if no entry matches, every seat stays in.
            var parts = BintPanelUi.Participants(_v, out _);
            for (int k = 0; k < _v.History.Count; k++)
                if (_v.History[k].Round != _res.Round) continue;
                else { for (int i = 0; i < _v.N; i++) _in[i] = parts[k][i]; return; }
        }

        /// <summary>
        /// A linear lookup by seat. A seat missing from the result gets a fresh SeatRound with only
        /// Seat set, so its other fields keep their defaults.
        /// </summary>
        SeatRound Seat(int seat)
        {
            foreach (var sr in _res.Seats) if (sr.Seat == seat) return sr;
            return new SeatRound { Seat = seat };
        }

        /// <summary>الترتيب التصاعدي بالمجموع، وعند التعادل بالمقعد.</summary>
        int[] Order()
        {
            var o = new int[_v.N];
            for (int i = 0; i < o.Length; i++) o[i] = i;
            // Array.Sort is not stable, so the seat index breaks ties to keep the order fixed;
            // totals {30, 10, 30, 5} give the order {3, 1, 0, 2}.
            System.Array.Sort(o, (a, b) =>
            {
                int c = _v.Totals[a].CompareTo(_v.Totals[b]);
                return c != 0 ? c : a.CompareTo(b);
            });
            return o;
        }

        string Name(int seat) => BintPanelUi.Name(_cast, _v.N, seat);

        // ─── العنوان ───────────────────────────────────────────

        VisualElement Title()
        {
            var row = BintPanelUi.RowRead(UnityEngine.UIElements.Align.Center);
            row.style.height = 34;
            // The round title may shrink within the row and fits down to 14 pt, so the chips after
            // it keep their room.
            var round = Kk.Text(BintPanelUi.T("rr.title", _res.Round), 26, KkFont.Title,
                new Color?(KkColors.TextPrimary), align: TextAnchor.MiddleRight, wrap: false);
            round.style.flexShrink = 1;
            round.style.height = 34;
            Kk.Fit(round, minSize: 14);
            row.Add(round);
            row.Add(H.Gap(12));
            row.Add(BintPanelUi.Chip(BintPanelUi.T("rr.dir", BintPanelUi.T(BintPanelUi.DirKey(_v.Dir))),
                                     KkColors.GlassFill, KkColors.TextSecondary, 11, KkColors.GlassStroke));
            // The Fasl chip is shown only when the displayed round carries the Fasl flag.
            if (_res.Fasl)
            {
                row.Add(H.Gap(8));
                row.Add(BintPanelUi.Chip(BintPanelUi.T("fasl_tag"), KkColors.Gold500, KkColors.TextInverse, 11));
            }
            // مركز اللاعب المحلي ومجموعه.
            row.Add(BintPanelUi.Spacer());
            // When there is no local seat (Me below zero), the own-place chip is left out.
            int me = _v.Me;
            if (me < 0) return row;
            // Tied chooses the wording for a shared place; both keys receive the place, the seat
            // count and the formatted total.
            var mine = BintPanelUi.Chip(
                BintPanelUi.Tied(_v.Totals, me)
                    ? BintPanelUi.T("ledger.mine_tied", _places[me], _v.N, H.Num(_v.Totals[me]))
                    : BintPanelUi.T("ledger.mine", _places[me], _v.N, H.Num(_v.Totals[me])),
                KkColors.WithAlpha(KkColors.Gold500, 0.18f), KkColors.Gold300, 12, KkColors.Gold500);
            mine.name = "mine";
            row.Add(mine);
            return row;
        }

        // ─── بطاقات دالّة الدور ────────────────────────────────

        VisualElement Reveals()
        {
            var row = BintPanelUi.RowRead(UnityEngine.UIElements.Align.Center);
            row.style.height = 24;
            row.style.marginTop = 4;
            // Each revealer is a seat index, or negative when that card was not revealed.
            int qr = _res.QueenRevealer, tr = _res.TenRevealer;
            // When neither card was revealed, a single neutral chip replaces both revealer chips.
            if (qr < 0 && tr < 0)
            {
                row.Add(BintPanelUi.Chip(BintPanelUi.T("rr.no_reveal"), KkColors.GlassFill, KkColors.TextSecondary, 11));
                return row;
            }
            if (qr >= 0)
            {
                row.Add(BintPanelUi.Chip(BintPanelUi.T("rr.q_by", Name(qr)),
                                         KkColors.WithAlpha(KkColors.Gold500, 0.18f), KkColors.Gold300, 11, KkColors.Gold500));
                row.Add(H.Gap(8));
            }
            if (tr >= 0)
            {
                row.Add(BintPanelUi.Chip(BintPanelUi.T("rr.t_by", Name(tr)),
                                         KkColors.WithAlpha(KkColors.Gold500, 0.18f), KkColors.Gold300, 11, KkColors.Gold500));
                row.Add(H.Gap(8));
            }
            // الشخص نفسه يقلب البطاقتين — النداء يضرب ×2.
            if (qr >= 0 && qr == tr)
                row.Add(BintPanelUi.Chip(BintPanelUi.T("rr.hearts2"), KkColors.Gold500, KkColors.TextInverse, 11));
            return row;
        }

        // ─── الرأس والصفوف ────────────────────────────────────

        VisualElement Head()
        {
            // Header cells use the same width constants as the row cells so the columns line up;
            // the place and ledger titles are gold to match their cells.
            var row = BintPanelUi.RowRead(UnityEngine.UIElements.Align.Center);
            row.style.marginTop = 8;
            row.style.marginBottom = 3;
            row.style.height = 16;
            H.Pad(row, 10, 0, 10, 0);
            var c = KkColors.TextSecondary;
            row.Add(Head("rr.col_place", ColPlace, TextAnchor.MiddleCenter, KkColors.Gold300));
            row.Add(Head("rr.col_player", ColPlayer, TextAnchor.MiddleRight, c));
            row.Add(Head("rr.col_tricks", ColTricks, TextAnchor.MiddleCenter, c));
            row.Add(Head("rr.col_cards", ColTaken, TextAnchor.MiddleCenter, c));
            row.Add(Head("rr.col_points", ColPoints, TextAnchor.MiddleCenter, c));
            row.Add(Head("rr.col_line", ColLine, TextAnchor.MiddleCenter, c));
            row.Add(Head("rr.col_delta", ColDelta, TextAnchor.MiddleCenter, c));
            row.Add(Head("rr.col_ledger", ColLedger, TextAnchor.MiddleCenter, KkColors.Gold300));
            return row;
        }

        /// <summary>
        /// Static overload building one header label in 10 pt body text.
        /// </summary>
        static Label Head(string key, float w, TextAnchor align, Color c)
            => BintPanelUi.Cell(BintPanelUi.T(key), w, 10, KkFont.Body, c, align);

        VisualElement Row(SeatRound sr, bool compact)
        {
            int seat = sr.Seat;
            bool gets = sr.Kind == RoundKind.Collector;
            // The border is gold and 1.5 pixels wide for the forced collector, softer gold for the
            // local player and a plain stroke for everyone else.
            var row = Kk.Solid(H.RowFill, 12,
                gets ? KkColors.Gold500 : seat == _v.Me ? KkColors.WithAlpha(KkColors.Gold300, 0.55f) : KkColors.GlassStroke,
                gets ? 1.5f : 1f);
            // In right-to-left layouts the row is reversed, so the place column stays at the
            // reading start.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = UnityEngine.UIElements.Align.Center;
            row.style.height = compact ? 38 : 47;
            row.style.marginBottom = 4;
            H.Pad(row, 10, 0, 10, 0);
            if (!_in[seat]) row.style.opacity = 0.55f;   // خارج هذه الجولة
            row.Add(PlaceCell(seat, compact));
            row.Add(PlayerCell(seat, compact));
            row.Add(BintPanelUi.Cell(sr.Tricks.ToString(), ColTricks, 15, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter));
            row.Add(TakenCell(sr));
            // The points and delta labels start at "0" and are named so Numbers can query them;
            // for the two collect kinds, card points are greyed and set to 0.4 opacity.
            var pts = BintPanelUi.Cell("0", ColPoints, 16, KkFont.Title,
                sr.Kind == RoundKind.Collector || sr.Kind == RoundKind.Collected ? KkColors.TextSecondary : KkColors.TextPrimary, TextAnchor.MiddleCenter);
            pts.name = "points";
            if (sr.Kind == RoundKind.Collector || sr.Kind == RoundKind.Collected) pts.style.opacity = 0.4f;
            row.Add(pts);
            row.Add(LineCell(sr));
            var delta = BintPanelUi.Cell("0", ColDelta, compact ? 16 : 18, KkFont.Title, BintPanelUi.Good(sr.Delta), TextAnchor.MiddleCenter);
            delta.name = "delta";
            // A seat outside the round shows a dash instead of a delta, and Numbers never counts
            // over it.
            if (!_in[seat]) { delta.text = "—"; delta.style.color = KkColors.TextSecondary; }
            row.Add(delta);
            // الحصيلة: خانة بصبغة ذهبية في الأخير.
            var ledger = Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.13f), 8,
                KkColors.WithAlpha(KkColors.Gold500, 0.35f), 1);
            ledger.style.width = ColLedger;
            ledger.style.height = compact ? 28 : 34;
            ledger.style.justifyContent = UnityEngine.UIElements.Justify.Center;
            ledger.style.flexShrink = 0;
            // Left empty here; Numbers fills it with the "before → after" text.
            var led = BintPanelUi.Cell("", 78, 13, KkFont.Body, KkColors.Gold300, TextAnchor.MiddleCenter);
            led.name = "ledger";
            ledger.Add(led);
            row.Add(ledger);
            return row;
        }

        VisualElement PlaceCell(int seat, bool compact)
        {
            var c = H.Column(UnityEngine.UIElements.Align.Center);
            c.style.width = ColPlace;
            // Only place 1 gets a gold disc with inverse text; every other place uses the stronger
            // glass fill.
            bool first = _places[seat] == 1;
            var num = Kk.Solid(first ? KkColors.Gold500 : KkColors.GlassFillStrong, 11,
                KkColors.GlassStroke, 1);
            num.style.width = 22; num.style.height = 22;
            var l = Kk.Text(_places[seat].ToString(), 12, KkFont.Number,
                new Color?(first ? KkColors.TextInverse : KkColors.TextPrimary), align: TextAnchor.MiddleCenter, wrap: false);
            Kk.Fill(l);
            num.Add(l);
            c.Add(num);
            // A tied total adds a small warning-coloured label under the place number.
            if (BintPanelUi.Tied(_v.Totals, seat))
                c.Add(H.Text(BintPanelUi.T("rr.tied"), compact ? 8 : 9, KkFont.Body, KkColors.StateWarning));
            return c;
        }

        VisualElement PlayerCell(int seat, bool compact)
        {
            var prof = BintPanelUi.Prof(_cast, _v.N, seat);
            var row = BintPanelUi.RowRead(UnityEngine.UIElements.Align.Center);
            row.style.width = ColPlayer;
            row.Add(H.Avatar(prof.Avatar, compact ? 26 : 32));
            row.Add(H.Gap(8));
            var n = Kk.Text(prof.DisplayName, 13, KkFont.Body,
                new Color?(seat == _v.Me ? KkColors.Gold300 : KkColors.TextPrimary), align: TextAnchor.MiddleRight, wrap: false);
            n.style.width = 90;
            n.style.height = 20;
            n.style.flexShrink = 1;
            // The name may shrink inside its 90-pixel box and fits down to 8 pt.
            Kk.Fit(n, 8);
            row.Add(n);
            return row;
        }

        /// <summary>تفصيل ما أخذ: الدالّتان بلقطة البطاقة، والقلوب رزمة.</summary>
        VisualElement TakenCell(SeatRound sr)
        {
            var row = BintPanelUi.RowRead(UnityEngine.UIElements.Align.Center);
            row.style.width = ColTaken;
            row.style.justifyContent = UnityEngine.UIElements.Justify.Center;
            int hearts = 0;
            bool hasQ = false, hasT = false;
            // Each card id is classified once: hearts are counted, the two special cards are
            // flagged and any other card is ignored.
            foreach (int k in sr.Cards)
            {
                if (Bc.IsHeart(k)) hearts++;
                else if (k == Bc.QueenOfSpades) hasQ = true;
                else if (k == Bc.TenOfDiamonds) hasT = true;
            }
            // A revealed card shows its doubled value in gold: 26 instead of 13 for the queen, 20
            // instead of 10 for the ten.
            if (hasQ) row.Add(Pip(Bc.QueenOfSpades, _res.QueenRevealer >= 0 ? 26 : 13, _res.QueenRevealer >= 0));
            if (hasT) row.Add(Pip(Bc.TenOfDiamonds, _res.TenRevealer >= 0 ? 20 : 10, _res.TenRevealer >= 0));
            if (hearts > 0)
            {
                // The hearts bundle gets a ×2 mark only when a single seat revealed both cards,
                // the same rule the Reveals row uses for its chip.
                bool mult = _res.QueenRevealer >= 0 && _res.QueenRevealer == _res.TenRevealer;
                var group = BintPanelUi.RowRead(UnityEngine.UIElements.Align.Center);
                group.style.marginLeft = 5; group.style.marginRight = 5;
                group.Add(KkUi.Icon("heart", 15));
                group.Add(H.Gap(3));
                group.Add(H.Text(hearts.ToString(), 14, KkFont.Title, KkColors.TextPrimary));
                if (mult)
                {
                    group.Add(H.Gap(3));
                    group.Add(H.Text("×2", 11, KkFont.Title, KkColors.Gold300));
                }
                row.Add(group);
            }
            // A seat that took none of the scoring cards shows a dash.
            if (!hasQ && !hasT && hearts == 0)
                row.Add(H.Text("—", 13, KkFont.BodyBold, KkColors.TextSecondary));
            return row;
        }

        /// <summary>
        /// Shows the card face next to its value; declared values are drawn in gold.
        /// </summary>
        static VisualElement Pip(int card, int value, bool declared)
        {
            var pip = BintPanelUi.RowRead(UnityEngine.UIElements.Align.Center);
            pip.style.marginLeft = 5; pip.style.marginRight = 5;
            pip.Add(H.CardFace(card, 22));
            pip.Add(H.Gap(4));
            pip.Add(H.Text(value.ToString(), 14, KkFont.Title, declared ? KkColors.Gold300 : KkColors.TextPrimary));
            return pip;
        }

        /// <summary>خانة الأثر: «خارج» لمن لم يشارك، وإلا شارة الأثر.</summary>
        VisualElement LineCell(SeatRound sr)
        {
            var c = BintPanelUi.RowRead(UnityEngine.UIElements.Align.Center);
            c.style.width = ColLine;
            c.style.justifyContent = UnityEngine.UIElements.Justify.Center;
            if (!_in[sr.Seat])                                  // خارج هذه الجولة
            {
                c.Add(H.Text(BintPanelUi.T("rr.out"), 11, KkFont.BodyBold, KkColors.TextSecondary));
                return c;
            }
            c.Add(EffectChip(sr, ColLine));
            return c;
        }

        /// <summary>شارة الأثر وحدها، و«—» لمن لا أثر له.</summary>
        internal static VisualElement EffectChip(SeatRound sr, float width)
        {
            // text stays null for any kind not listed, and such seats get a plain dash instead of
            // a chip.
            string text = null;
            var bg = KkColors.GlassFill;
            var color = KkColors.TextPrimary;
            switch (sr.Kind)
            {
                case RoundKind.MinusSuccess:
                    text = BintPanelUi.T("rr.minus_ok", H.Signed(sr.Delta));
                    bg = KkColors.WithAlpha(KkColors.StateSuccess, 0.22f);
                    color = KkColors.StateSuccess;
                    break;
                // MinusFail shows the MinusPenalty field, while every other kind shows Delta.
                case RoundKind.MinusFail:
                    text = BintPanelUi.T("rr.minus_fail", H.Signed(sr.MinusPenalty));
                    bg = KkColors.WithAlpha(KkColors.StateDanger, 0.22f);
                    color = KkColors.StateDanger;
                    break;
                case RoundKind.NoTrickBonus:
                    text = BintPanelUi.T("rr.no_tricks", H.Signed(sr.Delta));
                    bg = KkColors.WithAlpha(KkColors.StateSuccess, 0.22f);
                    color = KkColors.StateSuccess;
                    break;
                case RoundKind.Collector:
                    text = BintPanelUi.T("rr.collect", H.Signed(sr.Delta));
                    bg = KkColors.Gold500;
                    color = KkColors.TextInverse;
                    break;
                // Collected reuses the collect wording but takes the danger colours.
                case RoundKind.Collected:
                    text = BintPanelUi.T("rr.collect", H.Signed(sr.Delta));
                    bg = KkColors.WithAlpha(KkColors.StateDanger, 0.22f);
                    color = KkColors.StateDanger;
                    break;
            }
            if (text == null)
                return H.Text("—", 13, KkFont.BodyBold, KkColors.TextSecondary);
            var chip = BintPanelUi.Chip(text, bg, color, 10);
            chip.style.maxWidth = width;                        // لا تطِل على العمود
            // Q returns the chip's first label; letting it shrink and fit down to 6 pt keeps long
            // translations within the width.
            var lb = chip.Q<Label>();
            lb.style.flexShrink = 1;
            Kk.Fit(lb, minSize: 6);
            return chip;
        }

        // ─── الأرقام التي تقلب ────────────────────────────────

        /// <summary>تعداد نقاط الورق والفرق، ثم الحصيلة من ← إلى.</summary>
        void Numbers(VisualElement row, SeatRound sr, float delay)
        {
            int seat = sr.Seat;
            // Points always count up from 0, even for seats that sat out; a seat with no card
            // points stays at 0.
            KkMotion.CountUp(row.Q<Label>("points"), 0, sr.CardPoints, 0.7f, v => v.ToString(), delay);
            // The delta counts only for participants, starting 0.1 seconds after the points.
            if (_in[seat])
                KkMotion.CountUp(row.Q<Label>("delta"), 0, sr.Delta, 0.8f, v => H.Signed((int)v), delay + 0.1f);
            // For seats that sat out, from and to are equal because _before kept their total.
            int from = _before[seat], to = _v.Totals[seat];
            var led = row.Q<Label>("ledger");
            // Example: from 52 to 40, the label reads "52 → 52" and then counts down to "52 → 40",
            // starting 0.2 seconds after the points.
            string prefix = from + " → ";
            led.text = prefix + from;
            // When the seat was out or its total did not change, the final text is set at once
            // with no count.
            if (_in[seat] && to != from)
                KkMotion.CountUp(led, from, to, 0.9f, v => prefix + v, delay + 0.2f);
            else
                led.text = prefix + to;
        }

        // ─── التذييل ──────────────────────────────────────────

        VisualElement Footer(int autoSeconds, System.Action onLedger)
        {
            var row = BintPanelUi.RowRead(UnityEngine.UIElements.Align.Center);
            // The footer row uses ColTricks (40) as its height and as the button height, and
            // ColPlayer as the primary button's width.
            row.style.height = ColTricks;
            row.style.marginBottom = 16;
            bool final = _v.GameEnds;
            // The primary button calls Next, so pressing it also stops the countdown.
            row.Add(new KkButton(BintPanelUi.T(final ? "rr.final" : "rr.continue"), Next,
                                 width: ColPlayer, height: ColTricks, radius: 14, fontSize: 14, font: KkFont.Body, cue: Cue.UiTap));
            row.Add(H.Gap(10));
            // The ledger callback may be null; the null-conditional call then does nothing.
            row.Add(new KkButton(BintPanelUi.T("rr.ledger"), () => onLedger?.Invoke(),
                                 kind: ButtonStyle.Ghost, width: 136, height: ColTricks, radius: 14, fontSize: 13, font: KkFont.Body, cue: Cue.UiTap));
            row.Add(H.Gap(14));
            if (autoSeconds > 0)
            {
                var track = Kk.Solid(KkColors.GlassFillStrong, 2);
                track.style.width = 120;
                track.style.height = 4;
                track.style.flexShrink = 0;
                // The bar starts at full width, absolutely placed inside its 120-pixel track, and
                // the countdown narrows it.
                _bar = KkUi.Coral(2);
                _bar.style.position = Position.Absolute;
                _bar.style.left = 0; _bar.style.top = 0; _bar.style.bottom = 0;
                _bar.style.width = Length.Percent(100);
                track.Add(_bar);
                row.Add(track);
                row.Add(H.Gap(10));
                // The label starts with the full second count and fits down to 7 pt.
                _nextLabel = Kk.Text(NextText(autoSeconds), 12, KkFont.BodyBold, new Color?(KkColors.TextSecondary), align: TextAnchor.MiddleRight, wrap: false);
                _nextLabel.style.flexGrow = 1;
                _nextLabel.style.flexShrink = 1;
                Kk.Fit(_nextLabel, 7);
                row.Add(_nextLabel);
            }
            return row;
        }

        string NextText(int seconds)
        {
            // Game end comes first, then pending Fasl seats, and only otherwise is the next dealer
            // named.
            if (_v.GameEnds) return BintPanelUi.T("rr.final_in", seconds);
            if (_v.FaslSeats.Length > 0) return BintPanelUi.T("rr.fasl_in", seconds);
            // The seat after the dealer wraps around: with N = 4 and Dealer = 3 it names seat 0.
            return BintPanelUi.T("rr.next_in", seconds, Name((_v.Dealer + 1) % _v.N));
        }

        void Countdown(int autoSeconds)
        {
            // With no positive duration there is no timer, so only the buttons can advance.
            if (autoSeconds <= 0) return;
            int shown = autoSeconds;                     // يتغيّر النص مرة كل ثانية فقط
            // With a linear ease, t runs from 0 to autoSeconds over autoSeconds seconds, so t is
            // the elapsed time; at t = 2.5 of 10 the bar is 75% wide. On completion, Next runs
            // through the target overload.
            _timer = Tween.Custom(_root, 0f, autoSeconds, autoSeconds, (e, t) =>
            {
                _bar.style.width = Length.Percent(100f * (1f - t / autoSeconds));
                // Rounded up so the label shows whole seconds left: with 10 seconds and t = 2.3 it
                // shows 8.
                int s = Mathf.CeilToInt(autoSeconds - t);
                if (s == shown) return;
                shown = s;
                _nextLabel.text = NextText(s);
            }, Ease.Linear).OnComplete(this, r => r.Next());
        }

        /// <summary>التالي مرة واحدة — المؤقت أو الزر، أيّهما أسبق.</summary>
        void Next()
        {
            // Both the timer completion and the continue button reach this method; only the first
            // call passes.
            if (_fired) return;
            _fired = true;
            // The timer is stopped so a button press also ends the bar and label updates.
            if (_timer.isAlive) _timer.Stop();
            _onNext?.Invoke();
        }

        // ─── الصوت ────────────────────────────────────────────

        void Sound()
        {
            // Only the local seat's own delta chooses the cue, so there is no sound without a
            // local seat.
            if (_v.Me < 0) return;
            int d = Seat(_v.Me).Delta;
            // Seats that sat out the round, or whose score did not change, also stay silent.
            if (!_in[_v.Me] || d == 0) return;
            // A negative delta plays the lose cue and a positive one the win cue.
            Feedback.Play(d < 0 ? Cue.RoundLose : Cue.RoundWin);
        }

        // ─── إعلان المستلم الإجباري ───────────────────────────

        void Flourish(int collector)
        {
            // Runs instead of Sound when a forced collector exists, so that round plays the
            // round-result cue.
            Feedback.Play(Cue.Notice);
            var banner = BintPanelUi.Chip(BintPanelUi.T("rr.collect_banner", Name(collector)),
                                          KkColors.Gold500, KkColors.TextInverse, 13);
            // The banner is centred over the whole overlay rather than the panel, then pops in
            // while confetti bursts on the root.
            var holder = H.CenterAt(1f, banner);
            _root.Add(holder);
            KkMotion.Pop(banner, 0.35f, 0.5f, 0.36f);
            UiConfetti.Burst(_root, 70, 0.3f);
        }
    }
}
