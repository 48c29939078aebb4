/*
 * Builds a static store page showing how each avatar frame is earned and what it costs, as four
 * translucent cards placed right to left, plus a footnote and the store header. Build reads frame
 * lists from the shared catalog and turns each frame into a row with a localised caption. It hands
 * each list to Group, which stacks the rows in a card and records the card in _groups. OnEnter
 * staggers the cards' entrance in that recorded order, so Build must run before OnEnter.
 */
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>about_frame — sources & prices.
    /// Four columns read right-to-left:
    /// generosity, seasons, honour, duo. Each group is a translucent card.
    /// </summary>
    public sealed class FrameSourcesScreen : StorePage
    {
        /// <summary>
        /// Cards sit 191.5 apart (618.5, 427, 235.5, 44), which is this width plus a 10pt gutter,
        /// so the rightmost card ends at 800.
        /// </summary>
        const float GroupW = 181.5f;
        /// <summary>
        /// 20 narrower than GroupW, matching the 10pt padding Group puts on the card.
        /// </summary>
        const float RowW = 161.5f;

        public override void Build()
        {
            FramesCatalog c = FramesStore.Flow.Catalog;

            var generosity = new List<VisualElement>();
            foreach (FrameDef f in c.Generosity)
                generosity.Add(Row(f, Loc.Tr("store.frames.caption.generosity", f.GenerosityLevel)));
            Group(618.5f, "store.frames.group_generosity", 216f, generosity);

            var seasons = new List<VisualElement>();
            foreach (FrameDef f in c.InCategory(FrameCategory.Season))
                seasons.Add(Row(f, SeasonCaption(f)));
            Group(427f, "store.frames.group_seasons", 272f, seasons);

            var honour = new List<VisualElement>();
            foreach (FrameDef f in c.Ranks)
                honour.Add(Row(f, Loc.Tr("store.frames.caption.rank" + f.RankPlace)));
            Group(235.5f, "store.frames.group_honor", 216f, honour);

            var duo = new List<VisualElement>();
            foreach (FrameDef f in c.InCategory(FrameCategory.Duo))
                duo.Add(Row(f, Loc.Tr("store.frames.caption.duo",
                    OfferPriceUi.Inline(FramesStore.OfferOf(f, FrameTerm.ThirtyDays))), priced: true));
            Group(44f, "store.frames.group_duo", 104f, duo);

            _note = Kk.Text(Loc.Tr("store.frames.sources_note"), 10f, KkFont.BodyBold,
                KkColors.TextSecondary, TextAnchor.MiddleRight, true);
            // The note spans 44 to 800, the same band the four cards cover.
            KkUi.Place(_note, 44f, 364f, 756f, 16f, 844f);
            Root.Add(_note);
            StoreHeader("store.frames.sources_title", true);
        }

        Label _note;
        readonly List<VisualElement> _groups = new();

        public override void OnEnter()
        {
            EnterStoreHeader();
            for (int i = 0; i < _groups.Count; i++)
            {
                // Each card starts 0.07s after the previous one, and its rows 0.08s after the
                // card: card 0 at 0.08 and 0.16, card 3 at 0.29 and 0.37.
                KkMotion.Rise(_groups[i], 0.08f + 0.07f * i);
                KkMotion.RiseChildren(_groups[i], 0.16f + 0.07f * i);
            }
            KkMotion.Opacity(_note, 0f, 1f, 0.24f, 0.4f);
        }

        static string SeasonCaption(FrameDef f)
        {
            // A non-null SeasonLevel gets the premium caption with its level. Every other season
            // frame shows its permanent price, and any id not matched below falls to the founding
            // caption.
            if (f.SeasonLevel != null) return Loc.Tr("store.frames.caption.season_premium", f.SeasonLevel);
            string perm = OfferPriceUi.Inline(FramesStore.OfferOf(f, FrameTerm.Permanent));
            return f.Id switch
            {
                "fanous_ramadan" => Loc.Tr("store.frames.caption.in_ramadan", perm),
                "eidiyyah" => Loc.Tr("store.frames.caption.in_eid", perm),
                _ => Loc.Tr("store.frames.caption.in_founding", perm),
            };
        }

        void Group(float x, string titleKey, float h, List<VisualElement> rows)
        {
            var card = KkUi.Glass(16f, KkColors.GlassDark);
            card.name = "group-" + titleKey;
            KkUi.Place(card, x, 62f, GroupW, h, 844f);
            StoreUi.Pad(card, 10f, 10f);
            card.style.alignItems = KkUi.End;
            var title = Kk.Text(Loc.Tr(titleKey), 20f, KkFont.BodyBold, null, TextAnchor.MiddleRight);
            title.style.height = 26f;
            // Giving the title the row width lines its right edge up with the rows under the
            // card's end alignment.
            title.style.width = RowW;
            Kk.Fit(title, 11f);
            card.Add(title);
            foreach (VisualElement r in rows)
            {
                // The gap comes before each row, so the first row also sits 6pt below the title.
                card.Add(KkUi.Gap(0f, 6f));
                card.Add(r);
            }
            // The order cards are registered here sets their stagger order in OnEnter.
            _groups.Add(card);
            Root.Add(card);
        }

        /// <summary>The 50pt source row: text column (title over
        /// caption) ahead of the tile. <paramref name="unlocked"/> tints the
        /// caption with the owned colour.</summary>
        static VisualElement Row(FrameDef def, string caption,
            bool unlocked = false, bool running = false, bool priced = false)
        {
            var row = Kk.Box("frame-" + def.Id);
            KkUi.FigmaRow(row);
            row.style.width = RowW;
            row.style.height = 50f;
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0f;

            var text = KkUi.Column(); // the reference's column-reverse
            text.style.flexGrow = 1f;
            text.style.flexShrink = 1f;
            text.style.justifyContent = Justify.Center;
            var title = Kk.Text(Loc.Tr(def.NameKey), 13f, KkFont.BodyBold,
                null, TextAnchor.MiddleRight);
            title.style.height = 18f;
            title.style.width = 89.5f;
            Kk.Fit(title, 8f);
            text.Add(title);
            var refText = StoreUi.ReadingRow();
            refText.style.marginTop = 1f;
            var cap = Kk.Text(caption, 10f, KkFont.BodyBold,
                unlocked ? KkColors.StateSuccess
                    : running ? KkColors.Gold300 : KkColors.TextSecondary,
                TextAnchor.MiddleRight);
            // A long localised caption would otherwise hang off the column.
            cap.style.maxWidth = 71.5f;
            cap.style.height = 14f;
            Kk.Fit(cap, 6f);
            refText.Add(cap);
            refText.Add(KkUi.Gap(4f, 0f));
            // The state icon: check when owned, gem when priced, clock when
            // running, otherwise a lock.
            refText.Add(unlocked ? KkUi.Icon("check", 12f)
                : priced ? KkUi.Icon("gem", 12f)
                : running ? KkUi.Icon("clock", 12f)
                : KkUi.Icon("lock", 12f));
            text.Add(refText);
            row.Add(text);
            row.Add(KkUi.Gap(22f, 0f));
            // The last argument is the inverse of unlocked; no caller on this page passes
            // unlocked, so it is true for every tile here.
            row.Add(new AvatarFrameView(def, 50f, !unlocked));
            return row;
        }
    }
}
