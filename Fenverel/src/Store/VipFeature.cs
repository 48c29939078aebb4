/*
 * Connects the VIP pieces at startup: the upsell sheet becomes the handler behind Vip.Upsell, the
 * entrance player is installed, both locked-cosmetic entry points send the player to the upsell
 * with their own source tag, and the lobby callback is wrapped so member perks, daily gems and the
 * nudge refresh each time the lobby appears.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.App;
using Fenverel.Shell.Home;
using Fenverel.Shell.Profile;
using Fenverel.Themes;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Store
{
    /// Wires VIP into the game: the upsell sheet, the member entrance, the
    /// locked-cosmetic hooks and the lobby refresh.
    public static class VipFeature
    {
        static Router R => FenverelApp.Instance.Router;

        public static void Init()
        {
            Vip.UpsellHandler = VipUpsellSheet.Open;

            VipEntrance.Install();

            // Locked cosmetics open the VIP plans.
            ThemesRoutes.OpenPlans = () => Vip.Upsell(R, "table_look");
            EditProfileScreen.OpenPlans = () => Vip.Upsell(R, "avatars_frames");

            // Chain onto LobbyShown rather than overwrite it.
            var lobby = HomeScreen.LobbyShown;
            HomeScreen.LobbyShown = router =>
            {
                // The earlier handler runs first, so whatever the lobby already did happens before
                // the VIP refreshes.
                lobby?.Invoke(router);
                VipPerks.Refresh();
                VipDailyGems.Refresh();
                VipNudge.LobbyShown(router);
            };
            // Daily gems also refresh when membership changes, not only on lobby entry; each call
            // to Init adds another lobby wrapper and another Changed subscription.
            Vip.Changed += () => VipDailyGems.Refresh();
        }
    }
}
