/*
 * Turns each competition call into one HTTP request through the shared Api client and converts the
 * ApiResult into a Res, which holds either a parsed value or the server's error key. Tournaments
 * and leagues share the /tournaments routes, so the same kind of reply becomes a TournamentDetail
 * or a LeagueDetail depending on whether AsDetail or AsLeague parses it. Actions whose reply the
 * caller does not need go through AsDone and report only success. List reads unwrap a
 * "tournaments" array and drop entries that fail to parse, while the friend list is a top-level
 * array sorted by presence rank. The class keeps no state beyond constant paths and the presence
 * table.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// The live adapter for the competition seam, going through the shared
    /// <see cref="Api"/> client.
    /// <para>
    /// The league section carries every payload as fields and a code sent,
    /// rendering nothing itself: a league is read through the same tournament
    /// routes, with its own detail shape.
    /// </para>
    /// </summary>
    public sealed class ApiCompetitionsGateway : ICompetitionsGateway
    {
        /// <summary>
        /// Route roots. Every per-competition route except the seat route is built from
        /// PathTournaments by PathOf, and leagues are also listed and created through this same
        /// root.
        /// </summary>
        private const string PathTournaments = "/tournaments";
        private const string PathByCode = "/tournaments/by-code";
        private const string PathWon = "/tournaments/won";
        private const string PathSeason = "/leagues/season";
        private const string PathFriends = "/friends";

        /// <summary>
        /// Appends the id as given, so Detail("42") requests /tournaments/42 and Join("42") posts
        /// to /tournaments/42/join.
        /// </summary>
        private static string PathOf(string id)
        {
            return "/tournaments/" + id;
        }

        /// <summary>
        /// A failed call keeps the server's error key. A successful one whose map does not parse
        /// (FromJson returns null) becomes the MALFORMED key, so callers never receive a success
        /// that carries a null detail.
        /// </summary>
        private static Res<TournamentDetail> AsDetail(ApiResult r)
        {
            if (!r.Ok)
            {
                return new Res<TournamentDetail>(r.Key);
            }

            var d = TournamentDetail.FromJson(r.Map);
            return d != null ? new Res<TournamentDetail>(d) : new Res<TournamentDetail>("MALFORMED");
        }

        /// <summary>
        /// Same rule as AsDetail, but it parses the league detail shape from the same kind of
        /// reply.
        /// </summary>
        private static Res<LeagueDetail> AsLeague(ApiResult r)
        {
            if (!r.Ok)
            {
                return new Res<LeagueDetail>(r.Key);
            }

            var d = LeagueDetail.FromJson(r.Map);
            return d != null ? new Res<LeagueDetail>(d) : new Res<LeagueDetail>("MALFORMED");
        }

        /// <summary>
        /// Used where the reply body is not read: any successful call yields true, and any failure
        /// yields its error key.
        /// </summary>
        private static Res<bool> AsDone(ApiResult r)
        {
            if (!r.Ok)
            {
                return new Res<bool>(r.Key);
            }

            return new Res<bool>(true);
        }

        public async Awaitable<Res<List<TournamentCard>>> List(TournamentScope scope)
        {
            var r = await Api.Get(PathTournaments, new Dictionary<string, object>
            {
                ["scope"] = Wire.Name(scope),
            });
            // A successful reply without a map counts as a failure here and carries whatever key
            // the result has.
            if (!r.Ok || r.Map == null)
            {
                return new Res<List<TournamentCard>>(r.Key);
            }

            var list = new List<TournamentCard>();
            // A missing tournaments array gives an empty, successful list. Entries that fail to
            // parse are skipped, so a reply with three entries, one of them malformed, yields two
            // cards.
            var raw = JsonRead.List(r.Map, "tournaments");
            if (raw != null)
            {
                foreach (var o in raw)
                {
                    var c = TournamentCard.FromJson(o);
                    if (c != null)
                    {
                        list.Add(c);
                    }
                }
            }

            return new Res<List<TournamentCard>>(list);
        }

        public async Awaitable<Res<TournamentDetail>> Detail(string id)
        {
            var r = await Api.Get(PathOf(id));
            return AsDetail(r);
        }

        public async Awaitable<Res<TournamentDetail>> ByCode(string code)
        {
            var r = await Api.Get(PathByCode, new Dictionary<string, object> { ["code"] = code });
            return AsDetail(r);
        }

        public async Awaitable<Res<TournamentDetail>> Create(TournamentDraft draft)
        {
            // The draft's own JSON is the whole body, and the created tournament comes back as its
            // detail.
            var r = await Api.Post(PathTournaments, draft.ToJson());
            return AsDetail(r);
        }

        public async Awaitable<Res<TournamentDetail>> Join(string id)
        {
            var r = await Api.Post(PathOf(id) + "/join");
            return AsDetail(r);
        }

        /// <summary>
        /// The server's answer is not read, and the tournament is not
        /// re-fetched either: success alone is reported.
        /// </summary>
        public async Awaitable<Res<bool>> Leave(string id)
        {
            var r = await Api.Delete(PathOf(id) + "/leave");
            return AsDone(r);
        }

        public async Awaitable<Res<TournamentDetail>> Start(string id)
        {
            var r = await Api.Post(PathOf(id) + "/start");
            return AsDetail(r);
        }

        public async Awaitable<Res<TournamentDetail>> Cancel(string id)
        {
            var r = await Api.Post(PathOf(id) + "/cancel");
            return AsDetail(r);
        }

        /// <summary>
        /// Sends the catalogue rank — never the lobby's own level numbering.
        /// </summary>
        public async Awaitable<Res<TournamentDetail>> SetMinTitle(string id, int minTitle)
        {
            // Both min-title setters pass the value through TitleGate.Rank before sending it, so
            // callers hand in the unconverted value and the body carries the converted one.
            var r = await Api.Patch(PathOf(id) + "/min-title", new Dictionary<string, object>
            {
                ["minTitle"] = TitleGate.Rank(minTitle),
            });
            return AsDetail(r);
        }

        public async Awaitable<Res<bool>> Invite(string id, string friendId)
        {
            var r = await Api.Post(PathOf(id) + "/invite", new Dictionary<string, object>
            {
                ["friendId"] = friendId,
            });
            return AsDone(r);
        }

        public async Awaitable<Res<List<WonTournament>>> Won(string userId)
        {
            var r = await Api.Get(PathWon, new Dictionary<string, object> { ["userId"] = userId });
            if (!r.Ok || r.Map == null)
            {
                return new Res<List<WonTournament>>(r.Key);
            }

            var list = new List<WonTournament>();
            // Parsed the same way as List: a missing array means an empty success, and rows that
            // fail to parse are dropped.
            var raw = JsonRead.List(r.Map, "tournaments");
            if (raw != null)
            {
                foreach (var o in raw)
                {
                    var w = WonTournament.FromJson(o);
                    if (w != null)
                    {
                        list.Add(w);
                    }
                }
            }

            return new Res<List<WonTournament>>(list);
        }

        public async Awaitable<Res<List<League>>> Leagues(LeagueScope scope)
        {
            // Leagues share the tournament listing route; the query comes from
            // OfficialShelf.Query(scope) rather than a plain scope name.
            var r = await Api.Get(PathTournaments, OfficialShelf.Query(scope));
            if (!r.Ok || r.Map == null)
            {
                return new Res<List<League>>(r.Key);
            }

            var list = new List<League>();
            var raw = JsonRead.List(r.Map, "tournaments");
            if (raw != null)
            {
                foreach (var o in raw)
                {
                    // Fully qualified because inside this class the simple name League resolves to
                    // the League method, not to the type.
                    var c = Fenverel.Tournaments.League.FromJson(o);
                    if (c != null)
                    {
                        list.Add(c);
                    }
                }
            }

            return new Res<List<League>>(list);
        }

        public async Awaitable<Res<LeagueDetail>> League(string id)
        {
            var r = await Api.Get(PathOf(id));
            return AsLeague(r);
        }

        public async Awaitable<Res<League>> LeagueByCode(string code)
        {
            var r = await Api.Get(PathByCode, new Dictionary<string, object> { ["code"] = code });
            if (!r.Ok)
            {
                return new Res<League>(r.Key);
            }

            // Uses the same by-code route as ByCode but parses only the League summary shape, not
            // LeagueDetail.
            var l = Fenverel.Tournaments.League.FromJson(r.Map);
            return l != null ? new Res<League>(l) : new Res<League>("MALFORMED");
        }

        public async Awaitable<Res<LeagueDetail>> CreateLeague(LeagueDraft draft)
        {
            var r = await Api.Post(PathTournaments, draft.ToJson());
            return AsLeague(r);
        }

        public async Awaitable<Res<LeagueDetail>> JoinLeague(string id)
        {
            var r = await Api.Post(PathOf(id) + "/join");
            return AsLeague(r);
        }

        public async Awaitable<Res<LeagueDetail>> StartLeague(string id)
        {
            var r = await Api.Post(PathOf(id) + "/start");
            return AsLeague(r);
        }

        public async Awaitable<Res<LeagueDetail>> CancelLeague(string id)
        {
            var r = await Api.Post(PathOf(id) + "/cancel");
            return AsLeague(r);
        }

        public async Awaitable<Res<LeagueDetail>> SetLeagueMinTitle(string id, int minTitle)
        {
            var r = await Api.Patch(PathOf(id) + "/min-title", new Dictionary<string, object>
            {
                ["minTitle"] = TitleGate.Rank(minTitle),
            });
            return AsLeague(r);
        }

        public async Awaitable<Res<LeagueDetail>> SetSeat(string id, int? seat, string userId)
        {
            // The seat key is always sent, as null when seat has no value, while userId is added
            // only when given. This route sits under /leagues rather than /tournaments.
            var fields = new Dictionary<string, object> { ["seat"] = seat };
            if (userId != null)
            {
                fields["userId"] = userId;
            }

            var r = await Api.Post("/leagues/" + id + "/seat", fields);
            return AsLeague(r);
        }

        public async Awaitable<Res<SeasonBoard>> Season(string seasonId = null)
        {
            // With no seasonId the query passed on stays null. On success the board is wrapped
            // exactly as SeasonBoard.FromJson returns it, with no MALFORMED substitution.
            Dictionary<string, object> query = null;
            if (seasonId != null)
            {
                query = new Dictionary<string, object> { ["seasonId"] = seasonId };
            }

            var r = await Api.Get(PathSeason, query);
            return r.Ok ? new Res<SeasonBoard>(SeasonBoard.FromJson(r.Map)) : new Res<SeasonBoard>(r.Key);
        }

        public async Awaitable<Res<bool>> Present(string id)
        {
            var r = await Api.Post(PathOf(id) + "/present");
            return AsDone(r);
        }

        public async Awaitable<Res<bool>> Withdraw(string id)
        {
            var r = await Api.Post(PathOf(id) + "/withdraw");
            return AsDone(r);
        }

        public async Awaitable<Res<bool>> SetPartner(
            string id,
            string userId,
            string partnerUserId,
            bool fallback
        )
        {
            // partnerUserId is always sent. userId is added only when non-null, and fallback only
            // when true, so a false fallback is expressed by leaving the key out.
            var body = new Dictionary<string, object> { ["partnerUserId"] = partnerUserId };
            if (userId != null)
            {
                body["userId"] = userId;
            }

            if (fallback)
            {
                body["fallback"] = true;
            }

            var r = await Api.Post(PathOf(id) + "/partner", body);
            return AsDone(r);
        }

        public async Awaitable<Res<bool>> DecidePrize(string id, int? amount)
        {
            // The amount key is always present in the body, as null when the nullable has no
            // value.
            var r = await Api.Post(PathOf(id) + "/prize", new Dictionary<string, object>
            {
                ["amount"] = amount,
            });
            return AsDone(r);
        }

        public async Awaitable<Res<bool>> InviteSpectator(string id, string userId)
        {
            var r = await Api.Post(PathOf(id) + "/spectators", new Dictionary<string, object>
            {
                ["userId"] = userId,
            });
            return AsDone(r);
        }

        /// <summary>
        /// The invite layer's friend picker, ordered by presence, online first.
        /// </summary>
        public async Awaitable<Res<List<InviteFriend>>> Friends()
        {
            var r = await Api.Get(PathFriends);
            // The friend route answers with a top-level array, so r.List is read instead of r.Map.
            // A failure without a key is reported as FAILED.
            if (!r.Ok || r.List == null)
            {
                return new Res<List<InviteFriend>>(r.Key ?? "FAILED");
            }

            var list = new List<InviteFriend>();
            foreach (var o in r.List)
            {
                var row = o as Dictionary<string, object>;

                var userId = JsonRead.Str(row, "userId");
                // Rows without a userId are skipped, and a missing name becomes an empty string.
                if (userId == null)
                {
                    continue;
                }

                // The presence string's position in PresenceOrder is its sort rank, so inMatch
                // gives 2. An unknown or absent presence gives -1, which is mapped to
                // PresenceOrder.Length (5) so it sorts after every known state.
                var rank = Array.IndexOf(PresenceOrder, JsonRead.Str(row, "presence"));
                list.Add(new InviteFriend
                {
                    UserId = userId,
                    Name = JsonRead.Str(row, "name", ""),
                    AvatarId = JsonRead.Str(row, "avatarId"),
                    Presence = rank < 0 ? PresenceOrder.Length : rank,
                });
            }

            // List.Sort is not stable, so friends with equal presence rank may not keep the order
            // the server sent.
            list.Sort((a, b) => a.Presence.CompareTo(b.Presence));
            return new Res<List<InviteFriend>>(list);
        }

        /// <summary>
        /// The index of each entry is the rank Friends sorts by, lowest first, so adding or
        /// reordering entries changes the friend list order.
        /// </summary>
        private static readonly string[] PresenceOrder =
        {
            "online", "inRoom", "inMatch", "seenHoursAgo", "absentDays",
        };
    }
}
