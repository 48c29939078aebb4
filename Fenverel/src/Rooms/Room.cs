/*
 * Holds the lobby's shared room model: catalog constants and playability checks, the room record
 * with its seating, privacy and quick-match state, and the host's draft with its validation. Rooms
 * write themselves to a flat JSON map and read back from one, and custom rules that are default or
 * invalid come back as null. Join codes are generated from a fixed alphabet, and typed codes are
 * normalized before use. Text helpers build localized summaries and search keys. WaitingRoster
 * turns a room's members and computer guests into chairs drawn relative to this device's own seat,
 * and falls back to a self-and-host layout when this device is not in the roster.
 */
using System;
using System.Collections.Generic;
using Fenverel.Bint;
using Fenverel.Core.App;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Domain.Bint;
using Fenverel.Domain.Pairs;
using Fenverel.LiveContent;

namespace Fenverel.Rooms
{
    /// <summary>Catalog constants the rooms service and its UI agree on.</summary>
    public static class RoomsConfig
    {
        /// <summary>
        /// Default seat count for a new room; it is one of SeatOptions, so the default is always
        /// playable for the standard game.
        /// </summary>
        public const int DefaultSeats = 4;
        /// <summary>
        /// Default entry fee; it appears in FeeOptions, so a draft left at this fee passes the fee
        /// check in RoomDraft.Error.
        /// </summary>
        public const int DefaultFee = 500;
        /// <summary>Starter rounds budget, same truth as the server.</summary>
        public const int DefaultRounds = 5;

        /// <summary>Longest room name accepted either side of the wire.</summary>
        public const int NameMaxLength = 24;
        /// <summary>Typed room-code length (the share code is this plus its dash).</summary>
        public const int CodeLength = 6;
        /// <summary>Room-code alphabet, unambiguous alphanumeric (server rooms.js, same read aloud).</summary>
        public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>Host's own local rooms list, single device.</summary>
        public const string PrefsMine = "rooms.mine.v1";
        /// <summary>Cap on the local list, newest first.</summary>
        public const int MaxMineRooms = 20;

        /// <summary>How long the Copied confirmation stays before the button resets.</summary>
        public const float CopiedFeedback = 1.6f;
        /// <summary>Host auto-start countdown, same truth as the server.</summary>
        public const float AutoStartWait = 30f;
        /// <summary>Late window after match start, same truth as the server.</summary>
        public const float QuickLateRead = 3f;
        public const float RosterRefresh = 5f;
        public const float LiveRefresh = 8f;
        public const int PageLimit = 50;

        /// <summary>How long a private seat request waits for the host's answer.</summary>
        public const int SeatOfferSeconds = 60;
        /// <summary>How often a seated asker checks whether the host got to it.</summary>
        public const float ReservePoll = 5f;

        /// <summary>
        /// Game identifiers as they appear on the wire; GameOf maps any other value, including
        /// null, to GameFenverel.
        /// </summary>
        public const string GameFenverel = "fenverel";
        public const string GameBint = "bint";

        /// <summary>Legacy fallback; the canonical turn-length menu lives in LiveContent.</summary>
        public static int DefaultTurnSeconds => Fenverel.LiveContent.TurnLength.Seconds;

        /// <summary>
        /// Seat counts accepted by the view and the creation menu.
        /// </summary>
        public static readonly int[] SeatOptions = { 4, 5, 6 };
        /// <summary>
        /// The only fees RoomDraft.Error accepts; any other value, including a negative one, gives
        /// FeeNotAllowed.
        /// </summary>
        public static readonly int[] FeeOptions = { 0, 100, 500, 1000, 5000 };
        public static readonly int[] RoundOptions = { 3, 5, 7 };

        /// <summary>
        /// Legacy static option lists. New catalog truth is selected through SeatOptionsFor /
        /// Playable(string,int), so Sisters does not silently borrow Fenverel's lists.
        /// </summary>
        public static readonly int[] BintSeatOptions = { 4, 5 };

        /// <summary>True for a seat count the playable seating layouts cover.</summary>
        public static bool Playable(int seats) => System.Array.IndexOf(SeatOptions, seats) >= 0;

        /// <summary>Typed seat buttons for a game. Sisters remains limited to 4/5.</summary>
        public static int[] SeatOptionsFor(string game)
            => game == GameBint ? BintSeatOptions : SeatOptions;

        /// <summary>True when this game and seat count are currently playable.</summary>
        public static bool Playable(string game, int seats)
            => System.Array.IndexOf(SeatOptionsFor(game), seats) >= 0;

        // A pair table has its own seat options. Keeping all mode overloads here means
        // the creation sheet, rooms panel and client validation share one catalog truth.
        public static int[] SeatOptionsFor(string game, TableMode mode)
            => mode == TableMode.Pairs && game != GameBint
                ? PairRules.SeatOptions : SeatOptionsFor(game);

        /// <summary>
        /// Looks the seat count up in the mode-aware option list, then rejects every Pairs table
        /// for the Bint game outright, so Bint in Pairs mode is never playable whatever the seat
        /// count.
        /// </summary>
        public static bool Playable(string game, TableMode mode, int seats)
            => System.Array.IndexOf(SeatOptionsFor(game, mode), seats) >= 0 &&
               (mode != TableMode.Pairs || game != GameBint);

        /// <summary>
        /// Only the exact string GameBint keeps its game; null, empty or any unknown id becomes
        /// GameFenverel, so a row from an unknown game is treated as the standard one.
        /// </summary>
        public static string GameOf(string raw) => raw == GameBint ? GameBint : GameFenverel;
    }

    /// <summary>
    /// A human sitting at a lobby seat.
    /// </summary>
    public sealed class RoomMember
    {
        /// <summary>
        /// Seat fields of one human; SeatIndex is matched by MemberAt and by the offset arithmetic
        /// in WaitingRoster.Build.
        /// </summary>
        public string UserId;
        public int SeatIndex;
        public string Name;
        public string AvatarId;
        public bool IsHost;
        /// <summary>Set on the entry built from this device's own /me.</summary>
        public bool IsMe;

        /// <summary>Locally applied restrictions. Kept per room until the host service can take
        /// the authoritative persisted limit.</summary>
        public bool MicBlocked;
        public bool ChatBlocked;

        /// <summary>Set on quick rooms: this person pressed "play now", so everyone else
        /// already knows they are on their way and the game starts the moment they land.</summary>
        public bool QuickReady;

        /// <summary>Kicked mid-game: the seat is theirs to come back to, the game runs on
        /// without the spot standing empty, exactly like a clock run-out.</summary>
        public bool QuickPending;
    }

    /// <summary>A computer guest holding a lobby seat.</summary>
    public sealed class RoomComputer
    {
        /// <summary>
        /// The seat index the guest holds, matched by Room.ComputerAt and by WaitingRoster.Build,
        /// where a human at the same chair takes precedence.
        /// </summary>
        public int SeatIndex;
        public string BotKey;
        public string Name;
        public string AvatarId;

        /// <summary>
        /// The name the room should show for this guest. Prefers the catalog's localised
        /// name over the server-picked string so changing app language updates a room the
        /// lobby has already rendered once, without waiting for the next roster poll.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Asks the cast catalog for a profile built from the key, the server's name and
                // the avatar; a localized profile name wins when one is found.
                var profile = Fenverel.Table.SeatCast.Computer(BotKey, Name, AvatarId);
                // With no profile, the server-sent Name is used, and when that is null or empty a
                // generic localized label stands in, so the getter never returns an empty name.
                if (profile == null) return string.IsNullOrEmpty(Name) ? Loc.Tr("rooms_seating.computer") : Name;
                return profile.DisplayName;
            }
        }
    }

    /// <summary>
    /// Which computer guest goes in which seat when a host chooses to sit companions.
    ///
    /// This device picks and the server is told. The pick is deterministic: the same
    /// seat count and seat always give the same guest.
    /// </summary>
    public static class ComputerNames
    {
        /// <summary>Home people first at the typical sizes, guests once the guests are all that is left.</summary>
        private static readonly Dictionary<int, string[]> Cast = new Dictionary<int, string[]>
        {
            // Home people first, then the room's own characters to fill the rest.
            { 4, new[] { "abdullah", "nawal", "fahd", "mashael" } },
            { 5, new[] { "abdullah", "nawal", "salman", "mashael", "khaled" } },
            { 6, new[] { "abdullah", "nawal", "salman", "fahd", "mashael", "khaled" } },
            { 7, new[] { "abdullah", "sara", "salman", "nawal", "fahd", "mashael", "khaled" } },
        };

        /// <summary>The named seats for the empty ones, in turn order.</summary>
        public static List<Fenverel.Online.RoomComputerSeat> For(int seatCount, IEnumerable<int> seats)
        {
            // Seat counts with no cast list, such as 3 or 8, fall back to the four-seat list, so
            // the lookup never throws on an unknown size.
            var cast = Cast.TryGetValue(seatCount, out var c) ? c : Cast[4];
            var taken = new List<Fenverel.Online.RoomComputerSeat>();
            foreach (var seat in seats)
            {
                // Double modulo keeps the index in range for any seat number, negative ones
                // included: with five seats, seat 7 gives ((7 % 5) + 5) % 5 = 2 and seat -1 gives
                // ((-1 % 5) + 5) % 5 = 4.
                var bot = cast[((seat % cast.Length) + cast.Length) % cast.Length];
                // The catalog is asked with the key also as the avatar; when it has no profile,
                // the raw key becomes the displayed name.
                var profile = Fenverel.Table.SeatCast.Computer(bot, null, bot);
                taken.Add(new Fenverel.Online.RoomComputerSeat
                {
                    SeatIndex = seat,
                    BotKey = bot,
                    Name = profile != null ? profile.DisplayName : bot,
                    AvatarId = Fenverel.Table.SeatCast.BotFace(bot),
                });
            }
            // One entry per requested seat, in the order the caller passed them; a duplicate seat
            // produces a duplicate entry.
            return taken;
        }
    }

    /// <summary>
    /// One room, in the portable shape the lobby renders and the "my rooms" log
    /// round-trips.
    /// </summary>
    public sealed class Room
    {
        /// <summary>
        /// FromJson refuses a map without an id or a name, so a loaded room always has both.
        /// </summary>
        public string Id;

        /// <summary>Display name only.</summary>
        public string Name;

        public string HostUserId;
        /// <summary>The host's display name. Unsigned presentation — never identity.</summary>
        public string HostName;
        /// <summary>The host's chosen avatar. Unsigned presentation — never identity.</summary>
        public string HostAvatarId;
        /// <summary>
        /// Seat count; it indexes the seat loops, the modulo in WaitingRoster.Build and the
        /// playability check.
        /// </summary>
        public int Seats;

        /// <summary>Humans already holding a seat. Computer guests never count.</summary>
        public int Occupied;
        /// <summary>
        /// Entry fee; RoomsText.Fee shows zero as free.
        /// </summary>
        public int Fee;
        public RoomPrivacy Privacy;

        /// <summary>How long a player has to answer a prompt in this room, in seconds.</summary>
        public int TurnSeconds;

        /// <summary>
        /// The typed room code, shown only on this device's own log (the host just typed
        /// it and wants it back) and on a result that found the room this device asked for.
        /// The public list never carries it; for someone else's private room the host hands
        /// it over to enter.
        /// </summary>
        public string Code;
        /// <summary>
        /// Defaults to the standard game, and FromJson runs the stored value through GameOf, so
        /// Game always holds one of the two known ids.
        /// </summary>
        public string Game = RoomsConfig.GameFenverel;

        // The table mode. Standard on anything the server has not sent.
        public TableMode Mode = TableMode.Solo;

        /// <summary>
        /// The rules this room actually plays by, carried on the row so the list can say
        /// Custom and anyone landing on it plays the same game. Null means the table's
        /// own rules — never back-filled from a seat-count default, so a custom room
        /// whose bag happens to equal a seat's baseline is still shown as custom.
        /// </summary>
        public BintOptions BintRules;

        /// <summary>True when this list row is Sisters and carries custom rules.</summary>
        public bool HasCustomRules => IsBint && BintRules != null && !BintRules.IsDefault;

        /// <summary>The rules to play — the room's own, or the table's defaults.</summary>
        public BintOptions RulesOrBook => BintRules ?? new BintOptions();

        /// <summary>
        /// Set on load when the stored "host" value is exactly "me", which ToJson always writes;
        /// IsMine reads it.
        /// </summary>
        public bool HostedByMe;

        /// <summary>True for the quick rooms the home server opens by itself: the match
        /// starts on its own after a short reading window, and anyone can take any seat
        /// while that window is still open.</summary>
        public bool Quick;

        /// <summary>Quick rooms only: the authority's own clock — when the match begins. Both
        /// players' waits are measured to this same instant rather than each computed from
        /// when their own screen happened to load the room.</summary>
        public DateTime? QuickStartsAt;

        /// <summary>Quick rooms only: the length of the no-one-came wait before the match
        /// starts with no late window — the authority's own number, so the creator's own
        /// sheet and this room's card always show the minute the server actually runs.</summary>
        public int? QuickWaitSeconds;

        /// <summary>Quick rooms only: the rounds the match itself will play — the
        /// authority's own number, so the country-book line never says one round count
        /// while the game that follows the reading window plays another.</summary>
        public int? QuickRounds;

        /// <summary>Quick rooms only: which country-book level the reading window will
        /// seed the match with ("easy" / "normal" / "hard") — the authority's own named
        /// choice, so every seat shows the same level.</summary>
        public string QuickLevel;

        /// <summary>Index of <see cref="QuickLevel"/>: 0 easy, 2 hard, 1 for anything else.</summary>
        public int QuickLevelIndex => QuickLevel == "easy" ? 0 : QuickLevel == "hard" ? 2 : 1;

        /// <summary>The room's own "now" along with <see cref="QuickStartsAt"/>: a client
        /// whose device clock is not the server's measures a quick room's countdown from
        /// this stamp instead of the raw device clock, so it ends at the match's own start,
        /// not a little early or late.</summary>
        public DateTime? ServerNow;

        /// <summary>The room's own match identity, whatever state it is in. A room everyone
        /// has left still has one (the server keeps it, it stops nothing), so a spectator
        /// who arrives late finds the game instead of an empty waiting room.</summary>
        public string MatchId;

        /// <summary>
        /// Set for rooms that come from the server rather than the local log; ShownTurnSeconds,
        /// HostSeats, KnownCode, CanSpectate and WaitingRoster.Build all branch on it.
        /// </summary>
        public bool IsRemote;

        /// <summary>How many spectators are watching right now, for the room's own badge.</summary>
        public int Spectators;

        /// <summary>Whether a match is running right now. Shown so the list is honest about
        /// what joining will actually do: play, spectate, or wait.</summary>
        public bool InMatch;

        /// <summary>False when the server did not compute this for the account. Without it a
        /// missing flag must not read as "nothing running here".</summary>
        public bool SpectatingKnown;

        /// <summary>Whether InMatch was part of this read. Private-room resolution can omit
        /// spectator state; treating absence as false sent the UI to "waiting to fill".</summary>
        public bool InMatchKnown;
        /// <summary>
        /// Seats held for someone not yet seated; IsFull adds them to Occupied, so with 4 seats, 3
        /// occupied and 1 held the room reads as full.
        /// </summary>
        public int HeldSeats;
        /// <summary>
        /// A remote room maps its own stored seconds through TurnLength.Of; a local room ignores
        /// TurnSeconds and shows the current global turn length.
        /// </summary>
        public int ShownTurnSeconds => IsRemote ? TurnLength.Of(TurnSeconds) : TurnLength.Seconds;

        /// <summary>
        /// Linear scan over Members that returns the first match, or null for a seat no human
        /// holds.
        /// </summary>
        public RoomMember MemberAt(int seatIndex)
        {
            foreach (var m in Members) if (m.SeatIndex == seatIndex) return m;
            return null;
        }

        /// <summary>
        /// A remote private room does not reveal real-host seats in preview.
        /// Seat 0 is the engine's canonical human/host seat, so remote host owns it.
        /// </summary>
        public bool HostSeats => IsRemote && IsPrivate;

        /// <summary>
        /// Lists, in ascending order, every seat index from 0 to Seats - 1 that has neither a human
        /// nor a computer guest; an empty list means every chair is decided.
        /// </summary>
        public List<int> UndecidedSeats()
        {
            var r = new List<int>();
            for (var i = 0; i < Seats; i++)
            {
                if (MemberAt(i) != null) continue;
                if (ComputerAt(i) == null) r.Add(i);
            }
            return r;
        }

        /// <summary>Seconds left until a quick room's match starts, or null for any other room.
        /// ServerNow may be null on old payloads, then the device clock stands in.</summary>
        public float? QuickRemaining(float readAt, float now)
        {
            // Any non-quick room, or a quick room without a start time, yields null instead of a
            // number.
            if (!Quick || !QuickStartsAt.HasValue) return null;
            // With no server stamp, the device's own UTC clock stands in as the reference "now".
            var nowS = ServerNow ?? DateTime.UtcNow;
            // Server-side seconds to start, minus local time elapsed since the read: start 30 s
            // after ServerNow, readAt 100 and now 104 give 30 - 4 = 26. The result can go negative
            // once the start has passed.
            return (float)(QuickStartsAt.Value - nowS).TotalSeconds - (now - readAt);
        }

        /// <summary>The computer guest seated at a seat index, or null for a seat a human holds.</summary>
        public RoomComputer ComputerAt(int seatIndex)
        {
            // Same first-match scan as MemberAt, over Computers.
            foreach (var c in Computers) if (c.SeatIndex == seatIndex) return c;
            return null;
        }

        /// <summary>True while a spectator has a slot left to join.</summary>
        public bool CanSpectate => IsRemote && !IsPrivate && SpectatingKnown && (InMatch || !InMatchKnown);
        /// <summary>
        /// Compares the live count against MaxSpectators, which defaults to five.
        /// </summary>
        public bool SpectatorsFull => Spectators >= MaxSpectators;
        public bool IsMine => HostedByMe;
        public bool IsBint => Game == RoomsConfig.GameBint;
        public bool IsPairs => Mode == TableMode.Pairs;
        /// <summary>
        /// Delegates to the mode-aware catalog check, so a stored room with a seat count the
        /// layouts no longer cover reads as not playable.
        /// </summary>
        public bool IsPlayable => RoomsConfig.Playable(Game, Mode, Seats);
        public bool IsFull => Occupied + HeldSeats >= Seats;
        public bool IsPrivate => Privacy == RoomPrivacy.Private;

        /// <summary>True when this remote private room's code is already known — either typed
        /// in this session or read back through this device's own log — so the list should
        /// offer a direct Join instead of asking for the code a second time.</summary>
        public bool KnownCode => IsPrivate && IsRemote && !string.IsNullOrEmpty(Code);
        /// <summary>
        /// Privacy is checked before fullness, so a full private room reports Private, never Full.
        /// </summary>
        public RoomStatus Status => IsPrivate ? RoomStatus.Private : (IsFull ? RoomStatus.Full : RoomStatus.Open);

        /// <summary>What the action button on this row should do.</summary>
        public RoomAction Action
        {
            get
            {
                // Own rooms and private rooms whose code is already known skip the status switch
                // and always offer Join, even when full.
                if (IsMine) return RoomAction.Join;
                if (KnownCode) return RoomAction.Join;
                switch (Status)
                {
                    // A full public room offers a reservation instead of a join; a private room
                    // without a known code asks for the code whether or not it is full.
                    case RoomStatus.Full: return RoomAction.Reserve;
                    case RoomStatus.Private: return RoomAction.EnterCode;
                    default: return RoomAction.Join;
                }
            }
        }

        /// <summary>
        /// Writes the flat map for the local log; "host" is always "me", since only this device's
        /// own rooms are written here, and FromJson turns it back into HostedByMe.
        /// </summary>
        public Dictionary<string, object> ToJson() => new Dictionary<string, object>
        {
            { "id", Id }, { "name", Name }, { "host", "me" }, { "seats", Seats },
            { "occupied", Occupied }, { "fee", Fee },
            { "privacy", Privacy == RoomPrivacy.Private ? "private" : "public" },
            { "turn", TurnSeconds }, { "code", Code },
            { "game", Game },
            { "mode", PairRules.Wire(Mode) },
            // Only a divergent room writes the field — the map's own empty-drops policy,
            // unchanged from before custom rules existed.
            { "bintRules", HasCustomRules ? (object)BintRules.ToMap() : null },
        };

        /// <summary>
        /// Rebuilds a row from a log map; missing fields take defaults (four seats, one occupant,
        /// free, public, the current turn length), and an unknown game or mode is normalized by
        /// GameOf and PairRules.Parse.
        /// </summary>
        public static Room FromJson(Dictionary<string, object> j)
        {
            var id = JsonRead.Str(j, "id", null);
            var name = JsonRead.Str(j, "name", null);
            // Without both id and name the entry is rejected as null, and the caller must skip it.
            if (id == null || name == null) return null;
            return new Room
            {
                Id = id, Name = name, HostedByMe = JsonRead.Str(j, "host", null) == "me",
                Seats = JsonRead.Int(j, "seats", RoomsConfig.DefaultSeats),
                Occupied = JsonRead.Int(j, "occupied", 1),
                Fee = JsonRead.Int(j, "fee", 0),
                Privacy = JsonRead.Str(j, "privacy", null) == "private" ? RoomPrivacy.Private : RoomPrivacy.Public,
                TurnSeconds = JsonRead.Int(j, "turn", RoomsConfig.DefaultTurnSeconds),
                Code = JsonRead.Str(j, "code", null),
                Game = RoomsConfig.GameOf(JsonRead.Str(j, "game", null)),
                Mode = PairRules.Parse(JsonRead.Str(j, "mode", null)),
                BintRules = RoomRules.From(JsonRead.Obj(j, "bintRules")),
            };
        }

        /// <summary>The humans seated in this room.</summary>
        public List<RoomMember> Members = new List<RoomMember>();

        /// <summary>
        /// The computer guests sitting around this room, one per empty seat. Showing them
        /// while people are still joining is what lets a host choose to sit companions with
        /// family rather than wait, and a remote room another host made is told through here too.
        /// </summary>
        public List<RoomComputer> Computers = new List<RoomComputer>();

        /// <summary>Up to five spectators can watch a match in progress.</summary>
        public int MaxSpectators = 5;
    }

    /// <summary>
    /// Reads a room's custom <c>bintRules</c> field.
    ///
    /// Null means the option is simply absent, which is not an error: a room made before
    /// the field existed, and one from a table still on its own defaults, must keep
    /// loading. A field that is unreadable, default, or that breaks the bag's own
    /// invariant also drops to null.
    /// </summary>
    public static class RoomRules
    {
        /// <summary>
        /// Parses the raw map, then keeps the options only when they differ from defaults and
        /// Invalid() reports nothing, so a non-null return always carries custom, consistent rules.
        /// </summary>
        public static BintOptions From(Dictionary<string, object> raw)
        {
            if (raw == null) return null;
            var opts = BintOptions.FromJson(raw);
            return opts.IsDefault || opts.Invalid() != null ? null : opts;
        }
    }

    /// <summary>
    /// What the host has chosen for the next room. Transient; not persisted until the
    /// server has actually made the room.
    /// </summary>
    public sealed class RoomDraft
    {
        /// <summary>
        /// Draft game id; Error checks seats against this game and Mode together.
        /// </summary>
        public string Game = RoomsConfig.GameFenverel;
        public string Name;
        /// <summary>
        /// Starts at four, which is playable for both games in Standard mode; switching Game or
        /// Mode can make it unplayable until Seats changes.
        /// </summary>
        public int Seats = RoomsConfig.DefaultSeats;
        // Expressed as a household choice, not a betting/economy choice: the per-seat stake
        // that funds the prize. Zero means an unstaked family round — no prize, no losing.
        public int Fee = StoreEconomy.NoStakes ? 0 : RoomsConfig.DefaultFee;

        /// <summary>
        /// Draft table mode; Pairs is never playable with the Bint game, so that pair always fails
        /// validation with SeatsNotPlayable.
        /// </summary>
        public TableMode Mode = TableMode.Solo;
        public RoomPrivacy Privacy;
        /// <summary>
        /// Turn length is copied from the current global default when the draft is created and is
        /// not checked by Error.
        /// </summary>
        public int TurnSeconds = RoomsConfig.DefaultTurnSeconds;
        // The sheet's defaults must be the server's own or the host plays a different
        // game from the room they just made.
        public BintOptions BintRules = BintRulePresets.ServerDefaults();

        /// <summary>The name trimmed, with every run of whitespace collapsed to one space.</summary>
        public string CleanName =>
            Spaces.Replace((Name ?? "").Trim(), " ");

        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported: empty name, then
        /// length, then seats, then fee. For "  Family   night " the clean name is "Family night",
        /// 12 characters, so it passes both name checks.
        /// </summary>
        public RoomDraftError Error
        {
            get
            {
                var clean = CleanName;
                if (clean.Length == 0) return RoomDraftError.EmptyName;
                if (clean.Length > RoomsConfig.NameMaxLength) return RoomDraftError.NameTooLong;
                if (!RoomsConfig.Playable(Game, Mode, Seats)) return RoomDraftError.SeatsNotPlayable;
                if (Array.IndexOf(RoomsConfig.FeeOptions, Fee) < 0) return RoomDraftError.FeeNotAllowed;
                return RoomDraftError.None;
            }
        }

        /// <summary>
        /// Recomputes Error on every read, so it always reflects the current fields.
        /// </summary>
        public bool IsValid => Error == RoomDraftError.None;

        /// <summary>
        /// One compiled pattern shared by all drafts; "\s+" matches any whitespace run, tabs and
        /// newlines included.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Spaces =
            new System.Text.RegularExpressions.Regex("\\s+");
    }

    /// <summary>
    /// Generated and normalised codes, so a code typed in any reasonable layout still
    /// works and a local preview resolves without a round trip.
    /// </summary>
    public static class RoomCodes
    {
        /// <summary>
        /// A single cryptographic generator shared by every call to Generate.
        /// </summary>
        static readonly System.Security.Cryptography.RandomNumberGenerator Rng =
            System.Security.Cryptography.RandomNumberGenerator.Create();

        /// <summary>
        /// Draws one random byte per character and maps it into the alphabet by remainder; the
        /// alphabet is 32 characters long, so each byte is taken modulo 32.
        /// </summary>
        public static string Generate()
        {
            var bytes = new byte[RoomsConfig.CodeLength];
            Rng.GetBytes(bytes);
            var b = new System.Text.StringBuilder(RoomsConfig.CodeLength);
            for (var i = 0; i < RoomsConfig.CodeLength; i++)
                b.Append(RoomsConfig.CodeAlphabet[bytes[i] % RoomsConfig.CodeAlphabet.Length]);
            return b.ToString();
        }

        /// <summary>Upper-cases, folds Arabic-Indic/fullwidth digit and letter variants, and strips
        /// everything that is not an ASCII letter or digit.</summary>
        public static string Normalize(string raw)
        {
            // Null and empty input both give the empty string, so callers such as IsComplete
            // always get a non-null string.
            if (string.IsNullOrEmpty(raw)) return "";
            var b = new System.Text.StringBuilder(raw.Length);
            var upper = raw.ToUpperInvariant();
            for (var i = 0; i < upper.Length; i++)
            {
                var c = AsciiDigit(upper[i]);
                // After folding, anything still above ASCII or not a letter or digit is dropped:
                // "ab-12 c" becomes "AB12C", and other-script letters vanish rather than being
                // transliterated.
                if (c < 128 && Char.IsLetterOrDigit(c)) b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Expects Normalize output, which is never null; a complete code is exactly CodeLength
        /// characters, so the share form with its dash must be normalized first.
        /// </summary>
        public static bool IsComplete(string normalized) => normalized.Length == RoomsConfig.CodeLength;

        /// <summary>
        /// Maps one character to its ASCII digit or letter by offset from the start of its range,
        /// and returns every other character unchanged.
        /// </summary>
        static char AsciiDigit(char c)
        {
            // Arabic-Indic, Extended Arabic-Indic and fullwidth digits, then fullwidth letters.
            if (c >= '٠' && c <= '٩') return (char)('0' + (c - '٠'));
            if (c >= '۰' && c <= '۹') return (char)('0' + (c - '۰'));
            if (c >= '０' && c <= '９') return (char)('0' + (c - '０'));
            // Only the upper-case fullwidth range is needed, because Normalize upper-cases the
            // whole string before calling this.
            if (c >= 'Ａ' && c <= 'Ｚ') return (char)('A' + (c - 'Ａ'));
            return c;
        }
    }

    /// <summary>
    /// Display text and search folding for rooms.
    /// </summary>
    public static class RoomsText
    {
        /// <summary>
        /// Builds the search key used to compare room names; null and empty input both give "".
        /// </summary>
        public static string Fold(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var b = new System.Text.StringBuilder(text.Length);
            foreach (var c in text)
            {
                // Arabic marks from U+064B to U+0670 and the tatweel are dropped, so a
                // searched room name and one typed into the creation sheet find one another.
                if (c >= '\u064b' && c <= '\u0670') continue;
                // Tatweel is dropped too, so an elongated spelling folds to the same key as the
                // plain one.
                if (c == '\u0640') continue;
                b.Append(c);
            }
            // Trimming happens after the marks are removed, then the result is lower-cased with
            // invariant culture, so the key does not depend on device locale.
            return b.ToString().Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Maps a filter chip to a predicate; every filter value not listed here, not only the one
        /// called Other, falls to the seven-seat test.
        /// </summary>
        public static bool Matches(RoomsFilter f, Room r)
        {
            switch (f)
            {
                case RoomsFilter.All: return true;
                case RoomsFilter.Private: return r.Privacy == RoomPrivacy.Private;
                case RoomsFilter.Seats4: return r.Seats == 4;
                case RoomsFilter.Seats5: return r.Seats == 5;
                case RoomsFilter.Seats6: return r.Seats == 6;
                // "Other" is the seven-seat table.
                default: return r.Seats == 7;
            }
        }

        /// <summary>The host's own display name, or a fallback when the server sent none.</summary>
        public static string HostLabel(Room room) =>
            string.IsNullOrEmpty(room.HostName)
                ? (room.IsMine ? Loc.Tr("players.me") : Loc.Tr("rooms.host_unknown"))
                : room.HostName;

        /// <summary>
        /// Formats a count through the localization number formatter so digits follow the app
        /// language.
        /// </summary>
        public static string Coins(long n) => Loc.Number(n);

        /// <summary>
        /// Zero shows the localized free label; any other value shows as a formatted number.
        /// </summary>
        public static string Fee(int fee) => fee == 0 ? Loc.Tr("rooms.free") : Coins(fee);

        public static string Privacy(RoomPrivacy p) =>
            p == RoomPrivacy.Public ? Loc.Tr("rooms.public") : Loc.Tr("rooms.private");

        /// <summary>
        /// Joins localized parts with " · ": an optional game tag, an optional pairs tag, players,
        /// privacy, the fee when stakes exist, then either the custom-rules tag for Bint or the
        /// turn seconds for the standard game. A standard four-seat public room at 500 gives
        /// players · public · entry fee · seconds.
        /// </summary>
        public static string Summary(int seats, RoomPrivacy privacy, int fee, int turnSeconds,
                                     string game = RoomsConfig.GameFenverel,
                                     TableMode mode = TableMode.Solo, bool customRules = false)
        {
            // With stakes switched off, the fee part is left out entirely, separator included, so
            // even a free room shows no payment text.
            var payment = StoreEconomy.NoStakes
                ? string.Empty
                : " · " + (fee == 0 ? Loc.Tr("rooms.free") : Loc.Tr("rooms.entry_fee", Coins(fee)));
            // Bint rooms never show turn seconds, and show the custom tag only when customRules is
            // true; the standard game always shows its seconds.
            return (game == RoomsConfig.GameBint ? Loc.Tr("bint.game.bint") + " · " : "") +
                   (mode == TableMode.Pairs ? Loc.Tr("pairs.mode_pairs") + " · " : "") +
                   Loc.Tr("rooms.players_count", seats) + " · " + Privacy(privacy) +
                   payment +
                   (game == RoomsConfig.GameBint
                       ? (customRules ? " · " + Loc.Tr("bint.rules.custom_tag") : "")
                       : " · " + Loc.Tr("rooms.seconds", turnSeconds));
        }
    }

    /// <summary>
    /// Whether and why a join action should go forward.
    /// </summary>
    public readonly struct JoinResult
    {
        /// <summary>
        /// Outcome of the join check; Entered is true only for JoinCheck.Ok.
        /// </summary>
        public readonly JoinCheck Check;
        /// <summary>
        /// Fee charged for this join, zero when nothing was charged.
        /// </summary>
        public readonly int FeePaid;
        public readonly Room Room;

        // Set only when the result arrived by code rather than by pressing a row: the
        // seated remote room is minted from what the server answered, and it has to
        // carry the same reconnect key a listed row would have, or its match can never
        // be found again after a reconnect.
        public readonly string Key;

        // The preview names the room and says whether joining it would seat this device
        // or only offer a spectator's seat — a choice only the player can make, so it is
        // never decided here.
        public readonly JoinPreview Preview;

        // The admitted typed code. A remote private result can contain only the canonical
        // player seat; the view keeps the real code for the card and Leave routing.
        public readonly string Code;

        // An accepted private seat request lands the person on a specific seat, while
        // every other join path leaves that choice to the room page.
        public readonly int? Seat;
        /// <summary>
        /// Everything except the check and the room is optional, so a plain refusal needs only
        /// those two arguments.
        /// </summary>
        public JoinResult(JoinCheck check, Room room,
                          int feePaid = 0, string key = null,
                          JoinPreview preview = null, string code = null,
                          int? seat = null)
        { Check = check; Room = room; FeePaid = feePaid; Key = key; Preview = preview; Code = code; Seat = seat; }

        /// <summary>
        /// Only Ok counts as entered; every other check value, including ones that still carry a
        /// room, does not.
        /// </summary>
        public bool Entered => Check == JoinCheck.Ok;
    }

    /// <summary>What is sitting in one lobby chair, shaped for the stage to draw.</summary>
    public sealed class SeatOccupant
    {
        /// <summary>
        /// Flags for the chair drawing; Build sets Ready and Pending only for quick rooms, so they
        /// are always false elsewhere.
        /// </summary>
        public bool IsComputer;
        public bool IsHost;
        public bool IsMe;
        public string Name;
        public string AvatarId;
        public bool Ready;
        public bool Pending;
    }

    /// <summary>One chair of the waiting room: where it sits and who is in it.</summary>
    public readonly struct WaitingSeat
    {
        /// <summary>
        /// Visual chair position on the table layout.
        /// </summary>
        public readonly SeatSlot Slot;
        public readonly SeatOccupant Occupant;

        /// <summary>
        /// SeatIndex defaults to -1 when the caller has no room seat number to give.
        /// </summary>
        public WaitingSeat(SeatSlot slot, SeatOccupant occupant, int seatIndex = -1)
        {
            Slot = slot; Occupant = occupant; SeatIndex = seatIndex;
        }

        /// <summary>
        /// The room's own seat number for this chair, when there is one. Carried rather
        /// than re-derived by whoever draws it: row slots are built in a different order
        /// from turn order.
        /// </summary>
        public readonly int SeatIndex;
    }

    /// <summary>
    /// What the waiting table shows, rebuilt from the room's own roster whenever that
    /// answers. Kept here rather than in Unity UI so the same mapping can be reused and tested.
    /// </summary>
    public static class WaitingRoster
    {
        /// <summary>The chairs a room of this size has, in turn order.</summary>
        public static SeatSlot[] SlotsFor(int seats)
        {
            // Any size other than 5, 6 or 7, including 4 and sizes outside the catalog, gets the
            // four-chair layout.
            switch (seats)
            {
                case 5: return Five;
                case 6: return Six;
                case 7: return Seven;
                default: return Four;
            }
        }

        /// <summary>The same chairs in the order play goes around, starting from the bottom chair.</summary>
        public static SeatSlot[] TurnOrder(int seats)
        {
            // Reverses the layout array starting from Bottom: for four seats, Top, Right, Bottom,
            // Left becomes Bottom, Right, Top, Left.
            var ring = SlotsFor(seats);
            var from = Array.IndexOf(ring, SeatSlot.Bottom);
            var order = new SeatSlot[ring.Length];
            // Adding ring.Length before the modulo keeps the index non-negative as i passes from.
            for (var i = 0; i < ring.Length; i++) order[i] = ring[(from - i + ring.Length) % ring.Length];
            return order;
        }

        /// <summary>
        /// Returns one WaitingSeat per layout chair, in layout order. When this device appears in
        /// the roster, everyone is placed relative to it; otherwise a generic self-and-host layout
        /// is drawn.
        /// </summary>
        public static List<WaitingSeat> Build(Room room, string myName, string myAvatar)
        {
            var slots = SlotsFor(room.Seats);
            var roster = new List<WaitingSeat>(slots.Length);
            RoomMember me = null;
            // Picks the member flagged IsMe; if several carry the flag, the last one wins.
            foreach (var m in room.Members) if (m.IsMe) me = m;

            // A remote or populated room whose members do not include this device also falls
            // through to the self-and-host layout below.
            if (room.IsRemote || room.Members.Count > 0)
            {
                // The server only says who is where, not where the table stands, so the
                // seating is kept relative to this device: the person looking is the
                // Bottom, exactly as in a match, and the host never has to be on camera.
                if (me != null)
                {
                    // Chairs in turn order, so offset 0 is always this device's Bottom chair.
                    var order = TurnOrder(room.Seats);
                    var byChair = new Dictionary<SeatSlot, SeatOccupant>();
                    foreach (var m in room.Members)
                    {
                        // Seat distance from this device, kept in range by a double modulo: with
                        // four seats, me at 3 and a member at 1, ((1 - 3) % 4 + 4) % 4 = 2, so
                        // that member takes order[2], the Top chair.
                        var offset = ((m.SeatIndex - me.SeatIndex) % room.Seats + room.Seats) % room.Seats;
                        // A room larger than the layout, such as eight seats drawn on the
                        // four-chair fallback, produces offsets with no chair; those people are
                        // skipped.
                        if (offset >= order.Length) continue;
                        // This device's own name and avatar come from the caller rather than the
                        // roster, so local profile edits show at once.
                        byChair[order[offset]] = new SeatOccupant
                        {
                            IsHost = m.IsHost, IsMe = m.IsMe, Name = m.IsMe ? myName : m.Name,
                            AvatarId = m.IsMe ? myAvatar : m.AvatarId,
                            Ready = room.Quick && m.QuickReady,
                            Pending = room.Quick && m.QuickPending,
                        };
                    }
                    // Computer guests are part of the seating too, and the same table as the
                    // people: a host choosing to sit companions gets the same room the family
                    // will see, and a remote room another host made is told through here too
                    // rather than those seats reading as empty.
                    foreach (var c in room.Computers)
                    {
                        // Computers go through the same relative offset as the humans.
                        var offset = ((c.SeatIndex - me.SeatIndex) % room.Seats + room.Seats) % room.Seats;
                        if (offset >= order.Length) continue;
                        // A human already placed at that chair keeps it; a computer listed for the
                        // same seat is dropped.
                        if (byChair.ContainsKey(order[offset])) continue;
                        byChair[order[offset]] = new SeatOccupant
                        {
                            IsComputer = true, Name = c.DisplayName, AvatarId = c.AvatarId,
                        };
                    }
                    // Walks the chairs in layout order and gives each its room seat number,
                    // me.SeatIndex plus the chair's turn offset, wrapped by Seats: me at 3 with
                    // four seats, Top at offset 2, gives (3 + 2) % 4 = 1.
                    foreach (var slot in slots)
                    {
                        var offset = Array.IndexOf(order, slot);
                        roster.Add(new WaitingSeat(
                            slot,
                            byChair.TryGetValue(slot, out var occupant) ? occupant : null,
                            (me.SeatIndex + offset) % room.Seats));
                    }
                    return roster;
                }
            }

            // Offline, or a list row that has not been joined yet: the person seats
            // themselves, and the host sits across from them when the room is not theirs.
            var turnOrder = TurnOrder(room.Seats);
            // In this branch the seat number is the chair's position in turn order, so Bottom is
            // always seat 0.
            foreach (var slot in slots)
            {
                var offset = Array.IndexOf(turnOrder, slot);
                // Bottom is always this device, marked host when the room is its own; Top holds
                // the host only for someone else's room, and every other chair stays empty.
                if (slot == SeatSlot.Bottom)
                    roster.Add(new WaitingSeat(slot, new SeatOccupant { IsMe = true, IsHost = room.IsMine, Name = myName, AvatarId = myAvatar }, offset));
                else if (slot == SeatSlot.Top && !room.IsMine)
                    roster.Add(new WaitingSeat(slot, new SeatOccupant { IsHost = true, Name = RoomsText.HostLabel(room), AvatarId = room.HostAvatarId }, offset));
                else
                    roster.Add(new WaitingSeat(slot, null, offset));
            }
            return roster;
        }

        /// <summary>How many chairs are still empty.</summary>
        public static int Empty(List<WaitingSeat> roster)
        {
            // Counts chairs with no occupant; computer guests count as filled.
            var n = 0;
            foreach (var seat in roster) if (seat.Occupant == null) n++;
            return n;
        }

        /// <summary>Who has pressed "play now" against how many are here to play.</summary>
        public static (int ready, int people) QuickReady(Room room)
        {
            // Only present people count toward the quick-start tally; members away with a held
            // seat are left out of both numbers.
            var ready = 0;
            var people = 0;
            foreach (var m in room.Members)
            {
                // A pending member is skipped before counting, so a departed player never blocks
                // the everyone-ready test.
                if (m.QuickPending) continue;
                people++;
                if (m.QuickReady) ready++;
            }
            return (ready, people);
        }

        /// <summary>How many seated humans are away with their seat held for them.</summary>
        public static int QuickPending(Room room)
        {
            // Counts members whose seat is held while they are away; they are the ones QuickReady
            // leaves out.
            var n = 0;
            foreach (var m in room.Members) if (m.QuickPending) n++;
            return n;
        }

        /// <summary>"Start now", or "waiting for the others — n/total" once it has been pressed.</summary>
        public static string QuickPlayLabel(bool mePressed, int ready, int people)
        {
            // Before this device presses, the label is always the plain play-now text, whatever
            // the others have done.
            if (!mePressed) return Loc.Tr("r42lobby.quick.play_now");
            // The starting text needs at least one present person and everyone ready: ready 2 of
            // people 2 shows starting, ready 1 of 2 shows the waiting text with 1 and 2, and
            // people 0 always shows waiting.
            return people > 0 && ready >= people
                ? Loc.Tr("r42lobby.quick.starting")
                : Loc.Tr("r42lobby.quick.waiting_others", ready, people);
        }

        /// <summary>
        /// Counts chairs whose occupant is a computer guest; empty chairs and humans are not
        /// counted.
        /// </summary>
        public static int Computers(List<WaitingSeat> roster)
        {
            var n = 0;
            foreach (var seat in roster) if (seat.Occupant != null && seat.Occupant.IsComputer) n++;
            return n;
        }

        /// <summary>
        /// Chair layouts in the order Build adds them to the roster; each contains Bottom exactly
        /// once, which TurnOrder relies on to find its starting chair.
        /// </summary>
        static readonly SeatSlot[] Four = { SeatSlot.Top, SeatSlot.Right, SeatSlot.Bottom, SeatSlot.Left };
        /// <summary>
        /// Five-chair layout; TurnOrder reverses it starting from Bottom.
        /// </summary>
        static readonly SeatSlot[] Five = { SeatSlot.Top, SeatSlot.TopRight, SeatSlot.Right, SeatSlot.Bottom, SeatSlot.Left };
        /// <summary>
        /// Six-chair layout, adding TopLeft ahead of the five-chair set.
        /// </summary>
        static readonly SeatSlot[] Six = { SeatSlot.TopLeft, SeatSlot.Top, SeatSlot.TopRight, SeatSlot.Right, SeatSlot.Bottom, SeatSlot.Left };
        /// <summary>
        /// Seven-chair layout, the only one with BottomRight.
        /// </summary>
        static readonly SeatSlot[] Seven = { SeatSlot.TopLeft, SeatSlot.Top, SeatSlot.TopRight, SeatSlot.Right, SeatSlot.BottomRight, SeatSlot.Bottom, SeatSlot.Left };
    }
}
