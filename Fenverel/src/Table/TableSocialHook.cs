/*
 * Lets an outside hook build the table's social overlay from the controller, hud, root and room
 * handed over in TableSocialArgs; TableScreen calls Create on each Start and keeps the result in
 * Current.
 */
using System;
using Fenverel.Online;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// <summary>
    /// What the table hands to the social overlay of a match. <see cref="Create"/> is wired
    /// from outside the table and may decline to build anything.
    /// </summary>
    public sealed class TableSocialArgs
    {
        public TableController Controller;
        public TableHud Hud;
        public VisualElement Root;
        public IOnlineTable Online;
        public Action Recharge;
        /// check tool only: a starting state for the overlay
        public string DevState;
    }

    public static class TableSocialHook
    {
        /// <summary>
        /// When null, the table runs without a social overlay, since the call uses ?.Invoke.
        /// </summary>
        public static Func<TableSocialArgs, ITableSocial> Create;

        /// the overlay that is open on a table, for the check tool
        public static ITableSocial Current { get; internal set; }
    }
}
