/*
 * Estimates the offset between the server's clock and the shell's monotonic clock, so that server
 * deadlines can be counted down locally. Two estimates are kept side by side. One comes from
 * round-trip exchanges, timed at their midpoint; the other from one-way pushes, which only give a
 * floor because flight delay makes the reading low. OffsetMs combines them, and SecondsLeft first
 * feeds a view's serverTime in as a push, then reads its turnDeadline.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;
using UnityEngine;

namespace Fenverel.Online
{
    /// <summary>
    /// The shell's estimate of the server's clock, against the shell clock
    /// (<c>Time.realtimeSinceStartupAsDouble</c>), which is monotonic.
    ///
    /// <para>Two sample kinds:</para>
    ///   <see cref="Exchange"/> — a request/response whose <c>serverTime</c> lies between the
    ///   send and the receive, so the midpoint bounds it. The sample of lowest round trip is
    ///   kept until it is older than <see cref="SampleLifeMs"/>; then the next sample replaces
    ///   it, whatever its round trip.
    ///   <see cref="Pushed"/> — any body carrying <c>serverTime</c>, timed on arrival. Its
    ///   one-way flight makes the offset a floor: only a higher reading replaces it, unless the
    ///   held one has gone stale.
    /// </summary>
    public sealed class ServerClock
    {
        public static readonly ServerClock Shared = new ServerClock();

        /// <summary>The shell clock, in milliseconds.</summary>
        public static double LocalMs => Time.realtimeSinceStartupAsDouble * 1000.0;

        /// <summary>How long a sample stays eligible to hold its place over a newer one.</summary>
        public const double SampleLifeMs = 60000;

        /// <summary>
        /// The offset from the best exchange held, with its round trip and the shell time it
        /// arrived.
        /// </summary>
        private double _exchange;                          // serverMs − shell midpoint, ms
        private double _exchangeRtt = double.MaxValue;     // over the exchange's send/receive, ms
        private double _exchangeAt = double.MinValue;
        private bool _hasExchange;

        /// <summary>
        /// The highest serverMs − receivedMs seen. The true offset is at least this, since arrival
        /// is delayed by the flight.
        /// </summary>
        private double _bound;
        /// <summary>
        /// MinValue makes the first sample count as stale, so it is always taken.
        /// </summary>
        private double _boundAt = double.MinValue;
        private bool _hasBound;

        public void Exchange(long serverMs, double sentMs, double receivedMs)
        {
            var rtt = receivedMs - sentMs;
            if (rtt < 0) return;                 // clock weirdness — not even a floor
            // Every exchange also counts as a push and may raise the floor.
            Pushed(serverMs, receivedMs);
            // A sample stands over a lower-RTT one only while it is fresh; past the window
            // the next sample replaces it outright.
            bool stale = receivedMs - _exchangeAt > SampleLifeMs;
            // For example, with a held 80 ms sample taken 10 s ago, a 120 ms sample is ignored.
            // Once 60 s have passed, the next sample replaces it whatever its round trip.
            if (_hasExchange && !stale && rtt > _exchangeRtt) return;
            // Sent at 1000, received at 1100 and serverMs 51050 give an offset of 51050 − 1050 =
            // 50000.
            _exchange = serverMs - (sentMs + receivedMs) / 2.0;
            _exchangeRtt = rtt;
            _exchangeAt = receivedMs;
            _hasExchange = true;
        }

        public void Pushed(long serverMs, double receivedMs)
        {
            // serverMs 51050 received at 1100 gives a floor of 49950, at or below the true offset.
            var floor = serverMs - receivedMs;
            // A floor: only a higher reading replaces it, unless the held one is stale.
            bool stale = receivedMs - _boundAt > SampleLifeMs;
            if (_hasBound && !stale && floor <= _bound) return;
            _bound = floor;
            _boundAt = receivedMs;
            _hasBound = true;
        }

        public bool Known => _hasExchange || _hasBound;

        /// <summary>The best reading this shell has: the exchange's offset, raised to the floor
        /// where the floor is higher, and 0 before either has arrived.</summary>
        public double OffsetMs => _hasExchange
            ? (_hasBound && _exchange < _bound ? _bound : _exchange)
            : (_hasBound ? _bound : 0);

        /// <summary>Seconds from now until a server instant. Not clamped: once the instant
        /// has passed this goes negative, and the caller decides what that means.</summary>
        public float SecondsUntil(long serverMs, double localMs)
            => (float)((serverMs - OffsetMs - localMs) / 1000.0);

        /// <summary>Seconds until the view's <c>turnDeadline</c>, clamped at 0. Null where the
        /// view carries no deadline. A <c>serverTime</c> in the view is taken as a pushed sample
        /// first; with neither that nor a known offset, the deadline is read against the wall
        /// clock.</summary>
        public float? SecondsLeft(Dictionary<string, object> view, double localMs, long wallMs)
        {
            // Pushing the view's own stamp before the deadline is read lets this snapshot's
            // reading count.
            if (view == null) return null;
            // An absent serverTime is no reading, never "now".
            bool hasInstant = view.TryGetValue("serverTime", out var stamp) && stamp != null;
            if (hasInstant) Pushed(JsonRead.Long(view, "serverTime"), localMs);
            // A missing or null turnDeadline gives null, even when serverTime was present and
            // recorded.
            if (!view.TryGetValue("turnDeadline", out var d) || d == null) return null;
            var deadline = JsonRead.Long(view, "turnDeadline");
            // Wall time only when no instant was read and no offset is known.
            if (!hasInstant && !Known)
                return Mathf.Max(0f, (deadline - wallMs) / 1000f);
            // With an offset of 50000 and localMs 1000, a deadline of 61000 gives 10 seconds. A
            // negative result clamps to 0.
            return Mathf.Max(0f, SecondsUntil(deadline, localMs));
        }
    }
}
