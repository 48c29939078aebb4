/*
 * Holds the client-side records for the social screens: friends and friend requests, player cards,
 * blocked players, room chat, voice rooms with their stage seats and speaking requests, and the
 * gift catalogue. Most types are mutable field bags filled elsewhere. Their computed properties
 * turn those fields into display values such as last-seen wording, win rate, title tier, room tint
 * and ownership. Every "is this me" check compares against Session.UserId. Gift lookups go through
 * the static GiftCatalog.Current, which starts as a copy of the built-in defaults.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>
    /// A mutable friend row. Its computed members read the room fields and Activity, so they only
    /// change when those fields are reassigned.
    /// </summary>
    public sealed class FriendEntry
    {
        public string UserId;
        public string Name;
        public string AvatarId;
        public string PublicId;

        /// <summary>
        /// Presence and LiveOnline are separate. Online reads only LiveOnline, while
        /// PlayingOnDevice requires LiveOnline and an Online presence together.
        /// </summary>
        public Presence Presence;
        public string RoomCode;
        public int? RoomSeatsFree;
        public FriendAction Action;
        public bool Buddy;
        public bool GiftSent;
        public bool Vip;
        public bool Champion;
        public int SeasonPoints;
        /// <summary>
        /// Null means the last-seen time is unknown. DaysAway then returns null, and LastSeenLine
        /// speaks only for the AbsentDays presence.
        /// </summary>
        public DateTime? LastSeenAt;

        public string RoomId;
        public bool? RoomPublic;
        public int? RoomChairsFree;
        public bool RoomQuick;
        public bool RoomBint;

        /// The game in the room itself, by wire key. Empty when the host hasn't chosen one yet.
        public string RoomGame;

        public bool RoomPairs;
        public FriendActivity Activity;
        public bool LiveOnline;

        public int Unread;

        /// Online, present, and reporting a known game from a device.
        public bool PlayingOnDevice => Online
                                      && Presence == Presence.Online
                                      && Activity != null && Activity.Kind == "device"
                                      && Activity.Game != PlayingGame.Unknown;

        /// <summary>
        /// Presence is never consulted here. A friend whose presence says Online but whose
        /// LiveOnline is false counts as offline.
        /// </summary>
        public bool Online => LiveOnline;

        /// At least 1 once a last-seen time is known.
        public int? DaysAway(DateTime now)
        {
            if (!LastSeenAt.HasValue) return null;
            // The cast truncates, so 2.9 days gives 2. Any result below 1, including a negative
            // one from a LastSeenAt in the future, is clamped to 1.
            var d = (int)(now - LastSeenAt.Value).TotalDays;
            return d < 1 ? 1 : d;
        }

        /// The last-seen sentence, in the player's own language.
        public string LastSeenLine(DateTime now)
        {
            // With no timestamp, every presence other than AbsentDays returns null, so callers
            // must handle a null line.
            if (!LastSeenAt.HasValue)
                return Presence == Presence.AbsentDays ? "friends_hub.status.long".Tr() : null;
            var gap = now - LastSeenAt.Value;
            // Worked through: a gap of 45 seconds gives m = 0 and "seen now". A gap of 3h20m gives
            // m = 200, hours = 3 and the "_few" hours key. A gap of 26 hours is at least a day and
            // reads as absent for 1 day. A future LastSeenAt gives negative minutes and also lands
            // on "seen now".
            if (gap.TotalDays >= 1)
                return "friends_hub.status.absent".Tr(Loc.Number((long)(DaysAway(now) ?? 1)));
            var m = (int)gap.TotalMinutes;
            if (m < 1) return "friends_hub.status.seen_now".Tr();
            // AgoKey maps n = 1 to "_1", 2 to "_2", 3 through 10 to "_few" and 11 or more to
            // "_many". So 11 minutes uses the "_many" key and 5 hours uses "_few".
            if (m < 60) return AgoKey("minutes", m).Tr(Loc.Number(m));
            var hours = (int)gap.TotalHours;
            return AgoKey("hours", hours).Tr(Loc.Number(hours));
        }

        /// Keys are singular / dual / few (up to 10) / many.
        static string AgoKey(string unit, int n)
            => "friends_hub.status.seen_" + unit + (n == 1 ? "_1" : n == 2 ? "_2" : n > 10 ? "_many" : "_few");

        /// The room's own game first, then whatever the friend's activity reports.
        public PlayingGame Game => RoomBint ? PlayingGame.Bint
            : FriendPlaying.Of(RoomGame) is { } g && g != PlayingGame.Unknown ? g
            : Activity?.Game ?? PlayingGame.Unknown;

        /// A room deliberately set up to play Pairs — wherever it came from.
        public bool Pairs => RoomPairs || Activity is { Pairs: true };

        public FriendEntry() {}
    }

    public sealed class FriendRequestRow
    {
        public string UserId;
        public string Name;
        public string AvatarId;
        public string PublicId;
        public FriendRequestRow() {}
    }

    /// <summary>
    /// An immutable pair. default(FriendGifts) has both Count and CoinsEach at zero.
    /// </summary>
    public readonly struct FriendGifts
    {
        public readonly int Count;
        public readonly int CoinsEach;
        public FriendGifts(int count, int coinsEach) { Count = count; CoinsEach = coinsEach; }
    }

    public sealed class PlayerCard
    {
        public string UserId;
        public string PublicId;
        public string Name;
        public string AvatarId;
        public int MatchesPlayed;
        public int MatchesWon;
        public int SeasonPoints;
        public Relation Relation;
        public bool Subscriber;
        public bool Champion;
        public string ChampionOf;
        /// <summary>
        /// TitleIndex reads this one-based. Title 3 counts as index 2, values above 6 are capped at
        /// 5, and 0 or 1 never beat the level-derived band.
        /// </summary>
        public int Title;

        /// `null` until there has been at least one game.
        public int? WinRatePercent => MatchesPlayed == 0
            ? null
            : (int)System.Math.Round(MatchesWon * 100.0 / MatchesPlayed);

        /// The highest tier band this level reaches, raised by the server's title when that is higher.
        public int TitleIndex
        {
            get
            {
                // The loop ends on the last index whose threshold Level meets. If no threshold is
                // met, the band stays 0.
                int fromLevel = 0;
                for (int i = 0; i < LevelConfig.TitleFromLevel.Length; i++)
                    if (Level >= LevelConfig.TitleFromLevel[i]) fromLevel = i;
                // Example: if Level reaches index 2 and Title is 5, this gives Max(2, Min(5, 4)) =
                // 4. With Title 0 it gives Max(2, -1) = 2.
                return System.Math.Max(fromLevel, System.Math.Min(5, Title - 1));
            }
        }

        /// A copy of the card with the given relation.
        public PlayerCard With(Relation r)
        {
            // MemberwiseClone copies every field shallowly. The original card keeps its relation,
            // and every other value is shared or copied as is.
            var copy = (PlayerCard)MemberwiseClone();
            copy.Relation = r;
            return copy;
        }

        /// <summary>
        /// Starts at 1, the value TitleIndex measures against LevelConfig.TitleFromLevel until a
        /// real level is assigned.
        /// </summary>
        public int Level = 1;

        public PlayerCard() { }
    }

    public sealed class BlockedPlayer
    {
        public string UserId;
        public string Name;
        public string AvatarId;
        public string PublicId;
        public BlockedPlayer() { }
    }

    /// One message in a room's text chat; identity fields are the message author's.
    public sealed class ChatMessage
    {
        public string Id;
        public string UserId;
        public string Name;
        public string AvatarId;
        public string PublicNumber;
        public string Text;
        public System.DateTime CreatedAt;

        public bool Subscriber;
        public bool Champion;
        /// <summary>
        /// Defaults to 1, the same as PlayerCard.Level, when the message carries no level.
        /// </summary>
        public int Level = 1;
        public ChatMessage() { }
    }

    /// <summary>
    /// A lightweight identity used by rooms, seats, requests and chat lines. A person with a null
    /// or empty UserId is neither me nor remote.
    /// </summary>
    public sealed class SocialPerson
    {
        public string UserId;
        public string Name;
        public string AvatarId;
        public string PublicId;
        public bool Vip;

        public string FrameId;

        /// True only for a non-empty user id that matches the signed-in user.
        public bool IsMe => !string.IsNullOrEmpty(UserId) && UserId == Session.UserId;

        /// A real user id behind this person at all.
        public bool IsRemote => !string.IsNullOrEmpty(UserId);

        public SocialPerson() { }
    }

    /// <summary>
    /// Room state with defaults for a freshly created room: the first known cover, public, and a
    /// stage of 10, which is the first entry in SocialConfig.StageSizes.
    /// </summary>
    public sealed class VoiceRoom
    {
        public string Id;
        public string Name;
        public SocialPerson Host;

        /// <summary>
        /// The ownership checks in MajlisSnapshot prefer this over Host whenever it is set.
        /// </summary>
        public string OwnerUserId;

        public string Status;
        public string Topic;
        public int Listeners;

        public string Number;

        public string Announcement;

        public string Background;

        public int LikeCount;
        public bool Following;
        public int Followers;

        public string CoverKey = "riyadh_night";

        public bool Public = true;

        public int StageSize = 10;

        public List<string> Tags = new();

        /// A palette index for the room: fixed for the known covers, otherwise folded off the cover key.
        public int TintIndex
        {
            get
            {
                switch (CoverKey)
                {
                    case "riyadh_night": return 0;
                    case "poetry_house": return 1;
                    case "diwaniya": return 2;
                    case "desert_night": return 3;
                }
                int h = 0;
                // Folds the key into an int, which may wrap silently in default unchecked
                // arithmetic. Since h % 4 lies between -3 and 3, Abs always yields 0 to 3.
                // Example: "ab" gives 97 * 31 + 98 = 3105, and 3105 % 4 = 1. A null key gives 0.
                foreach (var c in CoverKey ?? "") h = h * 31 + c;
                return System.Math.Abs(h % 4);
            }
        }

        public VoiceRoom() { }
    }

    /// One seat on the room's stage. `Person == null` is an open seat.
    public sealed class MicSeat
    {
        /// <summary>
        /// The seat's position in MajlisSnapshot.Stage as supplied, not checked against the list
        /// here.
        /// </summary>
        public int Index;

        /// <summary>
        /// A new seat is a Speaker seat unless the data says otherwise.
        /// </summary>
        public MajlisRole Role = MajlisRole.Speaker;
        public SocialPerson Person;

        public int Stars;

        public bool Muted;
        public bool Locked;

        public bool Taken => Person != null;
    }

    /// One person's open ask to speak. VIP asks sort ahead of plain ones.
    public sealed class MicRequest
    {
        public string Id;
        public SocialPerson Person;
        /// <summary>
        /// A request with no person counts as not VIP.
        /// </summary>
        public bool Vip => Person is { Vip: true };
    }

    /// One line in the room's chat.
    public sealed class MajlisLine
    {
        public string Id;
        public MajlisLineKind Kind;
        public SocialPerson Person;
        public string Text;

        /// <summary>
        /// These fields describe a gift line. Recipients defaults to 1 so a line without a count
        /// still names a single receiver.
        /// </summary>
        public string Gift;
        public SocialPerson GiftTo;
        public int Quantity;

        public int Recipients = 1;
    }

    /// Everything the room surface needs for one redraw.
    public sealed class MajlisSnapshot
    {
        public VoiceRoom Room;

        /// `null` until the room itself has been loaded.
        public MajlisRole? ViewerRole;

        /// <summary>
        /// A flag set from outside. It is not derived from ViewerRole or the ownership checks.
        /// </summary>
        public bool CanModerate;

        /// <summary>
        /// True as soon as any role is known, including the lowest one.
        /// </summary>
        public bool Joined => ViewerRole.HasValue;

        /// The host role, the host seat held by this user, or the room's owning account.
        public bool IAmOwner => ViewerRole == MajlisRole.Host || (Room != null
            && ((Room.Host != null && Room.Host.IsMe)
                || (Room.OwnerUserId != null && Room.OwnerUserId == Session.UserId)));

        /// The owning account; rooms without an owner fall back to the host seat.
        public bool IAmRealOwner => Room != null
            && (Room.OwnerUserId != null
                ? Room.OwnerUserId == Session.UserId
                : Room.Host != null && Room.Host.IsMe);

        /// <summary>
        /// Scans Stage in order and returns the first taken seat whose person is the signed-in
        /// user. It returns null on an empty stage or when the user holds no seat; persons without
        /// a user id never match.
        /// </summary>
        public MicSeat MySeat
        {
            get
            {
                foreach (var seat in Stage)
                    if (seat.Taken && seat.Person.IsMe) return seat;
                return null;
            }
        }

        /// Moves VIP requests ahead of the rest, keeping the order within each group.
        public void SortRequests()
        {
            // This is a stable partition done in place on MicRequests. Example: [a, V1, b, V2]
            // becomes [V1, V2, a, b]. Anyone holding a reference to the list sees the new order.
            var vip = new List<MicRequest>();
            var rest = new List<MicRequest>();
            foreach (var r in MicRequests)
                (r.Vip ? vip : rest).Add(r);
            MicRequests.Clear();
            MicRequests.AddRange(vip);
            MicRequests.AddRange(rest);
        }

        /// <summary>
        /// Empty until filled. MySeat and SortRequests work on whatever these lists contain at call
        /// time.
        /// </summary>
        public List<MicSeat> Stage = new();
        public List<SocialPerson> TopSupporters = new();
        public List<MicRequest> MicRequests = new();

        public MajlisSnapshot() { }
    }

    /// <summary>
    /// Shared limits and tunables. Nothing in this class enforces them; other code reads them.
    /// </summary>
    public static class SocialConfig
    {
        public const float Bubble = 3f;

        public const float ComboWindow = 4f;

        public const float Entrance = 2.8f;

        public const int MaxChatLength = 80;
        public const int ChatLines = 8;

        public const int MajlisNameMaxLength = 24;

        public const int FriendGiftCoins = 100;

        public const int BuddyBonusPercent = 20;

        /// The stage sizes a room creator may choose from.
        public static readonly int[] StageSizes = new[] { 10, 8 };
    }

    /// One gift in the catalog.
    public sealed class GiftDef
    {
        public string Id;
        public string NameAr;
        public string NameEn;
        public int PriceGems;
        public GiftTier Tier;
        public bool VipOnly;
        /// <summary>
        /// Zero unless set, so gifts with equal sort orders fall back to ordering by price in
        /// GiftCatalog.In.
        /// </summary>
        public int SortOrder;

        /// The name in the current language, then the other one, then a localized key, then the id.
        public string Name
        {
            // Example: in a right-to-left language with NameAr empty and NameEn "Rose", this
            // returns "Rose". When both names are empty, it uses the "majlis2.gifts." key if Loc
            // has it, otherwise the bare Id. Built-in defaults set no names, so they always take
            // that last path.
            get
            {
                var lang = Loc.IsRtl ? NameAr : NameEn;
                if (string.IsNullOrEmpty(lang)) lang = Loc.IsRtl ? NameEn : NameAr;
                if (!string.IsNullOrEmpty(lang)) return lang;
                var key = "majlis2.gifts." + Id;
                return Loc.Has(key) ? key.Tr() : Id;
            }
        }
        /// <summary>
        /// Matches Gifts.CatPopular, so a gift without a category lands in the first tab.
        /// </summary>
        public string Category = "popular";
        public GiftDef() { }
    }

    public static class Gifts
    {
        public const string CatPopular = "popular";
        public const string CatOccasions = "occasions";
        public const string CatLuxury = "luxury";
        public const string CatCouncil = "council";
        public const string CatVip = "vip";

        /// The gift's own texture when there is one, otherwise the generic gift art.
        public static string Art(string id)
        {
            // Example: id "rose" gives "gift_rose" when that texture exists and "gift" otherwise.
            // A null id yields "gift_".
            var art = "gift_" + id;
            return KkUi.HasTex(art) ? art : "gift";
        }

        /// Unknown tier names fall back to a tier chosen by price.
        public static GiftTier ParseTier(string raw, int price) => raw switch
        {
            "grand" => GiftTier.Grand,
            "medium" => GiftTier.Medium,
            "small" => GiftTier.Small,
            _ => price >= 999 ? GiftTier.Grand : price >= 99 ? GiftTier.Medium : GiftTier.Small,
        };

        /// <summary>
        /// Round-trips with ParseTier for the three named tiers. An unrecognized tier name priced
        /// at 500 parses as Medium and writes back as "medium". Any other enum value writes as
        /// "small".
        /// </summary>
        public static string WireTier(GiftTier t) => t switch
        {
            GiftTier.Grand => "grand",
            GiftTier.Medium => "medium",
            _ => "small",
        };

        /// A gift id given either as an object with an `id` or as a plain string; empty is `null`.
        public static string ParseId(object raw)
        {
            // A dictionary is read through its "id" entry. A plain string is used directly. Any
            // other object, including null, yields null through the as cast, and an empty result
            // is also turned into null.
            var s = raw is Dictionary<string, object> o ? JsonRead.Str(o, "id") : raw as string;
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// Leaves names, SortOrder and any other field unset. Because of that, default gifts order
        /// by price within a category and take their display name from a key or their id.
        /// Defaults() builds new objects on every call, so editing one result never touches
        /// another.
        /// </summary>
        static GiftDef D(string id, int price, string cat, GiftTier tier, bool vip = false) => new()
        {
            Id = id,
            PriceGems = price,
            Category = cat,
            Tier = tier,
            VipOnly = vip,
        };

        /// The built-in gift list.
        public static List<GiftDef> Defaults() => new()
        {
            D("rose", 1, CatPopular, GiftTier.Small), D("coffee", 5, CatPopular, GiftTier.Small),
            D("palm", 10, CatPopular, GiftTier.Small), D("dates", 15, CatPopular, GiftTier.Small),
            D("crescent", 30, CatPopular, GiftTier.Small), D("lamp", 99, CatPopular, GiftTier.Medium),
            D("swords", 199, CatPopular, GiftTier.Medium), D("tent", 499, CatPopular, GiftTier.Medium),
            D("falcon", 999, CatPopular, GiftTier.Grand),
            D("rose_bouquet", 49, CatOccasions, GiftTier.Small),
            D("perfume", 149, CatOccasions, GiftTier.Medium), D("crown", 1999, CatOccasions, GiftTier.Grand),
            D("oud", 299, CatLuxury, GiftTier.Medium), D("camel", 1499, CatLuxury, GiftTier.Grand),
            D("yacht", 4999, CatLuxury, GiftTier.Grand),
            D("dallah", 25, CatCouncil, GiftTier.Small), D("bakhoor", 59, CatCouncil, GiftTier.Small),
            D("mabkhara", 199, CatCouncil, GiftTier.Medium),
            D("vip_golden_falcon", 2999, CatVip, GiftTier.Grand, true),
            D("vip_palace", 9999, CatVip, GiftTier.Grand, true), D("vip_jewel_crown", 4999, CatVip, GiftTier.Grand, true),
            D("vip_arabian_horse", 3999, CatVip, GiftTier.Grand, true),
            D("vip_meteor", 1999, CatVip, GiftTier.Grand, true),
            D("vip_royal_majlis", 6999, CatVip, GiftTier.Grand, true),
        };

        /// The tab order of the gift categories.
        public static readonly string[] Categories =
            { CatPopular, CatOccasions, CatLuxury, CatCouncil, CatVip };

        /// The quantities offered when sending a gift.
        public static readonly int[] Quantities = { 1, 5, 10, 50, 99 };
    }

    /// <summary>
    /// Items is a readonly reference whose contents can still change, and lookups always see its
    /// current contents.
    /// </summary>
    public sealed class GiftCatalog
    {
        /// A catalog built from the built-in defaults.
        public static GiftCatalog Local()
        {
            var c = new GiftCatalog();
            c.Items.AddRange(Gifts.Defaults());
            return c;
        }

        public GiftDef Find(string id)
        {
            // Exact, case-sensitive match. With duplicate ids the first one in Items wins, and a
            // null id matches a gift whose Id is null.
            foreach (var g in Items)
                if (g.Id == id) return g;
            return null;
        }

        /// An id not in the catalog falls back to the built-in defaults, then to a bare gift
        /// with its tier parsed from the given name.
        public GiftDef Resolve(string id, string tier = null)
        {
            // Example: "yacht" missing from Items but present in the defaults returns the default
            // entry priced 4999. An unknown id with tier "grand" returns a bare Grand gift. A null
            // tier parses at price 0 to Small, and a null id becomes "gift". Each miss on Items
            // builds a fresh default list.
            var hit = Find(id);
            if (hit != null) return hit;
            foreach (var d in Gifts.Defaults())
                if (d.Id == id) return d;
            return new GiftDef { Id = id ?? "gift", Tier = Gifts.ParseTier(tier, 0) };
        }

        public List<GiftDef> In(string category)
        {
            // Category must match exactly. An unknown or null category gives an empty list, not an
            // error.
            var list = new List<GiftDef>();
            foreach (var g in Items)
                if (g.Category == category) list.Add(g);
            // By sort order, then by price.
            list.Sort((a, b) => a.SortOrder != b.SortOrder
                ? a.SortOrder.CompareTo(b.SortOrder)
                : a.PriceGems.CompareTo(b.PriceGems));
            return list;
        }

        public readonly List<GiftDef> Items = new();
        public GiftCatalog() { }

        /// <summary>
        /// A mutable static that starts with the built-in defaults. Assigning a new catalog changes
        /// what every reader of Current sees from then on.
        /// </summary>
        public static GiftCatalog Current = Local();
    }

}
