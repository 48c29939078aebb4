/*
 * Plain mutable data carriers for the social screens. They cover a room member with a role,
 * ranking and gift-wall rows, gift history, the result of a send, and realtime room and
 * platform-wide gift events. None of the types has behaviour. List fields are readonly references
 * created up front, so they are never null, though their contents can change.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Social
{
    /// <summary>MAJLIS2 — one seated/listening member = identity + presence, never chips/rating.</summary>
    public sealed class MajlisListener
    {
        public SocialPerson Person;
        /// <summary>
        /// Role defaults to Listener, so a member with no role set is an ordinary listener.
        /// </summary>
        public MajlisRole Role = MajlisRole.Listener;
    }

    // ---------------------------------------------------------------------
    // Gifts
    // ---------------------------------------------------------------------

    public sealed class RankingRow
    {
        public SocialPerson Person;
        public long Gems;
    }

    public sealed class GiftWall
    {
        // Grouped by gift id, with totals — the same shape the family boards
        // read so the Arabic display can't drift from what was sent.
        public readonly List<KeyValuePair<string, int>> Items =
            new List<KeyValuePair<string, int>>();

        /// <summary>
        /// Stored separately from Items, so it is not computed from their counts.
        /// </summary>
        public long TotalReceivedGems;
    }

    public sealed class GiftHistoryRow
    {
        public string GiftId;
        public int Quantity;
        public long GemsSpent;
        public SocialPerson Other;
        public string MajlisId;
        /// <summary>
        /// Nullable, so a row may carry no time.
        /// </summary>
        public DateTime? At;
    }

    /// <summary>The honest result of one send transaction (email thirteen).</summary>
    public sealed class GiftSendResult
    {
        public long Sequence;
        public long CoinsPerRecipient;
        public bool VipRequired;
    }

    public sealed class GiftEventRecipient
    {
        public string UserId;
        public string Name;
        /// <summary>
        /// Null when the recipient has no seat index.
        /// </summary>
        public int? SeatIndex;
    }

    /// <summary>
    /// One realtime gift event as the phone adopts it: the verified
    /// payload from the service, nothing invented locally (email seven). The
    /// catalogue is always re-resolved by id so art/period/name never drift.
    /// </summary>
    public sealed class GiftEvent
    {
        public string MajlisId;
        public long Sequence;
        public SocialPerson Sender;
        public string GiftId;
        public string Tier;
        public string NameAr;
        public string NameEn;
        public long TotalGems;
        /// <summary>
        /// Quantity defaults to one when it is not set.
        /// </summary>
        public int Quantity = 1;
        public readonly List<GiftEventRecipient> Recipients =
            new List<GiftEventRecipient>();
    }

    /// <summary>
    /// The PLATFORM-GLOBAL gift strip payload. Channel-derived
    /// props the service will not and cannot verify (seats, names, topic):
    /// presentation only, never a value authority (INV 3).
    /// </summary>
    public sealed class GlobalGiftEvent
    {
        public string MajlisId;
        public string MajlisTopic;
        public SocialPerson Sender;
        public string GiftId;
        public string NameAr;
        public string NameEn;
        public string RecipientName;
        public long TotalGems;
        public int Quantity = 1;
        /// <summary>
        /// Both default to one, so a single-gift, single-recipient event needs neither field set.
        /// </summary>
        public int RecipientCount = 1;
    }
}
