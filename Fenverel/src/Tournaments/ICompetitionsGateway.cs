/*
 * The competition seam the screens talk to: the live Api adapter and the fixtures implement it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// Each member is awaited and answers a Res wrapper, so tournaments and leagues share one
    /// result shape; members that only acknowledge an action answer Res&lt;bool&gt; rather than a
    /// detail.
    /// </summary>
    public interface ICompetitionsGateway
    {
        Awaitable<Res<List<TournamentCard>>> List(TournamentScope scope);
        Awaitable<Res<TournamentDetail>> Detail(string id);
        /// <summary>
        /// Unlike LeagueByCode, a code lookup here answers the full TournamentDetail.
        /// </summary>
        Awaitable<Res<TournamentDetail>> ByCode(string code);
        Awaitable<Res<TournamentDetail>> Create(TournamentDraft draft);
        Awaitable<Res<TournamentDetail>> Join(string id);
        Awaitable<Res<bool>> Leave(string id);
        Awaitable<Res<TournamentDetail>> Start(string id);
        Awaitable<Res<TournamentDetail>> Cancel(string id);
        Awaitable<Res<TournamentDetail>> SetMinTitle(string id, int minTitle);
        Awaitable<Res<bool>> Invite(string id, string friendId);
        Awaitable<Res<List<WonTournament>>> Won(string userId);

        Awaitable<Res<List<League>>> Leagues(LeagueScope scope);
        Awaitable<Res<LeagueDetail>> League(string id);
        /// <summary>
        /// Answers a League rather than a LeagueDetail; League(id) is the member that gives the
        /// detail.
        /// </summary>
        Awaitable<Res<League>> LeagueByCode(string code);
        Awaitable<Res<LeagueDetail>> CreateLeague(LeagueDraft draft);
        Awaitable<Res<LeagueDetail>> JoinLeague(string id);
        Awaitable<Res<LeagueDetail>> StartLeague(string id);
        Awaitable<Res<LeagueDetail>> CancelLeague(string id);
        Awaitable<Res<LeagueDetail>> SetLeagueMinTitle(string id, int minTitle);
        /// <summary>
        /// The seat is nullable, so a call can pass no seat number.
        /// </summary>
        Awaitable<Res<LeagueDetail>> SetSeat(string id, int? seat, string userId);
        /// <summary>
        /// seasonId defaults to null, so callers may omit it.
        /// </summary>
        Awaitable<Res<SeasonBoard>> Season(string seasonId = null);

        Awaitable<Res<bool>> Present(string id);
        Awaitable<Res<bool>> Withdraw(string id);
        /// <summary>
        /// fallback defaults to false when a caller leaves it out.
        /// </summary>
        Awaitable<Res<bool>> SetPartner(string id, string userId, string partnerUserId, bool fallback = false);
        /// <summary>
        /// The amount is nullable, so a decision may carry no number.
        /// </summary>
        Awaitable<Res<bool>> DecidePrize(string id, int? amount);
        Awaitable<Res<bool>> InviteSpectator(string id, string userId);
        Awaitable<Res<List<InviteFriend>>> Friends();
    }
}
