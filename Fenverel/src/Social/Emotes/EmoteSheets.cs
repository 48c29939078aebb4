/*
 * Holds fallback animation framing for emote sheets: constant fps, column count, cell size and
 * voice delay, plus a frame-count table keyed by id. EmoteDef's short constructor takes Frames(id)
 * for every bundled line as the catalogue is built. ApplyRemote keeps that bundled count whenever
 * a remote row sends no positive frame count. A remote-only id with no count gets 0 frames without
 * consulting this table.
 */
namespace Fenverel.Social.Emotes
{
    /// <summary>
    /// FALLBACK framing only.
    ///
    /// The real counts travel in the catalogue (frames / fps / columns / cellPx).
    /// What is left here is the last-resort length for a line the catalogue
    /// omits a count for.
    /// </summary>
    public static class EmoteSheets
    {
        public const int Fps = 12;
        public const int Columns = 6;
        public const int CellPx = 192;
        public const float VoiceDelay = 0.25f;

        /// <summary>
        /// An exact, case-sensitive lookup. It runs once per bundled line when Bundled is first
        /// built, so remote-only ids never reach it.
        /// </summary>
        public static int Frames(string id)
        {
            switch (id)   // only consulted when a remote row omits a count
            {
                // Counts for the retired ids, which stay in Bundled, so their frames still resolve
                // when a remote row revives them.
                case "hala": return 23; case "afa": return 30; case "yalla": return 30;
                case "kafu": return 29; case "rahat": return 25; case "afya": return 27;
                case "hand_coming": return 24; case "my_card": return 25; case "shofoh": return 32;
                case "partner_go": return 28; case "partner_trust": return 31; case "partner_gold": return 24;
                case "bint_coming": return 29; case "minus": return 30; case "doubled": return 29; case "hearts": return 25;
                // Free lines: opener and reply pairs.
                case "g_salam": return 29; case "g_salam_r": return 29;
                case "g_fman": return 24; case "g_fman_r": return 26;
                case "g_table": return 27; case "g_table_r": return 29;
                case "g_session": return 29; case "g_session_r": return 23;
                case "g_welcome": return 20; case "g_welcome_r": return 19;
                case "g_here": return 22; case "g_here_r": return 22;
                case "g_chill": return 20; case "g_chill_r": return 30;
                case "g_tired": return 29; case "g_tired_r": return 25;
                // Fenverel lines.
                case "k_qum": return 24; case "k_pros": return 28; case "k_draw": return 23;
                case "k_kafu": return 23; case "k_kafu_r": return 25;
                case "k_youfriend": return 24; case "k_color": return 23; case "k_zat": return 22;
                case "k_dare": return 26; case "k_tilt": return 29; case "k_scatter": return 29;
                case "k_who": return 24; case "k_who_r": return 23;
                case "k_rival": return 27; case "k_rival_r": return 19;
                case "k_doctor": return 24; case "k_fast": return 24; case "k_hurry": return 32;
                // Bint lines.
                case "b_minus": return 30; case "b_girl": return 20; case "b_diman": return 22;
                case "b_double": return 29; case "b_play": return 23; case "b_play_r": return 17;
                case "b_lucky": return 19; case "b_blame": return 24;
                case "b_lib": return 17; case "b_lib_r": return 19; case "b_slow": return 26;
                // An unknown id returns 0, and a bundled def built that way keeps 0 frames unless
                // a remote row supplies a positive count.
                default: return 0;
            }
        }
    }
}
