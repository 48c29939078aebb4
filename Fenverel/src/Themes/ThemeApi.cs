/*
 * Theme and card-back vocabulary: the currencies a back costs, purchase results, which game a
 * theme applies to, what it includes, its status for this account, and the tab the screen opens
 * on.
 */
using Fenverel.Domain.Bint;

namespace Fenverel.Themes
{
    /// <summary>The server's only ways to obtain a back.</summary>
    public enum CardBackPrice { Gems, Gold }

    /// <summary>
    /// Separate from the Store PurchaseOutcome: a successful theme buy is Purchased, not Done.
    /// </summary>
    public enum PurchaseOutcome
    {
        Purchased,
        InsufficientGems,
        AlreadyOwned,
        UnknownTheme,
        Refused,
        Offline,
    }

    /// <summary>Which game a theme's own body applies to. The screen filters by it.</summary>
    public enum ThemeGame { Fenverel, Bint, Both }


    public enum ThemeInclude { Session, CardBack, EntryEffect, Sticker }

    /// <summary>Where a theme stands for this account: in use, on trial, owned, or for sale.</summary>
    public enum ThemeStatus { Equipped, Trialing, Owned, Available, Contentful, Locked }


    /// <summary>
    /// Which tab the screen opens on. Presentation state, not something the catalog
    /// itself knows.
    /// </summary>
    public enum ThemeTab { Sessions, Seasons, CardBacks }
}
