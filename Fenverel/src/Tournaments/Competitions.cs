/*
 * Holds a result wrapper and the friend row used by tournament screens, and picks which gateway
 * serves tournament data.
 */
using Fenverel.Core.Json;
using Fenverel.Shell.Data;

namespace Fenverel.Tournaments
{
    public readonly struct Res<T>
    {
        public readonly bool Ok;
        public readonly T Value;
        public readonly string Key;   // locale key for the failure copy
        public Res(T value) { Ok = true;  Value = value; Key = null; }
        public Res(string key) { Ok = false; Value = default; Key = key; }
        /// <summary>
        /// When T is string, new Res&lt;string&gt;("x") binds to the key constructor and yields a
        /// failure, so Success is how to wrap a string value.
        /// </summary>
        public static Res<T> Success(T value) => new(value);
    }

    public sealed class InviteFriend
    {
        public string UserId, Name, AvatarId;
        public int Presence;
    }

    // The place a screen asks for tournament data: an override if one is set, else the live
    // service while signed in.
    public static class Competitions
    {
        public static ICompetitionsGateway Override;

        public static ICompetitionsGateway Gateway
        {
            get
            {
                if (Override != null) return Override;
                // With no override, a signed-out player or a missing user id yields null, so
                // callers must handle having no gateway.
                if (!Session.SignedInRemote || string.IsNullOrEmpty(Session.UserId)) return null;
                return Api;
            }
        }

        // Whose entries `IsMine` matches — fixture or live.
        public static string UserIdFor(ICompetitionsGateway g) =>
            g is FixtureCompetitions f ? f.MyUserId
            : g is FixtureNoFriends ? "me"
            : Session.UserId;

        /// <summary>
        /// Only the built-in API gateway type counts as live, so an override of any other type does
        /// not.
        /// </summary>
        public static bool IsLive(ICompetitionsGateway g) => g is ApiCompetitionsGateway;

        static readonly ApiCompetitionsGateway Api = new ApiCompetitionsGateway();
    }
}
