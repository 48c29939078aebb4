/*
 * Holds the server's answer to one emitted socket request as an immutable value: a success flag, a
 * key, a data dictionary and an optional message.
 */
using System.Collections.Generic;

namespace Fenverel.Online
{
    /// <summary>
    /// The server's answer to one socket request (an emit with an ack callback).
    /// </summary>
    public readonly struct GameAck
    {
        public readonly bool Ok;
        public readonly string Key;
        public readonly Dictionary<string, object> Data;
        /// <summary>An optional message carried with the answer; absent when only <c>Key</c> is set.</summary>
        public readonly string Message;

        /// <summary>
        /// Message defaults to null, so callers that only have a key can leave it out.
        /// </summary>
        public GameAck(bool ok, string key, Dictionary<string, object> data, string message = null)
        {
            Ok = ok; Key = key; Data = data; Message = message;
        }
    }
}
