/*
 * Keeps a single idempotency key for the gift order now pending, and replaces it only when the
 * gift, quantity or recipient set changes. The key is dropped once a definitive server answer
 * settles the order. Callers ask For before each send and then pass the outcome to Settle.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Net;

namespace Fenverel.Social
{
    /// <summary>
    /// One Idempotency-Key per WHAT is sent. The server must absorb a lost reply
    /// (wallet.md §Layer 3): re-sending the same thing under the same key replays the
    /// original charge instead of debiting twice, and a NEW key would.
    /// </summary>
    public sealed class GiftSendKey
    {
        /// <summary>
        /// Both fields are null together when no order is open.
        /// </summary>
        string _key, _signature;

        /// <summary>Same gift to the SAME people → same key until one of them settles.</summary>
        public string For(string giftId, int quantity, IEnumerable<string> recipients)
        {
            var list = new List<string>(recipients ?? Array.Empty<string>());
            list.Sort(StringComparer.Ordinal);      // order doesn't change the charge
            var signature = giftId + "|" + quantity + "|" + string.Join(",", list);
            // Recipients [b, a] and [a, b] with gift rose ×3 both give "rose|3|a,b", so a retry in
            // a different order reuses the key. Any other gift, quantity or recipient makes a
            // fresh one.
            if (_key == null || signature != _signature) { _key = SocialApi.NewIdempotencyKey(); _signature = signature; }
            return _key;
        }

        /// <summary>A DEFINITIVE server answer closes the window — the next send is a NEW purchase.
        /// A NETWORK FAILURE keeps the key.</summary>
        public void Settle(ApiFailure failure)
        {
            // When IsDefinitive is false the key stays open, so the next For with the same order
            // returns the same key.
            if (!MajlisErrors.IsDefinitive(failure)) return;
            _key = null; _signature = null;
        }

        /// <summary>The open key (for the send-request payload). null when nothing is pending.</summary>
        public string Pending => _key;
    }
}
