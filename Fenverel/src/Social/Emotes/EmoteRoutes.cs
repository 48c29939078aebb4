/*
 * Maps named entry points to the emote editor and the developer screens. OpenEditor pushes the
 * editor onto the app router only when the remote "emotes" flag is on. For demo names, Named first
 * loads a store fixture with the paid lines and the current default slots, then builds the screen,
 * so the fixture is in place before the screen exists.
 */
using Fenverel.Core.Content;
using Fenverel.Core.UI;

namespace Fenverel.Social.Emotes
{
    public static class EmoteRoutes
    {
        /// <summary>
        /// Read on each use, so it follows whatever router the app instance holds at that moment.
        /// </summary>
        static Router R { get { return App.FenverelApp.Instance.Router; } }

        /// <summary>Open the editor. Also reached as test:emotes.</summary>
        public static KkScreen Editor()
        {
            return new EmotesScreen();
        }

        /// <summary>Gated by the emotes content flag.</summary>
        public static void OpenEditor()
        {
            // When the flag is off, the call does nothing.
            if (!RemoteContent.Flag("emotes")) return;
            R.Push(Editor());
        }

        // test:<name> entry points. One spot owns the mapping so it is easy to see
        // which demo states can be reached.
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "emotes": return Editor();
                case "voice_tour": return new DevVoiceTour();
                case "avatars_gallery": return new DevAvatarGallery();
                case "frames_gallery": return new DevFrameGallery();
                case "emotes_tour_demo":
                    // Tour mode on the default slots, with the paid fixture.
                    EmoteStore.UseFixture(PaidFixture, EmoteDef.DefaultSlots(), true);
                    return new EmotesScreen("g_salam", devTour: true);
                case "emotes_demo": Fixture(true); return new EmotesScreen("g_salam");
                case "emotes_still_demo": Fixture(false); return new EmotesScreen("g_fman_r");
                case "emotes_buy_demo": Fixture(true); return new EmotesScreen("b_double", devBuy: true);
                case "emotes_pairs_demo": Fixture(true); return new EmotesScreen("g_welcome_r");
                case "emotes_fenverel_demo": Fixture(true); return new EmotesScreen("k_kafu");
                case "emotes_bint_demo": Fixture(true); return new EmotesScreen("b_play_r");
                // Unknown names return null, so callers must handle a missing screen.
                default: return null;
            }
        }

        // Paid lines used by the demo fixture.
        static readonly string[] PaidFixture = new[] { "k_kafu", "k_youfriend", "b_play", "b_lucky" };
        internal static void Fixture(bool motion)
        {
            // Default slots are computed at call time, so they reflect the catalogue as it is
            // then, including any remote rows already applied.
            EmoteStore.UseFixture(PaidFixture, EmoteDef.DefaultSlots(), motion);
        }
    }
}
