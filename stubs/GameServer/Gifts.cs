// Stands in for the game's server: paid gifts (GET /gifts/catalog, POST /gifts/send charged in gems with an idempotency
// key, GET /gifts/wall/{userId}, GET /gifts/history) and their pushes: giftSent to a majlis, tableGift to a live table,
// globalGift to everyone for a grand gift.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    /// <summary>
    /// Keeps every gift send in an in-memory list behind one lock, and the wall, history and Sends
    /// all read from that list. A send first checks the gift, a quantity of 1 to 99 and distinct
    /// recipients other than the sender. It then replays the stored answer for a repeated sender
    /// and idempotency key. Otherwise it checks any majlis or live table named, takes price ×
    /// quantity gems per recipient, and records one row per recipient. Each recipient is credited
    /// CoinsFor coins: a palm (10 gems) × 3 gives 30 / 2 × 10 = 150. Map resolves the majlis, room
    /// and socket services, so it must run before any request.
    /// </summary>
    public sealed class Gifts : IArea
    {
        public const int MaxQuantity = 99;

        sealed class Gift
        {
            public string Id, Category, Tier;
            public int Price, Sort;
            public bool VipOnly;
        }

        static Gift G(string id, int price, string category, string tier, int sort, bool vip = false) =>
            new Gift { Id = id, Price = price, Category = category, Tier = tier, Sort = sort, VipOnly = vip };

        /// <summary>The catalogue: id, price in gems, shelf, tier, and whether only subscribers may send it.</summary>
        static readonly List<Gift> Catalog = new List<Gift>
        {
            G("rose", 1, "popular", "small", 1), G("coffee", 5, "popular", "small", 2), G("palm", 10, "popular", "small", 3),
            G("dates", 15, "popular", "small", 4), G("crescent", 30, "popular", "small", 5), G("lamp", 99, "popular", "medium", 6),
            G("swords", 199, "popular", "medium", 7), G("tent", 499, "popular", "medium", 8), G("falcon", 999, "popular", "grand", 9),
            G("rose_bouquet", 49, "occasions", "small", 1), G("perfume", 149, "occasions", "medium", 2), G("crown", 1999, "occasions", "grand", 3),
            G("oud", 299, "luxury", "medium", 1), G("camel", 1499, "luxury", "grand", 2), G("yacht", 4999, "luxury", "grand", 3),
            G("dallah", 25, "council", "small", 1), G("bakhoor", 59, "council", "small", 2), G("mabkhara", 199, "council", "medium", 3),
            G("vip_meteor", 1999, "vip", "grand", 1, true), G("vip_golden_falcon", 2999, "vip", "grand", 2, true),
            G("vip_arabian_horse", 3999, "vip", "grand", 3, true), G("vip_jewel_crown", 4999, "vip", "grand", 4, true),
            G("vip_royal_majlis", 6999, "vip", "grand", 5, true), G("vip_palace", 9999, "vip", "grand", 6, true),
        };

        sealed class Sent
        {
            public string GiftId, From, To, MajlisId;
            public int Quantity;
            public long Gems;
            public DateTime At;
        }

        readonly object _gate = new object();
        readonly List<Sent> _sent = new List<Sent>();
        /// <summary>(sender, idempotency key) → the answer the first send got.</summary>
        readonly Dictionary<(string, string), Dictionary<string, object>> _done = new Dictionary<(string, string), Dictionary<string, object>>();
        long _sequence;
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Users _users;
        readonly Wallet _wallet;
        readonly Friends _friends;
        readonly Notifications _notes;
        Majalis _majalis;
        Rooms _rooms;
        SocketIoServer _io;

        public Gifts(ServerOptions options, Auth auth, Users users, Wallet wallet, Friends friends, Notifications notes)
        {
            _options = options;
            _auth = auth;
            _users = users;
            _wallet = wallet;
            _friends = friends;
            _notes = notes;
        }

        static Dictionary<string, object> Describe(Gift g) => new Dictionary<string, object>
        {
            ["id"] = g.Id, ["priceGems"] = g.Price, ["category"] = g.Category, ["tier"] = g.Tier, ["vipOnly"] = g.VipOnly, ["sortOrder"] = g.Sort,
        };

        static Dictionary<string, object> Brief(Gift g) => new Dictionary<string, object> { ["id"] = g.Id, ["tier"] = g.Tier };

        /// <summary>Coins each receiver is paid for a gift: half its gems, at ten coins a gem.</summary>
        static long CoinsFor(Gift g, int quantity) => g.Price * quantity / 2 * 10;

        /// <summary>The running match a send names, with the sender's seat; null with the refusal.</summary>
        IResult AtTable(string matchId, string me, List<string> to, out Table table, out Room room)
        {
            lock (Rooms.Gate)
            {
                room = _rooms.All.Values.FirstOrDefault(r => r.Table?.Id == matchId);
                table = room?.Table;
                if (table == null || table.Over) return Http.Fail(404, "MATCH_NOT_FOUND", "no such match is running");
                if (table.Seated(me) < 0) return Http.Fail(403, "MATCH_FORBIDDEN", "only a seated player sends gifts here");
                var t = table;
                if (to.Any(uid => t.Seated(uid) < 0)) return Http.Fail(409, "GIFT_RECIPIENT_ABSENT", "a recipient is not at the table");
                return null;
            }
        }

        IResult InMajlis(string majlisId, string me, List<string> to, out Majlis m)
        {
            m = _majalis.Find(majlisId);
            if (m == null) return Http.Fail(404, "MAJLIS_NOT_FOUND", "no such majlis");
            lock (_majalis.Gate)
            {
                if (m.Status != "live") return Http.Fail(409, "MAJLIS_CLOSED", "the majlis has closed");
                if (!m.Members.Contains(me)) return Http.Fail(403, "MAJLIS_NOT_MEMBER", "join the majlis first");
                var room = m;
                return to.Any(uid => !room.Members.Contains(uid)) ? Http.Fail(409, "GIFT_RECIPIENT_ABSENT", "a recipient has left") : null;
            }
        }

        /// <summary>tableGift to every player in their own turned seats (a Fenverel view puts each player at 0) and to watchers.</summary>
        void TableGift(Table t, Room r, string from, List<string> to, Gift g, int quantity)
        {
            List<(string uid, int me)> viewers;
            lock (Rooms.Gate)
            {
                viewers = Enumerable.Range(0, t.N).Where(s => t.Users[s] != null && !t.Left[s]).Select(s => (t.Users[s], t.Bint ? 0 : s)).ToList();
                viewers.AddRange(r.Spectators.Where(s => t.Seated(s.UserId) < 0).Select(s => (s.UserId, 0)));
            }
            int Turn(int seat, int me) => (seat - me + t.N) % t.N;
            foreach (var (uid, me) in viewers.Distinct())
                _io.EmitToUser(uid, "/game", "tableGift", new Dictionary<string, object>
                {
                    ["matchId"] = t.Id, ["fromSeat"] = Turn(t.Seated(from), me), ["toSeats"] = to.Select(u => Turn(t.Seated(u), me)).ToList(),
                    ["giftId"] = g.Id, ["tier"] = g.Tier, ["quantity"] = quantity,
                });
        }

        Dictionary<string, object> Row(Sent s, bool sent) => new Dictionary<string, object>
        {
            ["giftId"] = s.GiftId, ["quantity"] = s.Quantity, ["gemsSpent"] = s.Gems, ["otherUser"] = _friends.Person(sent ? s.To : s.From),
            ["majlisId"] = s.MajlisId, ["createdAt"] = Http.Iso(s.At),
        };

        /// <summary>Every send so far, one a recipient (the honor boards and daily tasks count them).</summary>
        public List<(string From, string To, long Gems, DateTime At)> Sends()
        {
            lock (_gate) return _sent.Select(s => (s.From, s.To, s.Gems, s.At)).ToList();
        }

        public void Map(WebApplication app)
        {
            _majalis = app.Services.GetRequiredService<Majalis>();
            _rooms = app.Services.GetRequiredService<Rooms>();
            _io = app.Services.GetRequiredService<SocketIoServer>();

            app.MapGet("/gifts/catalog", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
                Results.Json(new { gifts = Catalog.Select(Describe).ToList() })));

            app.MapPost("/gifts/send", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var g = Catalog.FirstOrDefault(x => x.Id == Http.Str(body, "giftId"));
                if (g == null) return Http.Fail(404, "GIFT_NOT_FOUND", "no such gift");
                var quantity = (int)(Http.Long(body, "quantity") ?? 1);
                if (quantity < 1 || quantity > MaxQuantity) return Http.Fail(400, "QUANTITY_INVALID", "1 to " + MaxQuantity + " at a time");
                var to = (body["recipientIds"] as JsonArray)?.Select(n => n?.ToString()).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                if (to == null || to.Count == 0) return Http.Fail(400, "RECIPIENTS_REQUIRED", "name at least one recipient");
                if (to.Contains(me.Id)) return Http.Fail(400, "GIFT_SELF", "a gift goes to someone else");
                var key = Http.Str(body, "idempotencyKey");
                lock (_gate)
                    if (key != null && _done.TryGetValue((me.Id, key), out var again)) return Results.Json(again);
                if (to.Any(uid => _users.ById(uid) == null)) return Http.Fail(404, "USER_NOT_FOUND", "no such player");
                if (to.Any(uid => _friends.Blocked(me.Id, uid))) return Http.Fail(403, "BLOCKED", "a recipient cannot receive from you");
                if (g.VipOnly && !_friends.Vip(me))
                    return Results.Json(new { vipRequired = true, sequence = 0, coinsCreditedPerRecipient = 0 });

                var majlisId = Http.Str(body, "majlisId");
                var matchId = Http.Str(body, "matchId");
                Majlis m = null;
                Table table = null;
                Room room = null;
                var refused = majlisId != null ? InMajlis(majlisId, me.Id, to, out m)
                    : matchId != null ? AtTable(matchId, me.Id, to, out table, out room) : null;
                if (refused != null) return refused;

                long gemsEach = (long)g.Price * quantity;
                if (!_wallet.TrySpend(me.Id, true, gemsEach * to.Count))
                    return Http.Fail(409, "WALLET_INSUFFICIENT_FUNDS", "not enough gems");
                var coins = CoinsFor(g, quantity);
                long sequence;
                var at = _options.UtcNow();
                lock (_gate)
                {
                    sequence = ++_sequence;
                    foreach (var uid in to)
                        _sent.Add(new Sent { GiftId = g.Id, From = me.Id, To = uid, MajlisId = m?.Id, Quantity = quantity, Gems = gemsEach, At = at });
                }
                foreach (var uid in to) _wallet.Credit(uid, coins, 0);
                var (myCoins, myGems) = _wallet.Balance(me.Id);
                var answer = new Dictionary<string, object>
                {
                    ["sequence"] = sequence, ["coinsCreditedPerRecipient"] = coins, ["totalGems"] = gemsEach * to.Count,
                    ["coins"] = myCoins, ["gems"] = myGems,
                };
                lock (_gate)
                    if (key != null) _done[(me.Id, key)] = answer;

                if (m != null)
                {
                    _majalis.Gifted(m, me.Id, to, gemsEach);
                    _majalis.Emit(m, "giftSent", new Dictionary<string, object>
                    {
                        ["sequence"] = sequence, ["sender"] = _friends.Person(me.Id), ["gift"] = Brief(g), ["quantity"] = quantity,
                        ["totalGems"] = gemsEach * to.Count,
                        ["recipients"] = to.Select(uid => new Dictionary<string, object>
                        {
                            ["userId"] = uid, ["seatIndex"] = m.SeatOf(uid) is int s && s >= 0 ? s : null, ["name"] = _users.ById(uid)?.Name,
                        }).ToList(),
                    });
                }
                else if (table != null) TableGift(table, room, me.Id, to, g, quantity);
                else
                    foreach (var uid in to)
                    {
                        _notes.Add(uid, "giftReceived", "notifications.giftReceived.title", null, new object[] { me.Name });
                        _friends.Push(uid, "friends", new { kind = "gift", userId = me.Id });
                    }

                if (g.Tier == "grand")
                {
                    var global = new Dictionary<string, object>
                    {
                        ["majlisId"] = m?.Id, ["majlisTopic"] = m == null ? null : m.Topic ?? m.Name, ["sender"] = _friends.Person(me.Id),
                        ["gift"] = Brief(g), ["quantity"] = quantity, ["recipientName"] = _users.ById(to[0])?.Name,
                        ["recipientCount"] = to.Count, ["totalGems"] = gemsEach * to.Count,
                    };
                    foreach (var c in _io.Clients("/majlis")) _ = c.Emit("globalGift", global);
                }
                return Results.Json(answer);
            }));

            app.MapGet("/gifts/wall/{userId}", (HttpContext ctx, string userId) => _auth.With(ctx, (me, _) =>
            {
                if (_users.ById(userId) == null) return Http.Fail(404, "USER_NOT_FOUND", "no such player");
                lock (_gate)
                {
                    var got = _sent.Where(s => s.To == userId).ToList();
                    return Results.Json(new
                    {
                        totalReceivedGems = got.Sum(s => s.Gems),
                        items = got.GroupBy(s => s.GiftId).Select(k => new { giftId = k.Key, count = k.Sum(s => s.Quantity) }).ToList(),
                    });
                }
            }));

            app.MapGet("/gifts/history", (HttpContext ctx, string direction, int? limit) => _auth.With(ctx, (me, _) =>
            {
                bool sent = direction != "received";
                lock (_gate)
                    return Results.Json(new
                    {
                        items = _sent.Where(s => sent ? s.From == me.Id : s.To == me.Id).OrderByDescending(s => s.At)
                            .Take(Math.Clamp(limit ?? 30, 1, 100)).Select(s => Row(s, sent)).ToList(),
                    });
            }));
        }
    }
}
