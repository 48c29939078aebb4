/*
 * Hosts the subscriptions screen as a store page, creating a SubscriptionsView in Build and
 * driving it through the page lifecycle. Build must run before OnEnter, OnResume, OnReconnected or
 * OnDispose, because each of them uses the view that Build creates.
 */
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// Subscriptions: the plans and perks screen. Formatting and message ownership remain here;
    /// markup and geometry belong to the view.
    /// </summary>
    public sealed class SubscriptionsScreen : StorePage
    {
        readonly string _focus;
        readonly SubscriptionsView.Fixture _fixture;
        SubscriptionsView _view;

        public SubscriptionsScreen() : this(null) { }

        /// <summary>
        /// Opened on a perk when the host already knows the interest.
        /// </summary>
        public SubscriptionsScreen(string focusPerk, SubscriptionsView.Fixture fixture = null)
        {
            _focus = focusPerk;
            _fixture = fixture;
        }

        public override void Build()
        {
            // The focus perk and fixture given at construction are passed straight through to the
            // view. Both may be null.
            _view = new SubscriptionsView(this, 318f, _focus, _fixture);
            KkUi.Place(_view, 44f, 62f, 756f, 318f, 844f);
            Root.Add(_view);
            // The header is added after the view, so it comes later among Root's children.
            StoreHeader("subscriptions.title", chips: true);
        }

        public override void OnEnter()
        {
            EnterStoreHeader();
            KkMotion.Rise(_view, rise: 18f, duration: 0.34f);
        }

        /// <summary>Reloads the account on return.</summary>
        public override void OnResume() => _view.Reload();
        /// <summary>
        /// A restored connection reloads the account the same way returning to the screen does.
        /// </summary>
        public override void OnReconnected() => _view.Reload();

        protected override void OnDispose() => _view.Dispose();
    }
}
