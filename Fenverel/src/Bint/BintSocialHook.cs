/*
 * A static factory slot: the social code assigns Create, and the Bint lobby calls it with its
 * arguments to get a surface it later disposes.
 */
using Fenverel.Core.Platform;
using Fenverel.Domain.Bint;
using Fenverel.Social.TableSocial;
using Fenverel.Table;
using UnityEngine;

namespace Fenverel.Bint
{
    /// <summary>How the Bint lobby gets its social surface without owning that code. A test
    /// scene, or a build that never sets it, leaves this null and gets no social bar.</summary>
    public static class BintSocialHook
    {
        /// <summary>
        /// A plain field, so a second assignment replaces the earlier factory rather than adding to
        /// it.
        /// </summary>
        public static System.Func<BintSocialArgs, IBintSocial> Create;
    }
}
