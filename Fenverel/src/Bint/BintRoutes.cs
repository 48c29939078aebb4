/*
 * Builds the Bint screens: the table screen from its arguments, a quick-play table filled from the
 * current profile, the rules editor, and lookup by name. Named passes a name through three route
 * tables and returns the first screen found.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Bint
{
    /// <summary>The route names the shell and scene DI name for the Bint match.</summary>
    public static class BintRoutes
    {
        /// <summary>
        /// A public delegate that stays null until something assigns it; it takes a dictionary
        /// getter and a dictionary setter and returns a VisualElement.
        /// </summary>
        public static Func<Func<System.Collections.Generic.Dictionary<string,object>>, System.Action<System.Collections.Generic.Dictionary<string,object>>, UnityEngine.UIElements.VisualElement> PresetsButton;

        /// <summary>
        /// Every table entry point, including QuickPlay, ends up here.
        /// </summary>
        public static KkScreen Table(BintArgs args) => new BintScreen(args);

        /// <summary>A quick-play table for the current profile.</summary>
        public static KkScreen QuickPlay(int seats, BotLevel level,
            BintOptions options = null) =>
            Table(new BintArgs
            {
                Seats = seats,
                Level = level,
                Options = options,
                PlayerName = Fenverel.Shell.Data.ProfileStore.Current?.Name,
                Avatar = Fenverel.Shell.Data.ProfileStore.Current?.AvatarId,
            });

        /// <summary>The device-play rules editor, wired to whatever device options the room/quick-play screen keeps.</summary>
        public static KkScreen RulesEditor(BintOptions rules, int seats,
            Action<BintOptions> changed) =>
            new BintRulesEditorScreen(rules, seats, changed);

        /// <summary>One named screen, or null when the name is not a Bint one.</summary>
        public static KkScreen Named(string name)
        {
            // Names without the "bint_" prefix return null without consulting any table.
            if (name == null || !name.StartsWith("bint_")) return null;
            // The dev, panels and end tables are tried in that order, so a name found in two
            // tables resolves to the earlier one.
            return BintDevRoutes.Named(name)
                   ?? BintPanelsRoutes.Named(name)
                   ?? BintEndRoutes.Named(name);
        }
    }
}
