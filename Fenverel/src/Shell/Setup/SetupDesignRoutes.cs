/*
 * Maps a developer route name to a setup screen built from one of three designs (Classic, Cards,
 * Felt) and a pairs flag. The Cards and Felt pairs presets also pass a third argument of 4 or 6,
 * which the Classic presets omit.
 */
using Fenverel.Core.UI;

namespace Fenverel.Shell.Setup
{
    /// <summary>Dev route registry: named setup-design presets
    /// setup_classic / setup_a / setup_b (and their pairs variants), picked by name.</summary>
    public static class SetupDesignRoutes
    {
        /// <summary>
        /// Names must match exactly, including case; any other string returns null, so callers must
        /// handle a missing screen.
        /// </summary>
        public static KkScreen Named(string name) => name switch
        {
            // Classic
            "setup_classic"       => new SetupScreen(SetupDesign.Classic, false),
            "setup_classic_pairs" => new SetupScreen(SetupDesign.Classic, true),
            // A. Color Cards
            "setup_a"             => new SetupScreen(SetupDesign.Cards, false),
            "setup_a_pairs"       => new SetupScreen(SetupDesign.Cards, true, 4),
            "setup_a_pairs6"      => new SetupScreen(SetupDesign.Cards, true, 6),
            // B. Felt Frame
            "setup_b"             => new SetupScreen(SetupDesign.Felt, false),
            "setup_b_pairs"       => new SetupScreen(SetupDesign.Felt, true, 4),
            "setup_b_pairs6"      => new SetupScreen(SetupDesign.Felt, true, 6),
            _ => null,
        };
    }
}
