/*
 * Holds a tapped link until Home is ready. Tapped opens or stores the link, HomeShown sets
 * readiness and flushes the stored link, and SignedOut resets both so the next session starts
 * waiting again.
 */
using System;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// Where a tapped notification goes, and when it is allowed to.
    /// <para>
    /// A tap that lands while Home is up opens its link now; a tap that lands
    /// before Home is ready is remembered and opened once Home is shown. Only
    /// the latest pending link is kept, and signing out drops it.
    /// </para>
    /// </summary>
    public sealed class PushTapRouter
    {
        private readonly Action<string> _open;

        public bool HomeReady { get; private set; }
        public string PendingLink { get; private set; }

        public PushTapRouter(Action<string> open) => _open = open;

        public void Tapped(string link)
        {
            link = PushDeepLink.FromValue(link);
            if (link == null)
            {
                return;
            }
            if (!HomeReady)
            {
                PendingLink = link;
                return;
            }
            _open(link);
        }

        public void HomeShown()
        {
            HomeReady = true;
            string pending = PendingLink;
            // Cleared before opening, so the link opens at most once even if the open callback
            // throws or calls HomeShown again.
            PendingLink = null;
            if (pending != null)
            {
                _open(pending);
            }
        }

        public void SignedOut()
        {
            // Readiness resets too, so taps after sign-out wait for the next HomeShown.
            HomeReady = false;
            PendingLink = null;
        }
    }
}
