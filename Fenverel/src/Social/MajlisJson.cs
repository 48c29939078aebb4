/*
 * Turns loosely shaped server JSON for voice rooms into typed gift, listener, ranking, wall,
 * history and live-event objects. Every list reader goes through Rows, which accepts either a bare
 * JSON array or an object holding the array under one of several alternative keys, and Map, which
 * yields null for anything that is not a JSON object. Rows that lack an id or a person are skipped
 * rather than failing the whole reply. Numeric fields fall back from a preferred key to an
 * alternative and then to a default, and quantities are clamped to at least 1.
 */
using System.Collections.Generic;
using UnityEngine;
using Fenverel.Core.Json;
using Fenverel.Store;

namespace Fenverel.Social
{
    public static class MajlisJson
    {
        static Dictionary<string, object> Map(object o) => o as Dictionary<string, object>;

        /// <summary>
        /// Keys are tried in the given order and the first one holding a list wins. Null means
        /// there was no usable array, which the public readers pass on as a null result rather than
        /// an empty list.
        /// </summary>
        static List<object> Rows(object body, params string[] keys)
        {
            if (body is List<object> bare) return bare;
            var m = Map(body);
            if (m != null) foreach (var k in keys) { var l = JsonRead.List(m, k); if (l != null) return l; }
            return null;
        }

        public static GiftDef Gift(object raw)
        {
            var j = Map(raw);
            var id = SocialJson.Text(j, "id");
            if (id == null) return null;
            // Price prefers priceGems, then price, then 0.
            var price = JsonRead.Int(j, "priceGems", JsonRead.Int(j, "price", 0));
            var cat = JsonRead.Str(j, "category", "popular");
            var vip = JsonRead.Bool(j, "vipOnly", false);
            // A category outside Gifts.Categories is replaced, so every gift lands in a known tab.
            // For example, category "seasonal" with vipOnly true becomes "vip", and with vipOnly
            // false becomes "popular".
            if (System.Array.IndexOf(Gifts.Categories, cat) < 0) cat = vip ? "vip" : "popular";
            return new GiftDef
            {
                Id = id,
                NameAr = SocialJson.Text(j, "nameAr"), NameEn = SocialJson.Text(j, "nameEn"),
                PriceGems = price, Category = cat,
                Tier = Gifts.ParseTier(JsonRead.Str(j, "tier", null), price),
                VipOnly = vip, SortOrder = JsonRead.Int(j, "sortOrder", 0),
            };
        }

        public static GiftCatalog Catalog(object body)
        {
            var rows = Rows(body, "gifts", "items");
            if (rows == null) return null;
            var cat = new GiftCatalog();
            foreach (var raw in rows) { var g = Gift(raw); if (g != null) cat.Items.Add(g); }
            // A reply whose rows all lack an id yields null rather than an empty catalogue, so
            // callers see it the same way as a missing reply.
            return cat.Items.Count > 0 ? cat : null;
        }

        public static GiftSendResult Sent(Dictionary<string, object> j) => new GiftSendResult
        {
            Sequence = JsonRead.Long(j, "sequence", 0),
            CoinsPerRecipient = JsonRead.Long(j, "coinsCreditedPerRecipient", 0),
        };

        /// <summary>
        /// {user, role}: المضيف ثم المشرف ثم المتحدّث يُفرزون للأعلى، ثم الـVIP.
        /// </summary>
        public static List<MajlisListener> Listeners(object body)
        {
            var rows = Rows(body, "listeners", "members", "items");
            if (rows == null) return null;
            var outList = new List<MajlisListener>(rows.Count);
            foreach (var raw in rows)
            {
                var j = Map(raw);
                // The person may be nested under "user" or laid out flat on the row itself.
                var person = SocialJson.Person(JsonRead.Obj(j, "user") ?? j, null);
                if (person == null) continue;
                outList.Add(new MajlisListener { Person = person, Role = SocialJson.Role(JsonRead.Str(j, "role", "listener")) });
            }
            // Sorts by role rank first. Within the same rank, a VIP sorts before a non-VIP because
            // b is compared against a. List.Sort is not stable, so other ties end up in no fixed
            // order.
            outList.Sort((a, b) =>
            {
                var r = Rank(a.Role).CompareTo(Rank(b.Role));
                if (r != 0) return r;
                return b.Person.Vip.CompareTo(a.Person.Vip);
            });
            return outList;
        }

        /// <summary>
        /// Any role other than host, moderator or speaker ranks last with 3.
        /// </summary>
        static int Rank(MajlisRole r) => r switch
        {
            MajlisRole.Host => 0, MajlisRole.Moderator => 1, MajlisRole.Speaker => 2, _ => 3,
        };

        public static List<RankingRow> Rankings(object body)
        {
            var rows = Rows(body, "rankings", "items");
            if (rows == null) return null;
            var outList = new List<RankingRow>(rows.Count);
            foreach (var raw in rows)
            {
                var j = Map(raw);
                // A row without a "user" or "player" object yields no person and is dropped.
                var person = SocialJson.Person(JsonRead.Obj(j, "user") ?? JsonRead.Obj(j, "player"), null);
                if (person == null) continue;
                outList.Add(new RankingRow { Person = person, Gems = JsonRead.Long(j, "gems", JsonRead.Long(j, "total", 0)) });
            }
            outList.Sort((a, b) => b.Gems.CompareTo(a.Gems));
            // Keeps only the ten highest totals. For example, 14 rows sorted by gems descending
            // lose indices 10 to 13.
            if (outList.Count > 10) outList.RemoveRange(10, outList.Count - 10);
            return outList;
        }

        public static GiftWall Wall(Dictionary<string, object> j)
        {
            if (j == null) return null;
            var wall = new GiftWall { TotalReceivedGems = JsonRead.Long(j, "totalReceivedGems", 0) };
            // A missing items list still returns a wall that carries its total, just with no
            // entries.
            foreach (var raw in JsonRead.List(j, "items") ?? new List<object>())
            {
                var k = Map(raw);
                var id = SocialJson.Text(k, "giftId");
                if (id != null) wall.Items.Add(new KeyValuePair<string, int>(id, JsonRead.Int(k, "count", 0)));
            }
            // Entries are ordered by received count, highest first.
            wall.Items.Sort((a, b) => b.Value.CompareTo(a.Value));
            return wall;
        }

        public static List<GiftHistoryRow> History(object body)
        {
            var rows = Rows(body, "items", "history");
            if (rows == null) return null;
            var outList = new List<GiftHistoryRow>(rows.Count);
            foreach (var raw in rows)
            {
                var j = Map(raw);
                var id = SocialJson.Text(j, "giftId");
                if (id == null) continue;
                outList.Add(new GiftHistoryRow
                {
                    GiftId = id,
                    Quantity = System.Math.Max(1, JsonRead.Int(j, "quantity", 1)),
                    GemsSpent = JsonRead.Long(j, "gemsSpent", 0),
                    Other = SocialJson.Person(JsonRead.Obj(j, "otherUser"), null),
                    MajlisId = SocialJson.Text(j, "majlisId"),
                    At = SocialJson.Time(j, "createdAt"),
                });
            }
            return outList;
        }

        /// <summary>
        /// حدث الهدية: `gift` كائن ({id,tier,nameAr,nameEn}) أو معرّف نصّي، و`recipients[]`
        /// ({userId, seatIndex?, name})؛ وإن غابت `recipients` يُقرأ `transfers[]` القديم.
        /// </summary>
        public static GiftEvent GiftSent(object raw)
        {
            var j = Map(raw);
            if (j == null) return null;
            var gift = JsonRead.Obj(j, "gift");
            // The gift id comes from the "gift" object if there is one, otherwise from a "gift"
            // string, otherwise from "giftId". Gifts.ParseId receives whichever form was found.
            object gid = gift != null ? (object)gift : (JsonRead.Str(j, "gift", null) ?? JsonRead.Str(j, "giftId", null));
            var giftId = Gifts.ParseId(gid);
            if (giftId == null) return null;
            var ev = new GiftEvent
            {
                MajlisId = JsonRead.Str(j, "majlisId", null),
                Sequence = JsonRead.Long(j, "sequence", 0),
                Sender = SocialJson.Person(JsonRead.Obj(j, "sender"), JsonRead.Str(j, "senderUserId", null)),
                GiftId = giftId, Tier = JsonRead.Str(gift, "tier", null),
                NameAr = JsonRead.Str(gift, "nameAr", null), NameEn = JsonRead.Str(gift, "nameEn", null),
                Quantity = System.Math.Max(1, JsonRead.Int(j, "quantity", 1)),
                TotalGems = JsonRead.Long(j, "totalGems", 0),
            };
            // A recipient without a userId is skipped.
            var recips = JsonRead.List(j, "recipients");
            if (recips != null)
                foreach (var r in recips)
                {
                    var rm = Map(r);
                    var uid = JsonRead.Str(rm, "userId", null);
                    if (uid == null) continue;
                    ev.Recipients.Add(new GiftEventRecipient
                    {
                        UserId = uid, SeatIndex = rm.TryGetValue("seatIndex", out var s) && s != null ? (int?)JsonRead.Int(rm, "seatIndex", 0) : null,
                        Name = JsonRead.Str(rm, "name", null),
                    });
                }
            var transfers = JsonRead.List(j, "transfers");
            // The transfers list is read only when recipients is absent entirely; an empty
            // recipients array still suppresses it.
            if (recips == null && transfers != null)
                foreach (var t in transfers)
                {
                    var tr = Map(t);
                    var uid = JsonRead.Str(tr, "recipientUserId", null);
                    if (uid != null) ev.Recipients.Add(new GiftEventRecipient { UserId = uid });
                    // Each transfer overwrites the event quantity, so the last transfer wins. For
                    // example, a top-level quantity of 3 followed by transfers with quantities 2
                    // and 5 ends at 5, clamped to at least 1.
                    ev.Quantity = System.Math.Max(1, JsonRead.Int(tr, "quantity", ev.Quantity));
                }
            return ev;
        }

        public static GlobalGiftEvent GlobalGift(object raw)
        {
            var j = Map(raw);
            if (j == null) return null;
            var gift = JsonRead.Obj(j, "gift");
            var giftId = Gifts.ParseId(gift != null ? (object)gift : JsonRead.Str(j, "gift", null));
            var topic = JsonRead.Str(j, "majlisTopic", null);
            var majlis = JsonRead.Str(j, "majlisId", null);
            if (giftId == null) return null;
            return new GlobalGiftEvent
            {
                MajlisId = majlis, MajlisTopic = topic,
                Sender = SocialJson.Person(JsonRead.Obj(j, "sender"), null) ?? new SocialPerson(),
                GiftId = giftId, NameAr = JsonRead.Str(gift, "nameAr", null), NameEn = JsonRead.Str(gift, "nameEn", null),
                Quantity = System.Math.Max(1, JsonRead.Int(j, "quantity", 1)),
                RecipientName = JsonRead.Str(j, "recipientName", null),
                RecipientCount = System.Math.Max(1, JsonRead.Int(j, "recipientCount", 1)),
                TotalGems = JsonRead.Long(j, "totalGems", 0),
            };
        }
    }
}
