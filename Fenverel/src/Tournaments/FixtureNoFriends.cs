/*
 * Supplies a competitions gateway that forwards every call to one private FixtureCompetitions
 * except Friends, which waits a quarter second and then wraps a new empty list in a Res. Every
 * other method keeps the inner fixture's results, failures and timing, so only the invite-friends
 * list differs from FixtureCompetitions.
 */
using UnityEngine;

namespace Fenverel.Tournaments
{
    public sealed class FixtureNoFriends : ICompetitionsGateway
    {
        /// <summary>
        /// Created once per gateway, so all forwarded calls on this object go to the same inner
        /// fixture and see whatever it keeps between calls.
        /// </summary>
        private readonly FixtureCompetitions _inner = new FixtureCompetitions();

        /// <summary>
        /// Each forwarder hands back the inner Awaitable itself instead of awaiting it, so the
        /// caller awaits the object that FixtureCompetitions produced.
        /// </summary>
        public Awaitable<Res<System.Collections.Generic.List<TournamentCard>>> List(TournamentScope scope) { return _inner.List(scope); }
        public Awaitable<Res<TournamentDetail>> Detail(string id) { return _inner.Detail(id); }
        public Awaitable<Res<TournamentDetail>> ByCode(string code) { return _inner.ByCode(code); }
        public Awaitable<Res<TournamentDetail>> Create(TournamentDraft draft) { return _inner.Create(draft); }
        public Awaitable<Res<TournamentDetail>> Join(string id) { return _inner.Join(id); }
        public Awaitable<Res<bool>> Leave(string id) { return _inner.Leave(id); }
        public Awaitable<Res<TournamentDetail>> Start(string id) { return _inner.Start(id); }
        public Awaitable<Res<TournamentDetail>> Cancel(string id) { return _inner.Cancel(id); }
        public Awaitable<Res<TournamentDetail>> SetMinTitle(string id, int minTitle) { return _inner.SetMinTitle(id, minTitle); }
        public Awaitable<Res<bool>> Invite(string id, string friendId) { return _inner.Invite(id, friendId); }
        public Awaitable<Res<System.Collections.Generic.List<WonTournament>>> Won(string userId) { return _inner.Won(userId); }
        public Awaitable<Res<System.Collections.Generic.List<League>>> Leagues(LeagueScope scope) { return _inner.Leagues(scope); }
        public Awaitable<Res<LeagueDetail>> League(string id) { return _inner.League(id); }
        public Awaitable<Res<League>> LeagueByCode(string code) { return _inner.LeagueByCode(code); }
        public Awaitable<Res<LeagueDetail>> CreateLeague(LeagueDraft draft) { return _inner.CreateLeague(draft); }
        public Awaitable<Res<LeagueDetail>> JoinLeague(string id) { return _inner.JoinLeague(id); }
        public Awaitable<Res<LeagueDetail>> StartLeague(string id) { return _inner.StartLeague(id); }
        public Awaitable<Res<LeagueDetail>> CancelLeague(string id) { return _inner.CancelLeague(id); }
        public Awaitable<Res<LeagueDetail>> SetLeagueMinTitle(string id, int minTitle) { return _inner.SetLeagueMinTitle(id, minTitle); }
        public Awaitable<Res<LeagueDetail>> SetSeat(string id, int? seat, string userId) { return _inner.SetSeat(id, seat, userId); }
        /// <summary>
        /// A null seasonId is passed through unchanged, so the inner fixture decides what null
        /// selects.
        /// </summary>
        public Awaitable<Res<SeasonBoard>> Season(string seasonId = null) { return _inner.Season(seasonId); }

        /// <summary>
        /// The only member that does not forward; no FixtureCompetitions method is called here.
        /// </summary>
        public async Awaitable<Res<System.Collections.Generic.List<InviteFriend>>> Friends()
        {
            // The 0.25-second wait makes callers go through a real asynchronous completion rather
            // than getting the result at once.
            await Awaitable.WaitForSecondsAsync(0.25f);
            // A new list is built on every call, so a caller that adds to it changes no later
            // result.
            return new Res<System.Collections.Generic.List<InviteFriend>>(new System.Collections.Generic.List<InviteFriend>());
        }

        public Awaitable<Res<bool>> Present(string id) { return _inner.Present(id); }
        public Awaitable<Res<bool>> Withdraw(string id) { return _inner.Withdraw(id); }
        public Awaitable<Res<bool>> SetPartner(string id, string userId, string partnerUserId, bool fallback) { return _inner.SetPartner(id, userId, partnerUserId, fallback); }
        public Awaitable<Res<bool>> DecidePrize(string id, int? amount) { return _inner.DecidePrize(id, amount); }
        public Awaitable<Res<bool>> InviteSpectator(string id, string userId) { return _inner.InviteSpectator(id, userId); }
    }
}
