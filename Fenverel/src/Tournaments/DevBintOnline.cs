/*
 * Stands in for the online bint connection: a fixed match id, four seat slots, instant move
 * acknowledgement and a resume counter, with updates arriving only through Push.
 */
using System;
using Fenverel.Table;

namespace Fenverel.Tournaments
{
    // Stub online provider so the bint format can be exercised without a server.
    // Sends are dropped and only acknowledged.
    public sealed class DevBintOnline : Bint.IBintOnline
    {
        public string MatchId => "dev.bint.match";
        public Bint.BintOnlineUpdate First { get; set; }
        /// <summary>
        /// Starts as four null entries; the setter accepts any array, including null.
        /// </summary>
        public SeatProfile[] Cast { get; set; } = new SeatProfile[4];
        public int Resumed;

        public event Action<Bint.BintOnlineUpdate> Updated;
        public event Action CastChanged;

        public void Attach() { }
        /// <summary>
        /// Calls done synchronously before returning; a null callback is skipped.
        /// </summary>
        public void Send(Domain.Bint.BintMove move, Action<string> done) { done?.Invoke("DEV"); }
        public void ResumeControl() { Resumed++; }
        public void LeaveRoom() { }
        public void Close() { }

        // Test hook: deliver an update and a cast change without a server.
        public void Push(Bint.BintOnlineUpdate u) { Updated?.Invoke(u); CastChanged?.Invoke(); }
    }
}
