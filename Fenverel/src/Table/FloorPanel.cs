/*
 * Builds a modal overlay that lists the melds of every seat that has descended, each seat beside
 * its avatar, name and descent score, and lets a tap extend one of those melds through the
 * controller. The constructor builds the scrim, panel, header, row container and hint slot once.
 * Refresh then rebuilds only the rows and the hint, and only when the move index or the selection
 * has changed. Fit rescales the row container after each layout pass, and MeldBox makes each
 * tappable box.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// <summary>I down sul tavolo: per ogni giocatore sceso una riga con le sue combinazioni, ciascuna in un box, e un tocco su un box estende proprio quella combinazione. Con gli aiuti attivi le combinazioni che la selezione può estendere hanno la cornice in rosso, e un suggerimento indica la prima.</summary>
    public sealed class FloorPanel
    {
        public readonly VisualElement Root;
        private readonly TableController _c;
        private readonly Action _onClose;
        private readonly VisualElement _rows;
        private readonly VisualElement _hint;
        /// <summary>
        /// Signature of the last rendered state. It is null until the first Refresh, so that first
        /// call always builds.
        /// </summary>
        private string _key;

        public FloorPanel(TableController c, Action onClose)
        {
            _c = c;
            _onClose = onClose;
            Root = Kk.Fill(Kk.Box("floor"));
            // Tapping the backdrop plays the close cue before closing, while the header close
            // button closes without a cue.
            VisualElement scrim = H.Scrim(new Color(0.043f, 0.012f, 0.027f, 0.55f), () => { Feedback.Play(Cue.PanelClose); _onClose(); });
            Root.Add(scrim);
            KkMotion.Opacity(scrim, 0f, 1f, 0.14f);

            VisualElement panel = H.Panel(102f, 53f, 640f, 284f);
            VisualElement inner = H.Surface(panel);
            H.Pad(inner, 22f, 18f, 22f, 18f);
            inner.style.alignItems = Align.FlexEnd;

            VisualElement header = H.Row();
            header.style.alignSelf = Align.Stretch;
            header.style.justifyContent = Justify.SpaceBetween;
            header.Add(new KkIconButton("close", 16f, () => _onClose()));
            header.Add(H.Text(H.T("game.floor_title"), 26f, KkFont.Title, KkColors.TextPrimary));
            inner.Add(header);
            inner.Add(H.Gap(0f, 12f));

            // Le righe si ridimensionano da sole per stare entro i 596×190 utili del pannello, ricalcolando a ogni cambio di layout.
            _rows = H.Column(Align.FlexEnd);
            _rows.style.flexGrow = 1f;
            _rows.style.flexShrink = 1f;
            _rows.style.overflow = Overflow.Hidden;
            _rows.RegisterCallback<GeometryChangedEvent>(Fit);
            inner.Add(_rows);
            _hint = H.Row();
            inner.Add(_hint);
            Root.Add(panel);
            KkMotion.Pop(panel, 0f, 0.94f, 0.26f);
            // This must come last, because Refresh fills _rows and _hint, which are only assigned
            // above.
            Refresh();
        }

        public void Refresh()
        {
            FenverelState s = _c.Game;
            // For example, move 7 with cards 3 and 12 selected gives "7|3,12", and an empty
            // selection gives "7|". When the state is unchanged, Refresh returns early and leaves
            // the UI as it is.
            string key = s.MoveIndex + "|" + string.Join(",", _c.Selected);
            if (key == _key)
            {
                return;
            }
            _key = key;
            _rows.Clear();
            _hint.Clear();
            int n = s.Config.SeatCount;
            // Percorrendo da chi viene dopo me fino a me, così io sto in fondo. Compaiono quanti sono scesi: chi ha più combinazioni resta comunque una riga sola.
            (Meld meld, int fit)? choice = null;
            int seen = 0;
            // With four seats, steps 1 to 4 visit seats 1, 2, 3 and 0, so seat 0 comes last.
            for (int step = 1; step <= n; step++)
            {
                int seat = step % n;
                if (!s.Descended[seat])
                {
                    continue;
                }
                List<Meld> these = new();
                foreach (Meld m in s.Melds)
                {
                    if (m.Owner == seat)
                    {
                        these.Add(m);
                    }
                }
                VisualElement line = H.Row();
                line.style.marginTop = seen++ > 0 ? 12f : 0f;
                VisualElement combos = H.Row();
                combos.style.flexShrink = 1f;
                // Melds are added newest first. No gap is placed before the first box added.
                for (int i = these.Count - 1; i >= 0; i--)
                {
                    Meld m = these[i];
                    // A value of -1 means the meld does not fit. With aids off every meld gets -1,
                    // so nothing is framed and no hint appears. Otherwise the value is the fitting
                    // card, which feeds the hint label.
                    int fit = _c.PlayAids ? _c.FitFor(m.Id) : -1;
                    // Only the first fitting meld in drawing order becomes the hint, which is the
                    // newest fitting meld of the earliest seat in the walk.
                    if (fit >= 0 && choice == null)
                    {
                        choice = (m, fit);
                    }
                    if (i < these.Count - 1)
                    {
                        combos.Add(H.Gap(14f, 0f));
                    }
                    combos.Add(MeldBox(m, fit >= 0));
                }
                line.Add(combos);
                line.Add(H.Gap(16f, 0f));
                VisualElement tag = H.Column();
                SeatProfile prof = SeatCast.At(n, seat);
                tag.Add(H.Avatar(prof.Avatar, 40f));
                tag.Add(H.Gap(0f, 4f));
                tag.Add(H.Text(prof.DisplayName, 11f, KkFont.Body, KkColors.TextPrimary));
                tag.Add(H.Gap(0f, 4f));
                VisualElement scoreTag = H.Capsule(KkColors.Gold500);
                H.Pad(scoreTag, 7f, 1f, 7f, 2f);
                scoreTag.Add(H.Text(s.DescentValues[seat].ToString(), 11f, KkFont.BodyBold, KkColors.TextInverse));
                tag.Add(scoreTag);
                line.Add(tag);
                _rows.Add(line);
            }
            if (choice is { } ch)
            {
                string ownerName = SeatCast.At(n, ch.meld.Owner).DisplayName;
                // The fitting card's suit is used as an index into this four-entry array, so
                // Kc.Suit must give 0 to 3 here.
                string suitLetter = new[] { "♠", "♥", "♦", "♣" }[(int)Kc.Suit(ch.fit)];
                string text = H.T(ch.meld.Kind == MeldKind.Run ? "game.floor_hint_run" : "game.floor_hint_set", Kc.RankLabel(ch.fit) + suitLetter, ownerName);
                VisualElement hint = H.Capsule(new Color(1f, 0.37f, 0.37f, 0.14f));
                hint.style.flexDirection = FlexDirection.Row;
                hint.style.alignItems = Align.Center;
                hint.style.marginTop = 8f;
                H.Pad(hint, 10f, 4f, 10f, 5f);
                hint.Add(H.Text(text, 12f, KkFont.BodyMedium, KkColors.TextPrimary));
                hint.Add(H.Gap(6f, 0f));
                hint.Add(KkUi.Icon("info", 14f));
                _hint.Add(hint);
                KkMotion.Pop(hint, 0.10f, 0.92f, 0.26f);
            }
        }

        /// <summary>Scala le righe perché stiano entro 596pt in larghezza e 190 in altezza, ancorate in alto a destra.</summary>
        private void Fit(GeometryChangedEvent e)
        {
            float widest = 0f;
            foreach (VisualElement row in _rows.Children())
            {
                widest = Mathf.Max(widest, row.layout.width);
            }
            float height = 0f;
            foreach (VisualElement row in _rows.Children())
            {
                // The 12pt added for every row, the last one included, slightly overestimates the
                // real height.
                height += row.layout.height + 12f;
            }
            // The scale never exceeds 1, and it falls back to 1 when there are no rows. For
            // example, a widest row of 745 and two 100pt rows (height 224) give min(1, 0.8, 0.848)
            // = 0.8.
            float fit = Mathf.Min(1f, widest > 0f ? 596f / widest : 1f, height > 0f ? 190f / height : 1f);
            // The origin is the right edge at the top, so shrinking keeps the rows pinned
            // top-right.
            _rows.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(100), 0));
            _rows.style.scale = new StyleScale(new Scale(new Vector2(fit, fit)));
        }

        /// <summary>Il box di una combinazione: cornice in rosso quando la selezione la estende; con gli aiuti attivi un tocco su una che non si estende suona un errore.</summary>
        private VisualElement MeldBox(Meld meld, bool fits)
        {
            int n = meld.Cards.Count;
            VisualElement box = Kk.Solid(fits ? new Color(1f, 0.37f, 0.37f, 0.12f) : new Color(0f, 0f, 0f, 0f), 12f, fits ? KkColors.Coral : new Color(1f, 0.37f, 0.37f, 0f), 1.5f);
            H.Pad(box, 6f, 6f, 6f, 6f);
            VisualElement strip = Kk.Box();
            // Cards are 40 wide and placed 22 apart, so they overlap. Three cards need 40 + 44 =
            // 84.
            strip.style.width = 40f + 22f * (n - 1);
            strip.style.height = 56f;
            for (int i = 0; i < n; i++)
            {
                VisualElement tile = H.CardFace(meld.Cards[i], 40f, true);
                Kk.At(tile, 22f * i, 0f);
                strip.Add(tile);
            }
            box.Add(strip);
            // Only fitting boxes get a tap cue, so with aids off every tap here is silent. The
            // controller alone then decides whether an extension is allowed.
            Kk.Tap(box, () =>
            {
                if (_c.PlayAids && !fits)
                {
                    Feedback.Play(Cue.InvalidInput);
                    return;
                }
                // The panel closes only when the extension succeeds. A refused extension leaves it
                // open.
                if (_c.Extend(meld.Id))
                {
                    _onClose();
                }
            }, fits ? Cue.UiTap : Cue.None);
            if (fits)
            {
                H.Loop(box, KkMotion.Breathe(box, 0.03f, 1.2f));
            }
            return box;
        }
    }
}
