/*
 * Reads a friend's activity claim from a JSON dictionary and turns a friend's state into locale
 * keys. FriendActivity.Of keeps any non-empty kind and maps the game word through
 * FriendPlaying.Of. The key builders add a game suffix, and for Fenverel a pairs suffix, to fixed
 * prefixes. RowKey, ChatHeaderKeyOf and OnlineLine choose between the match, room and on-device
 * forms from a FriendEntry's online flag, presence and PlayingOnDevice flag.
 */
using System.Collections.Generic;

using Fenverel.Core.Json;
using Fenverel.Core.Loc;

namespace Fenverel.Social
{
    /// <summary>
    /// One friend's claim about what they are playing. Anything unrecognisable reads as no claim, which the caller
    /// turns into plain online.
    /// </summary>
    public sealed class FriendActivity
    {
        /// <summary>
        /// Of stores the kind string as received and does not compare it with these constants.
        /// </summary>
        public const string KindMatch = "match";
        public const string KindRoom = "room";
        public const string KindDevice = "device";
        public const string WirePairs = "pairs";

        public string Kind;
        public PlayingGame Game;
        public bool Pairs;
        public bool VsComputer;

        /// <summary>A non-dictionary or kindless input is <c>null</c>: the claim is advisory and its absence is a
        /// row, not an error.</summary>
        public static FriendActivity Of(object raw)
        {
            if (!(raw is Dictionary<string, object> d)) return null;
            var kind = JsonRead.Str(d, "kind");
            if (string.IsNullOrEmpty(kind)) return null;
            return new FriendActivity
            {
                Kind = kind,
                Game = FriendPlaying.Of(JsonRead.Str(d, "game")),
                Pairs = JsonRead.Str(d, "mode") == WirePairs,
                VsComputer = JsonRead.Bool(d, "vsComputer"),
            };
        }
    }

    /// <summary>
    /// The wire words for a game, and the locale keys a friend's game turns into. Every form is its own key.
    /// </summary>
    public static class FriendPlaying
    {
        public const string WireFenverel = "fenverel";
        public const string WireBint = "bint";

        /// <summary>
        /// "bint" maps to Bint and "fenverel" to Fenverel. Anything else, including null and different
        /// casing, maps to Unknown.
        /// </summary>
        public static PlayingGame Of(string wire) => wire switch
        {
            WireBint => PlayingGame.Bint,
            WireFenverel => PlayingGame.Fenverel,
            _ => PlayingGame.Unknown,
        };

        /// <summary>
        /// An Unknown game gets no suffix, so its key falls back to the bare prefix. For example,
        /// InMatchKey(Unknown) is "friends_hub.status.in_match".
        /// </summary>
        static string Suffix(PlayingGame g) => g switch
        {
            PlayingGame.Bint => "_bint",
            PlayingGame.Fenverel => "_fenverel",
            _ => "",
        };

        // Fenverel alone has a mode worth saying in a label — the other games play one way, so "_pairs" would be a
        // key that does not exist and the row would read raw.
        static string PairsSuffix(PlayingGame g, bool pairs) => pairs && g == PlayingGame.Fenverel ? "_pairs" : "";

        public static string InMatchKey(PlayingGame g) => "friends_hub.status.in_match" + Suffix(g);

        /// <summary>
        /// InMatchKey(Fenverel, true) is "friends_hub.status.in_match_fenverel_pairs". InMatchKey(Bint,
        /// true) stays "friends_hub.status.in_match_bint".
        /// </summary>
        public static string InMatchKey(PlayingGame g, bool pairs) => InMatchKey(g) + PairsSuffix(g, pairs);

        /// <summary>
        /// The key for a game played on the device in the given section, or <c>null</c> for an unknown game.
        /// </summary>
        public static string DeviceKey(string section, PlayingGame g, bool pairs) =>
            g == PlayingGame.Unknown ? null : "friends_hub." + section + ".device" + Suffix(g) + PairsSuffix(g, pairs);

        /// <summary>The key a friend's row shows for what they are playing, or <c>null</c>.</summary>
        public static string RowKey(FriendEntry f)
        {
            // A null or offline friend shows no key. Presence is checked before the on-device
            // flag, so being in a match wins.
            if (f == null || !f.Online) return null;
            if (f.Presence == Presence.InMatch) return InMatchKey(f.Game, f.Pairs);
            return f.PlayingOnDevice ? DeviceKey("status", f.Game, f.Pairs) : null;
        }

        public static string ChatHeaderKeyOf(FriendEntry f)
        {
            if (f == null || !f.Online) return null;
            // ChatHeaderKey is null for Unknown, so the pairs suffix is only added to a key that
            // exists. Fenverel with pairs gives "friends_hub.dm.in_match_fenverel_pairs".
            if (f.Presence == Presence.InMatch) return ChatHeaderKey(f.Game) is { } k ? k + PairsSuffix(f.Game, f.Pairs) : null;
            return f.PlayingOnDevice ? DeviceKey("dm", f.Game, f.Pairs) : null;
        }

        /// <summary>
        /// The seats part comes before the game suffix. InRoomKey(Bint, true) is
        /// "friends_hub.status.in_room_seats_bint".
        /// </summary>
        public static string InRoomKey(PlayingGame g, bool withSeats) =>
            "friends_hub.status.in_room" + (withSeats ? "_seats" : "") + Suffix(g);

        /// <summary>
        /// An unknown game switches to a different prefix instead of using the bare board key.
        /// </summary>
        public static string BoardInMatchKey(PlayingGame g) => g == PlayingGame.Unknown
            ? "progress.friends.s_in_match_plain" : "friends_hub.board.in_match" + Suffix(g);

        public static string BoardInRoomKey(PlayingGame g, bool withSeats) => g == PlayingGame.Unknown
            ? (withSeats ? "progress.friends.s_in_room_seats" : "progress.friends.s_in_room_plain")
            : "friends_hub.board.in_room" + (withSeats ? "_seats" : "") + Suffix(g);

        public static string LateJoinTitleKey(PlayingGame g) => "join.late.title" + Suffix(g);

        public static string ChatHeaderKey(PlayingGame g) => g == PlayingGame.Unknown
            ? null : "friends_hub.dm.in_match" + Suffix(g);

        /// <summary>
        /// Has no pairs form; it always uses the game-only match key.
        /// </summary>
        public static string InMatch(PlayingGame g) => Loc.Tr(InMatchKey(g));

        /// <summary>The board's line for an online friend.</summary>
        public static string OnlineLine(FriendEntry f)
        {
            // Checks neither null nor Online; the caller is expected to pass an online friend.
            switch (f.Presence)
            {
                case Presence.InRoom:
                    // The number of free seats is passed to the translation as its argument.
                    // Without that number, the plain room line is used.
                    return f.RoomSeatsFree != null
                        ? Loc.Tr(BoardInRoomKey(f.Game, true), f.RoomSeatsFree.Value)
                        : Loc.Tr(BoardInRoomKey(f.Game, false));
                case Presence.InMatch:  return Loc.Tr(BoardInMatchKey(f.Game) + (f.Game == PlayingGame.Unknown ? "" : PairsSuffix(f.Game, f.Pairs)));
                default:
                    // An online friend who is neither in a room nor in a match, and not playing on
                    // the device, reads as plain online.
                    if (!f.PlayingOnDevice) return Loc.Tr("progress.friends.s_online");
                    return Loc.Tr(DeviceKey("board", f.Game, f.Pairs));
            }
        }
    }
}
