/*
 * Supplies what the table needs to place players: a default cast of profiles for four to seven
 * seats, per-match and local-player overrides, seat photo and dealt-card positions, and the side
 * each seat's title sits on. Seats merges the static defaults with the two public override fields,
 * and At, DealerCard and TitleSide all index by the same seat numbers. SpectatorSeats reads a
 * watched live match, for either table type, and reduces its seats and waiting list to one offer:
 * take a free seat, reserve a chair, or nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Fenverel.Core.Loc;
using Fenverel.Online;

namespace Fenverel.Table
{
    /// <summary>A seated player as the table shows them: name key or literal name, portrait and flags.</summary>
    public sealed class SeatProfile
    {
        /// <summary>
        /// Localisation key used for the name only when LiteralName is null or empty.
        /// </summary>
        public readonly string NameKey;
        public readonly string Avatar;
        public readonly bool Female;
        public readonly string LiteralName;
        public readonly int? Level;
        public readonly bool Vip;
        public readonly int? Title;
        public readonly bool Champion;

        /// <summary>
        /// Only the name key and avatar are required; every other flag defaults to off or null.
        /// </summary>
        public SeatProfile(string nameKey, string avatar, bool female = false, string literalName = null, int? level = null, bool vip = false, int? title = null, bool champion = false)
        {
            Champion = champion;
            Title = title;
            NameKey = nameKey;
            Avatar = avatar;
            Female = female;
            LiteralName = literalName;
            Level = level;
            Vip = vip;
        }

        /// <summary>The literal wins over the key (a co-player shows their own name); everything else is the character's.</summary>
        public string DisplayName => string.IsNullOrEmpty(LiteralName) ? Loc.Tr(NameKey) : LiteralName;

        /// <summary>The grammatical gender suffix the data tables use: he / she.</summary>
        public string G => Female ? "f" : "m";
    }

    /// <summary>
    /// The two public fields are global state read by Seats on every call, so setting them changes
    /// every later lookup, including At.
    /// </summary>
    public static class SeatCast
    {
        /// <summary>Bot key → portrait id.</summary>
        static readonly Dictionary<string, string> Faces = new Dictionary<string, string>
        {
            { "abdullah", "p_free_01" }, { "salman", "p_free_02" }, { "fahd", "p_free_03" }, { "khaled", "p_free_04" },
            { "nawal", "p_free_06" }, { "reem", "p_free_07" }, { "sara", "p_free_08" }, { "mashael", "p_free_09" },
            { "nora", "p_paid_10" },
        };

        /// <summary>
        /// Computer also tests the avatar id against this set, so an avatar id equal to one of
        /// these keys makes the seat female.
        /// </summary>
        static readonly HashSet<string> Women = new HashSet<string> { "sara", "reem", "nora", "nawal", "mashael" };

        /// <summary>
        /// Static fields initialise in textual order, so Faces must stay above these profiles;
        /// otherwise BotFace would run against a null dictionary during type initialisation.
        /// </summary>
        static readonly SeatProfile Abdullah = new SeatProfile("players.me", BotFace("abdullah"));
        static readonly SeatProfile Sara = new SeatProfile("players.right", BotFace("sara"), female: true);
        static readonly SeatProfile Fahd = new SeatProfile("players.top", BotFace("fahd"));
        static readonly SeatProfile Khaled = new SeatProfile("players.left", BotFace("khaled"));
        static readonly SeatProfile Salman = new SeatProfile("players.salman", BotFace("salman"));
        static readonly SeatProfile Reem = new SeatProfile("players.reem", BotFace("reem"), female: true);
        static readonly SeatProfile Nawal = new SeatProfile("players.nawal", BotFace("nawal"), female: true);
        static readonly SeatProfile Mashael = new SeatProfile("players.mashael", BotFace("mashael"), female: true);

        /// <summary>
        /// Default casts indexed by seat number; seat 0 is always the profile keyed players.me, the
        /// one LocalPlayer replaces.
        /// </summary>
        static readonly SeatProfile[] Four = { Abdullah, Nawal, Fahd, Mashael };
        static readonly SeatProfile[] Five = { Abdullah, Nawal, Salman, Mashael, Khaled };
        static readonly SeatProfile[] Six = { Abdullah, Nawal, Salman, Fahd, Mashael, Khaled };
        static readonly SeatProfile[] Seven = { Abdullah, Sara, Salman, Nawal, Fahd, Mashael, Khaled };

        /// <summary>The human at seat 0, or null when the default cast fills it.</summary>
        public static SeatProfile LocalPlayer;

        /// <summary>Per-match cast indexed like <see cref="Seats"/>; null entries keep the default seat.</summary>
        public static SeatProfile[] TableCast;

        /// <summary>Seat positions per headcount.</summary>
        static readonly Vector2[] OriginsFour = { new Vector2(30, 286), new Vector2(702, 134), new Vector2(372, 42), new Vector2(42, 134) };
        /// <summary>
        /// Each array has one point per seat, matching the cast of the same headcount, and seat 0
        /// sits at (30, 286) at every headcount.
        /// </summary>
        static readonly Vector2[] OriginsFive = { new Vector2(30, 286), new Vector2(710, 174), new Vector2(590, 46), new Vector2(154, 46), new Vector2(34, 174) };
        static readonly Vector2[] OriginsSix = { new Vector2(30, 286), new Vector2(710, 192), new Vector2(666, 68), new Vector2(372, 42), new Vector2(78, 68), new Vector2(34, 192) };
        static readonly Vector2[] OriginsSeven = { new Vector2(30, 286), new Vector2(710, 192), new Vector2(666, 68), new Vector2(490, 44), new Vector2(254, 44), new Vector2(78, 68), new Vector2(34, 192) };
        /// <summary>Dealt-card origins per seat at four seats or fewer.</summary>
        static readonly Vector2[] DealerCardFour = { new Vector2(132, 290), new Vector2(668, 136), new Vector2(402, 130), new Vector2(136, 136) };

        /// <summary>Portrait id for a bot key; unknown keys pass through unchanged.</summary>
        public static string BotFace(string key)
        {
            // Null gives null, and an id that is not a bot key, such as a portrait id already
            // resolved, comes back unchanged.
            return key != null && Faces.TryGetValue(key, out var portrait) ? portrait : key;
        }

        /// <summary>
        /// Any count other than 5, 6 or 7 falls back to the four-seat cast, so 3 or 8 both yield
        /// four seats.
        /// </summary>
        public static SeatProfile[] Seats(int seatCount)
        {
            SeatProfile[] club;
            switch (seatCount)
            {
                case 5: club = Five; break;
                case 6: club = Six; break;
                case 7: club = Seven; break;
                default: club = Four; break;
            }
            // TableCast applies only when its length equals the cast's; a mismatched array is
            // ignored entirely, not partly applied.
            if (TableCast != null && TableCast.Length == club.Length)
            {
                // Works on a clone so the shared static casts are never changed.
                var cast = (SeatProfile[])club.Clone();
                for (int i = 0; i < cast.Length; i++) if (TableCast[i] != null) cast[i] = TableCast[i];
                // Seat 0 takes TableCast[0] first, then LocalPlayer, then the default. With six
                // seats, only TableCast[2] set and LocalPlayer set, seat 0 is LocalPlayer, seat 2
                // the TableCast profile, and the rest the defaults.
                if (TableCast[0] == null && LocalPlayer != null) cast[0] = LocalPlayer;
                return cast;
            }
            // With no overrides the shared static array itself is returned, so callers must not
            // write into the result.
            if (LocalPlayer == null) return club;
            var c = (SeatProfile[])club.Clone();
            c[0] = LocalPlayer;
            return c;
        }

        /// <summary>A computer opponent as the table renders it: the character's own name key where one exists, otherwise the
        /// given name. Null when there is no bot key.</summary>
        public static SeatProfile Computer(string botKey, string name, string avatarId)
        {
            if (string.IsNullOrEmpty(botKey)) return null;
            // Four bot keys reuse the fixed seat keys; any other bot gets "players." followed by
            // its key.
            var key = botKey == "abdullah" ? "players.me"
                : botKey == "sara" ? "players.right"
                : botKey == "fahd" ? "players.top"
                : botKey == "khaled" ? "players.left"
                : "players." + botKey;
            // A given avatar id wins over the bot key and still passes through BotFace, so an
            // avatar id that is a bot key maps to its portrait.
            var portrait = BotFace(string.IsNullOrEmpty(avatarId) ? botKey : avatarId);
            var female = Women.Contains(botKey) || Women.Contains(avatarId ?? "");
            // Without a translation for the key, the profile falls back to players.me and carries
            // the given name literally; an empty name leaves LiteralName null, so DisplayName
            // shows the players.me translation.
            return Loc.Has(key)
                ? new SeatProfile(key, portrait, female: female)
                : new SeatProfile("players.me", portrait, female: female, literalName: string.IsNullOrEmpty(name) ? null : name);
        }

        /// <summary>The profile at a server seat number for a given headcount.</summary>
        public static SeatProfile At(int seatCount, int seat)
        {
            var v = Seats(seatCount);
            // Out-of-range seats are clamped, not rejected: seat 9 at four seats gives seat 3, and
            // a negative seat gives seat 0.
            return v[Mathf.Clamp(seat, 0, v.Length - 1)];
        }

        public static Vector2[] Origins(int seatCount)
        {
            switch (seatCount)
            {
                case 5: return OriginsFive;
                case 6: return OriginsSix;
                case 7: return OriginsSeven;
                default: return OriginsFour;
            }
        }

        /// <summary>Where a seat's dealt cards land: a fixed spot at four seats or fewer, otherwise a step from the seat photo toward the table centre.</summary>
        public static Vector2 DealerCard(int seatCount, int seat)
        {
            // At four seats or fewer the seat must lie in 0..3, the length of DealerCardFour.
            if (seatCount <= 4) return DealerCardFour[seat];
            var photo = new Vector2(50f, 30f);
            var origin = Origins(seatCount)[seat] + photo;
            var toTable = TableCentre - origin;
            var len = Mathf.Max(1f, toTable.magnitude);
            // Steps 90 units from the photo centre toward TableCentre, then shifts by (-20, -28).
            // Five seats, seat 1: origin (760, 204), toTable (-338, -9), length about 338.1, step
            // about (-90.0, -2.4), result about (650.0, 173.6). The Max with 1 keeps the division
            // finite when the origin lies on the centre.
            return origin + toTable * (90f / len) - new Vector2(20f, 28f);
        }

        public enum TitleAnchor { Above, Below, Left, Right }

        /// <summary>Which side of its photo a seat's title sits on.</summary>
        public static TitleAnchor TitleSide(int seatCount, int seat)
        {
            // Seat 0 always has its title below, whatever the headcount.
            if (seat == 0) return TitleAnchor.Below;
            switch (seatCount)
            {
                case 5:
                    if (seat == 3) return TitleAnchor.Left;
                    if (seat == 2) return TitleAnchor.Right;
                    return TitleAnchor.Above;
                case 6:
                    return seat == 3 ? TitleAnchor.Right : TitleAnchor.Above;
                case 7:
                    if (seat == 4) return TitleAnchor.Right;
                    if (seat == 3) return TitleAnchor.Left;
                    return TitleAnchor.Above;
                // Counts other than 5, 6 and 7 use the four-seat rule, putting only seat 2's title
                // to the right.
                default:
                    return seat == 2 ? TitleAnchor.Right : TitleAnchor.Above;
            }
        }

        /// <summary>The table's centre inside the 844 × 390 canvas.</summary>
        public static readonly Vector2 TableCentre = new Vector2(422, 195);
        /// <summary>A seat photo's centre inside the column: the photo is 100 wide × 92 tall.</summary>
        public static readonly Vector2 PhotoCentre = new Vector2(50, 30);
        /// <summary>
        /// Photo footprint, the same 100 × 92 as PhotoCentre's comment.
        /// </summary>
        public const float SeatW = 100f;
        public const float SeatH = 92f;
    }

    /// <summary>Which seats a spectator may take or reserve in a watched match. Bots and players who are away can be taken
    /// unless someone already waits for that seat.</summary>
    public static class SpectatorSeats
    {
        /// <summary>
        /// None means no offer, Take offers the listed seats, and Reserve offers a chair with an
        /// empty seat list.
        /// </summary>
        public enum Offer { None, Take, Reserve }

        /// <summary>
        /// Decide sets both fields to the same server seat number.
        /// </summary>
        public sealed class Free
        {
            /// <summary>Position in the row.</summary>
            public int DisplaySeat;
            /// <summary>The seat to ask for.</summary>
            public int ServerSeat;
        }

        /// <summary>
        /// A freshly made Info is the neutral answer: Kind None, no seats, null RoomId.
        /// </summary>
        public sealed class Info
        {
            public Offer Kind;
            public readonly List<Free> FreeSeats = new List<Free>();
            public string RoomId;
        }

        /// <summary>The live link to decide from, or neutral when there is none to trust.</summary>
        public static Info Read(TableController c)
        {
            // Neutral unless this controller is spectating and not already waiting.
            if (c == null || !c.Spectator || c.Waiter) return new Info();
            var link = c.Remote as OnlineMatchSession;
            if (link == null || link.IsClosed || string.IsNullOrEmpty(link.RoomId)) return new Info();
            // A competition room, known by its id or by the latest view, never gets an offer.
            if (Rooms.SpectateFlow.IsCompetition(link.RoomId)) return new Info();
            var view = link.Latest;
            var game = c.Game;
            if (view?.Players == null || game == null) return new Info();
            if (view.Competition != null) return new Info();
            // lastRound is true once the game's round reaches the configured round count.
            var info = Decide(view.Players, view.Waiting, Rooms.SpectateFlow.IsQuick(link.RoomId),
                game.Round >= game.Config.Rounds, game.Phase == Domain.TurnPhase.MatchOver);
            info.RoomId = link.RoomId;
            return info;
        }

        /// <summary>The same decision for a watched Bint table; neutral when not spectating or for competition matches.</summary>
        public static Info Read(Fenverel.Bint.BintController c)
        {
            if (c == null || !c.Spectator) return new Info();
            var link = c.Online as Online.BintOnlineSession;
            if (link == null || link.IsClosed || string.IsNullOrEmpty(link.RoomId)) return new Info();
            if (Rooms.SpectateFlow.IsCompetition(link.RoomId) || IsCompetitionMatch(link)) return new Info();
            var view = c.View;
            if (view == null) return new Info();
            // Players and waiters come from the session, while the ending and match-end checks
            // read the controller's view.
            var info = Decide(link.Players, link.Waiting, Rooms.SpectateFlow.IsQuick(link.RoomId), BintEnding(view), view.Phase == Domain.Bint.BintPhase.GameOver);
            info.RoomId = link.RoomId;
            return info;
        }

        public static bool IsCompetitionMatch(Online.BintOnlineSession session)
        {
            // Either the latest or the first snapshot carrying a competition is enough.
            return session != null && ((session.Latest != null && session.Latest.Competition != null) || (session.First != null && session.First.Competition != null));
        }

        public static bool BintEnding(Domain.Bint.BintView v)
        {
            // A null view is never an ending; otherwise GameEnds, Fasl or any entry in FaslSeats
            // counts.
            return v != null && (v.GameEnds || v.Fasl || (v.FaslSeats != null && v.FaslSeats.Length > 0));
        }

        /// <summary>The decision itself, separated for the tests: free AI seats, and whether the offer is taking them or only reserving the chair.</summary>
        public static Info Decide(IReadOnlyList<OnlineSeat> players, IReadOnlyList<OnlineWaiter> waiting, bool quick, bool lastRound, bool matchOver)
        {
            var info = new Info();
            if (players == null) return info;
            foreach (var seat in players)
            {
                if (seat == null) continue;
                // Only bot seats and away players can be offered; a seat held by a present human
                // is skipped.
                if (!seat.IsBot && !seat.Away) continue;
                bool reserved = false;
                if (waiting != null)
                    foreach (var w in waiting)
                        if (w != null && w.Seat == seat.Seat) reserved = true;
                if (reserved) continue;
                info.FreeSeats.Add(new Free { DisplaySeat = seat.Seat, ServerSeat = seat.Seat });
            }
            // In a quick room, the last round or the end of the match blocks taking a seat.
            bool sitting = quick && (lastRound || matchOver);
            // A quick room on its last round with two free seats gives no Take and, being quick,
            // no Reserve, so Kind stays None. The same seats in a non-quick room give Take, and a
            // non-quick room with none free gives Reserve.
            if (info.FreeSeats.Count > 0 && !sitting) info.Kind = Offer.Take;
            else if (!quick) info.Kind = Offer.Reserve;
            // The seat list survives only for Take, so None and Reserve always carry an empty
            // list.
            if (info.Kind != Offer.Take) info.FreeSeats.Clear();
            return info;
        }
    }
}
