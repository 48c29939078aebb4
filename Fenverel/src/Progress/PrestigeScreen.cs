/*
 * Shows the player's prestige card (avatar, name, tier pill and three stats) beside a wall of
 * eight gift cells. Build lays out the static wall and card, with "—" placeholders in the stats.
 * OnEnter replays the entrance animations, then paints either the constructor's fixture or the
 * result of Load. Paint fills the stat labels that Stat stored into _stats, and the tier slot
 * created by BuildCard. StartAmbient finds each gift's "art" child by name and loops a float on
 * it, so BuildWall must run first.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Shell.Data;

namespace Fenverel.Progress {
    /// <summary>مكانة السمعة.</summary>
    public sealed class PrestigeScreen : ProgressScreen {
        const float CardW = 236f;
        const float CardH = 314f;
        const float GiftW = 121f;
        const float GiftH = 132f;

        readonly PrestigeStanding _fixture;
        VisualElement _card;
        VisualElement _avatarGlow;
        VisualElement _tierSlot;
        Label _wall;
        /// <summary>
        /// One cell per entry in Kinds, in the same order. StartAmbient and OnEnter both index
        /// them.
        /// </summary>
        VisualElement[] _gifts;
        /// <summary>
        /// Slot 0 is the prestige score, slot 1 gifts received, slot 2 the generosity level. Paint
        /// relies on this order.
        /// </summary>
        readonly Label[] _stats = new Label[3];

        public PrestigeScreen(PrestigeStanding fixture = null) { _fixture = fixture; }

        public override void Build() {
            ProgressHeader(T("progress.prestige.title", T("progress.you")));
            BuildWall();
            BuildCard();
        }

        public override void OnEnter() {
            EnterProgressHeader();
            KkMotion.Rise(_card, 0.06f, 22f, 0.55f);
            KkMotion.Enter(_wall, 0.08f, 10f);
            // Gifts rise 0.045 s apart, so the eighth gift starts at 0.12 + 0.045·7 = 0.435 s.
            for (int i = 0; i < _gifts.Length; i++)
                KkMotion.Rise(_gifts[i], 0.12f + 0.045f * i, 18f, 0.34f);
            if (_fixture != null) Paint(_fixture);
            else Load();
        }

        /// <summary>
        /// The avatar glow pulses, and each gift's art floats on its own phase via a transform translate.
        /// </summary>
        protected override void StartAmbient() {
            Loop(KkMotion.Glow(_avatarGlow, 0.5f, 1f, 0.08f, 3f));

            for (int i = 0; i < _gifts.Length; i++) {
                var art = _gifts[i].Q("art");
                // Each gift is offset by 0.37 of a cycle, so neighbouring gifts never bob in step.
                // For example, gift 2 starts 0.74 of the way through its sine.
                float phase = i * 0.37f;
                // As t goes from 0 to 1, the sine covers one full period, so the ±2.5 px vertical
                // float repeats seamlessly over 3.4 s. The -1 cycle count loops it forever.
                LoopAfter(0.6f, () => Tween.Custom(art, 0f, 1f, 3.4f, (e, t) =>
                    e.style.translate = new StyleTranslate(new Translate(0f, Mathf.Sin((t + phase) * Mathf.PI * 2f) * 2.5f)),
                    Ease.Linear, -1));
            }
        }

        /// <summary>
        /// Failures and null results are only logged or ignored, leaving the "—" placeholders in
        /// place.
        /// </summary>
        async void Load() {
            try {
                var me = await ProgressApi.Prestige();
                if (!Alive || me == null) return;
                Paint(me);
            } catch (Exception e) { Debug.LogWarning("[Prestige] " + e.Message); }
        }

        void Paint(PrestigeStanding me) {
            // The order here must match the Stat indexes built in BuildCard.
            long[] vals = { me.PrestigeScore, me.GiftsReceived, me.GenerosityLevel };
            for (int i = 0; i < 3; i++) {
                KkMotion.CountUp(_stats[i], 0, vals[i], 1f, Loc.Number, 0.1f * i);
                KkMotion.ScaleTo(_stats[i], 0.8f, 1f, 0.36f, 0.1f * i);
            }

            _tierSlot.Clear();
            // The slot is cleared first, so a repaint replaces the old pill. An empty key leaves
            // no pill, but the stats above still animate.
            if (string.IsNullOrEmpty(me.TierLabelKey)) return;
            var pill = PUi.Pill(KkColors.Gold500, null, 9f, 22f);
            pill.Add(PUi.PillText(T(me.TierLabelKey), 11f, KkColors.BgDeep, KkFont.BodyBold));
            pill.Add(KkUi.Gap(5f));
            pill.Add(KkUi.Icon("crown", 14f));
            _tierSlot.Add(pill);
            KkMotion.Pop(pill, 0.2f, 0.5f, 0.55f);
        }

        void BuildCard() {
            _card = Kk.Solid(KkColors.GlassDark, 18f, KkColors.Gold500, 1f).Place(564f, 62f, CardW, CardH, 844f);
            _card.style.alignItems = Align.Center;
            _card.style.paddingLeft = 14f; _card.style.paddingRight = 14f;
            _card.style.paddingTop = 14f; _card.style.paddingBottom = 14f;

            _avatarGlow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.35f));
            // The glow is added before the avatar, so it sits behind it, positioned absolutely
            // around the face.
            _avatarGlow.Abs(48f, -6f, 140f, 120f);
            _card.Add(_avatarGlow);
            _card.Add(AvatarImages.Face(ProfileStore.AvatarId, 76f));
            _card.Add(KkUi.Gap(0f, 7f));

            var name = Kk.Text(ProfileStore.Current != null ? ProfileStore.Current.Name : T("progress.you"),
                26f, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            name.style.width = 208f; name.style.height = 32f;
            Kk.Fit(name, 12f);
            _card.Add(name);

            _tierSlot = Kk.Box("tier");
            _tierSlot.style.marginTop = 7f;
            _card.Add(_tierSlot);

            // The spacer pushes the three stat rows to the bottom of the fixed-height card.
            _card.Add(PUi.Spacer());
            _card.Add(Stat(0, "progress.prestige.stat_prestige"));
            _card.Add(KkUi.Gap(0f, 7f));
            _card.Add(Stat(1, "progress.prestige.stat_gifts"));
            _card.Add(KkUi.Gap(0f, 7f));
            _card.Add(Stat(2, "progress.prestige.stat_generosity"));

            Root.Add(_card);
        }

        VisualElement Stat(int index, string key) {
            var row = KkUi.Row(0f, Align.Center);
            row.style.width = 208f; row.style.height = 24f;
            row.style.justifyContent = Justify.SpaceBetween;
            // "—" stays until Paint counts this label up. The label is stored by index for that
            // purpose.
            var value = PUi.Number("—", 14f, KkColors.Gold300, KkFont.Body);
            row.Add(value);
            row.Add(Kk.Text(T(key), 12f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight));
            _stats[index] = value;
            return row;
        }

        void BuildWall() {
            _wall = Kk.Text(T("progress.prestige.wall"), 20f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleRight).
                Place(44f, 64f, 508f, 28f, 844f);
            Root.Add(_wall);

            _gifts = new VisualElement[Kinds.Length];
            for (int i = 0; i < Kinds.Length; i++) {
                // Four cells per row. Steps of 129 and 140 are the cell size (121×132) plus an 8
                // px gap. For example, i = 5 gives row 1, col 1 at (173, 242).
                int row = i / 4, col = i % 4;
                var cell = Kk.Solid(KkColors.GlassDark, 14f, KkColors.GlassStroke).Place(44f + col * 129f, 102f + row * 140f, GiftW, GiftH, 844f);
                cell.style.alignItems = Align.Center;
                cell.style.justifyContent = Justify.Center;
                // The kind string forms both the icon name and the localisation key. Naming the
                // icon "art" is what StartAmbient's Q("art") looks up.
                var art = KkUi.Icon("gift_" + Kinds[i], 56f);
                art.name = "art";
                cell.Add(art);
                cell.Add(KkUi.Gap(0f, 3f));
                var giftName = Kk.Text(T("progress.prestige.g_" + Kinds[i]), 12f, KkFont.BodyMedium, KkColors.TextPrimary, TextAnchor.MiddleCenter);
                giftName.style.width = 109f; giftName.style.height = 18f;
                Kk.Fit(giftName);
                cell.Add(giftName);
                cell.Add(KkUi.Gap(0f, 3f));
                cell.Add(PUi.Number("× —", 14f, KkColors.TextSecondary, KkFont.Body));

                _gifts[i] = cell;
                Root.Add(cell);
            }
        }

        internal static PrestigeStanding DevFixture() => new PrestigeStanding {
            PrestigeScore = 48210, GiftsReceived = 1010, GenerosityLevel = 9, MatchesWon = 212,
            TierLabelKey = "progress.honor.title_sultan"
        };

        static readonly string[] Kinds = { "crescent", "palm", "coffee", "rose", "castle", "falcon", "tent", "lamp" };
    }
}
