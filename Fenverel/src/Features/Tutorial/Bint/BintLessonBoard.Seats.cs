/*
 * The seats of the Bint lesson board: each seat's portrait in its ring (the accent ring and glow on
 * the seat to play), its name plate, a dealer chip for the step's or the game's dealer, and the
 * badge row under it. Tapping a seat reports that seat's spot.
 */
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Shell.Data;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Features.Tutorial.Bint
{
    public sealed partial class BintLessonBoard
    {
        private void SeatView(int seat, BintStep step)
        {
            var g = G;
            var pos = BintLessonLayout.Spot(BintSpots.SeatAt(seat)).center;
            var profile = SeatCast.At(4, seat);
            var turn = g != null && g.Phase == BintPhase.Play && g.Turn == seat;
            // A step that names a dealer wins over the game's own.
            var dealer = step != null && step.Dealer >= 0 ? step.Dealer == seat : g != null && g.Dealer == seat;

            var holder = Kk.Box("seat" + seat);
            holder.Abs(pos.x - 50f, pos.y - 26f, 100f, 96f);
            holder.style.alignItems = Align.Center;

            var avatar = Kk.Solid(Color.clear, 26f, turn ? BintPalette.AccentLight : KkColors.GlassStroke,
                turn ? 3f : 1.5f);
            avatar.style.width = 52f;
            avatar.style.height = 52f;
            avatar.style.alignItems = Align.Center;
            avatar.style.justifyContent = Justify.Center;
            avatar.Add(KkUi.Avatar(AvatarCatalog.Texture(profile.Avatar), 44f));
            if (turn)
            {
                var glow = KkUi.Glow(KkColors.WithAlpha(BintPalette.Accent, 0.5f));
                glow.Abs(-12f, -12f, 76f, 76f);
                avatar.Insert(0, glow);
                KkMotion.Glow(glow, 0.5f, 1f, 0.08f, 1.6f);
            }
            if (dealer)
            {
                var chip = BintPanelUi.Chip(Loc.Tr("bint.panels.dealer.tag"), BintPalette.Deep, KkColors.Gold300, 8f, KkColors.Gold500);
                chip.Abs(34f, -4f, 40f, 16f);
                avatar.Add(chip);
            }
            holder.Add(avatar);
            holder.Add(KkUi.Gap(0f, 2f));
            holder.Add(Pill(profile.DisplayName, 10f, KkColors.TextPrimary));
            if (g != null)
            {
                holder.Add(KkUi.Gap(0f, 2f));
                holder.Add(Badges(g, seat));
            }
            holder.Tap(() => _a.TapSpot(BintSpots.SeatAt(seat)), cue: Cue.UiTap);
            _root.Add(holder);
        }
    }
}
