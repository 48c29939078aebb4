/*
 * Shows the first-purchase pack as a one-off offer card. Build lays out an avatar medallion with
 * crown and gem art on the left, and the pitch on the right quoting the pack's gem total and twice
 * that, a refreshing price chip and a Later button. Tapping the price closes the sheet before
 * handing the pack to the buy callback, so the purchase flow opens on its own. OnEnter plays the
 * entrance cue and starts the pops, glow, float and breathing on the elements Build stored in
 * fields.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.UIElements;

// The first-charge offer: the pack, what its gems come to doubled, and one tap to buy it.

namespace Fenverel.Store
{
    public sealed class FirstChargeSheet : Sheet
    {
        /// <summary>
        /// Card size and corner in panel coordinates. Its centre x is 139.5 + 565/2 = 422, the same
        /// as the purchase card's.
        /// </summary>
        const float W = 565f, H = 243f;
        const float X = 139.5f, Y = 73.5f;

        readonly StoreWalletChips _chips;
        readonly Action<StoreProduct> _buy;
        VisualElement _glow, _gem, _crown, _price;

        public FirstChargeSheet(StoreWalletChips chips, Action<StoreProduct> buy)
        {
            _chips = chips; _buy = buy;
        }

        protected override void Build()
        {
            Panel.Add(Kk.Shadow(X, Y, W, H, 26f, 18f, 0.65f));
            // A gradient from 0x3A1229 to 0x140710 with a 1.5px gold stroke. The card takes
            // pointer hits itself, so taps on it are not treated as taps outside.
            var card = StoreUi.Gradient(162.1f, 26f, KkColors.Hex(0x3A1229), KkColors.Hex(0x140710))
                .Stroke(KkColors.Gold500, 1.5f).Abs(X, Y, W, H);
            card.pickingMode = PickingMode.Position;
            Panel.Add(card);

            var art = Kk.Box("art");
            art.Place(22f, 21.5f, 200f, 200f, W);
            _glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.45f));
            _glow.Abs(-10f, -10f, 220f, 220f);
            art.Add(_glow);
            var medallion = StoreUi.GoldFoil(65f).Abs(35f, 30f, 130f, 130f);
            medallion.style.alignItems = Align.Center; medallion.style.justifyContent = Justify.Center;
            medallion.Add(KkUi.Avatar(AvatarCatalog.Texture(ProfileStore.AvatarId), 118f));
            art.Add(medallion);
            _crown = KkUi.Icon("crown", 44f).At(78f, 4f);
            art.Add(_crown);
            _gem = KkUi.Icon("gem", 56f).At(0f, 140f);
            art.Add(_gem);
            card.Add(art);

            var pack = StoreCatalog.FirstChargePack;
            var pitch = KkUi.Column(Align.FlexEnd);
            // Place receives the card width W, and the 300px pitch column sits at x 243 beside the
            // 200px art block.
            pitch.Place(243f, 20, 300f, 203f, W);
            pitch.style.justifyContent = Justify.Center;
            pitch.Add(Kk.Text(Loc.Tr("store.first.kicker"), 12f, KkFont.BodyBold, KkColors.Gold300,
                TextAnchor.MiddleRight));
            pitch.Add(KkUi.Gap(0f, 4f));
            var title = Kk.Text(Loc.Tr("store.first.title"), 34f, KkFont.Title, null, TextAnchor.MiddleRight);
            title.style.height = 42f; title.style.width = 300f;
            Kk.Fit(title, 16f);
            pitch.Add(title);
            pitch.Add(KkUi.Gap(0f, 4f));
            // The body receives the pack's gem total and its double, for example 300 and 600.
            pitch.Add(StoreUi.Paragraph(Loc.Tr("store.first.body",
                StoreFormat.Amount(pack.TotalGems), StoreFormat.Amount(pack.TotalGems * 2)),
                14f, 300f, KkFont.BodyMedium, null, TextAnchor.UpperRight));
            pitch.Add(KkUi.Gap(0f, 10f));

            var row = StoreUi.ReadingRow();
            // The price chip is built from the current price and refreshed through the closure,
            // which reads the same pack each time.
            _price = StoreUi.LivePrice(StoreUi.PriceChip(StoreFormat.Price(pack)),
                () => StoreFormat.Price(pack));
            _price.style.height = 40f;
            // Close runs before _buy, so this offer is shut down before the buy flow starts.
            _price.Tap(() => { Close(); _buy?.Invoke(pack); });
            row.Add(_price);
            row.Add(KkUi.Gap(8f, 0f));
            row.Add(new KkButton(Loc.Tr("store.first.later"), () => Close(), ButtonStyle.Ghost,
                width: 120f, height: 40f, radius: 14f, fontSize: 13f, font: KkFont.Body, cue: Cue.UiBack));
            pitch.Add(row);
            pitch.Add(KkUi.Gap(0f, 8f));
            pitch.Add(Kk.Text(Loc.Tr("store.first.caption"), 10f, KkFont.Body,
                KkColors.TextSecondary, TextAnchor.MiddleRight));
            card.Add(pitch);
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            Feedback.Play(Cue.Reward);
            // The crown and gem pop at 0.25s and 0.35s. The gem then floats from 0.2s, while the
            // glow pulses and the price breathes.
            KkMotion.Pop(_crown, 0.25f);
            KkMotion.Pop(_gem, 0.35f);
            KkMotion.Glow(_glow, 0.55f, 1f, 0.08f, 2.4f);
            ShellArt.Float(_gem, phase: 0.2f);
            KkMotion.Breathe(_price);
        }
    }
}
