/*
 * Plain data for one gift to play: the gift, its sender, recipient usernames and target points, a
 * start point with a preset default, a sequence number, coins per recipient, and a quantity
 * defaulting to 1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenverel.Social
{
    /// <summary>One resolved gift event, ready to play.</summary>
    public sealed class GiftShow
    {
        public GiftDef Gift;
        public SocialPerson Sender;
        /// <summary>Recipients to play (usernames).</summary>
        public readonly List<string> RecipientNames = new List<string>();
        /// <summary>World targets.</summary>
        public readonly List<Vector2> Targets = new List<Vector2>();
        public Vector2 Origin = new Vector2(422, 330);
        public long Sequence;
        public long CoinsPerRecipient;
        public int Quantity = 1;
    }
}
