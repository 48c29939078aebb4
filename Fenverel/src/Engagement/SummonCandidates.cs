/*
 * Groups summon candidates into recent, friends and majlis lists. The list fields are readonly
 * references, but their contents are filled and changed from outside.
 */
using System.Collections.Generic;

namespace Fenverel.Engagement
{
    /// <summary>Summon candidates, grouped by source.</summary>
    public sealed class SummonCandidates
    {
        public readonly List<SummonCandidate> Recent = new List<SummonCandidate>();
        public readonly List<SummonCandidate> Friends = new List<SummonCandidate>();
        public readonly List<SummonCandidate> Majlis = new List<SummonCandidate>();
    }

    /// <summary>One person a summon overlay can offer.</summary>
    public sealed class SummonCandidate
    {
        /// <summary>
        /// Plain public data for one candidate. Nothing here checks the ids or whether they are
        /// present.
        /// </summary>
        public string UserId;
        public string Name;
        public string AvatarId;
        public string PublicId;
        public bool Online;
    }
}
