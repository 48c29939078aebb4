/*
 * Reduces each concrete move type to the coarse kind a lesson checks, and gives each kind its text
 * key.
 */
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    /// <summary>
    /// A move, named. The rules give every move its own type; a lesson only
    /// needs to know which kind of thing the player just did.
    /// </summary>
    public static class MoveKinds
    {
        /// <summary>
        /// Both greed moves map to Greed and both declarations to Declare; any other move type
        /// falls back to Draw.
        /// </summary>
        public static MoveKind Of(FenverelMove m) => m switch
        {
            DrawStock => MoveKind.Draw,
            TakeDiscard => MoveKind.Take,
            Descend => MoveKind.Descend,
            LayMelds => MoveKind.Lay,
            ExtendMeld => MoveKind.Extend,
            DiscardCard => MoveKind.Discard,
            ChargeGreed or WaiveGreed => MoveKind.Greed,
            DeclareKan or DeclareShofoh => MoveKind.Declare,
            _ => MoveKind.Draw,
        };

        /// <summary>The key a move is named by in text.</summary>
        public static string Name(this MoveKind k)
        {
            var s = k.ToString();
            // Only the first letter is lowered, so Draw becomes "draw".
            return char.ToLowerInvariant(s[0]) + s[1..];
        }
    }
}
