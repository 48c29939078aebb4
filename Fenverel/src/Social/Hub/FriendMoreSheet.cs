/*
 * Builds a bottom sheet for one friend: a header with their name and avatar, then a column of
 * buttons for their card, a gift, an optional room join and removal. Each button closes the sheet
 * before calling the callback given to the constructor. Removal takes two taps, and the first only
 * turns the button into a confirmation. Item places the buttons top-down by advancing a shared y
 * offset.
 */
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Social.Hub
{
    /// <summary>Bottom sheet for one friend: their card, gifting, joining their current room (when there is one)
    /// and removal, so the row itself only has to offer chat.</summary>
    public sealed class FriendMoreSheet : SocialSheet
    {
        private readonly FriendEntry _f;
        private readonly System.Action _card, _gift, _join, _remove;
        /// <summary>
        /// Set by the first tap on remove and never cleared for this sheet, so the next tap goes
        /// ahead with removal.
        /// </summary>
        private bool _confirm;

        public FriendMoreSheet(FriendEntry f, System.Action card, System.Action gift, System.Action join, System.Action remove)
        {
            _f = f; _card = card; _gift = gift; _join = join; _remove = remove;
        }

        protected override void Build()
        {
            // The height grows by one button step (46) when join is offered: 244 fits three
            // buttons and 290 fits four, leaving the same bottom margin.
            float h = _join != null ? 290 : 244;
            MakeCard(340, h);

            // The friend's name, bounded in width, beside their avatar.
            var head = KkUi.Row(0, Align.Center);
            Kk.Abs(head, 20, 16, 300, 44);
            head.style.justifyContent = Justify.Center;
            var name = Text(SocialUi.PlayerName(_f.Name), 18, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            name.style.maxWidth = 230;
            Kk.Fit(name, 10);
            head.Add(name);
            head.Add(KkUi.Gap(10, 0));
            head.Add(SocialUi.Avatar(_f.AvatarId, 40, _f.Online, 1));            // with their presence, as on the row
            Card.Add(head);

            // The buttons start below the header, which spans 16 to 60.
            float y = 70;
            Card.Add(Item(ref y, T("friends_hub.more.card"), ButtonStyle.Secondary, () => { Close(); _card(); }));
            // Once a gift is sent, a tap only plays the invalid-input cue and leaves the sheet
            // open.
            Card.Add(Item(ref y, _f.GiftSent ? T("friends_hub.more.gift_sent") : T("friends_hub.more.gift"), ButtonStyle.Secondary,
                () => { if (_f.GiftSent) Fenverel.Core.Audio.Feedback.Play(Fenverel.Core.Audio.Cue.InvalidInput); else { Close(); _gift(); } }));
            if (_join != null)
                Card.Add(Item(ref y, T("friends_hub.more.join"), ButtonStyle.Primary, () => { Close(); _join(); })); // primary among these: the shortcut
            // Declared before it is assigned so the tap handler can change the label and style of
            // its own button.
            KkButton remove = null;
            remove = Item(ref y, T("friends_hub.more.remove"), ButtonStyle.Danger, () =>
            {
                if (!_confirm)
                {                                                                // confirm in place
                    _confirm = true;
                    remove.SetText(T("friends_hub.more.remove_confirm", SocialUi.PlayerName(_f.Name)), true);
                    remove.SetStyle(ButtonStyle.DangerOutline);
                    KkMotion.Bounce(remove, 0.08f);
                }
                else { Close(); _remove(); }
            });
            Card.Add(remove);
        }

        private static KkButton Item(ref float y, string label, ButtonStyle style, System.Action tap)
        {
            var b = new KkButton(label, tap, style, 300, 38, 14, 13, KkFont.Body, Fenverel.Core.Audio.Cue.UiTap);
            Kk.Abs(b, 20, y, 300, 38);
            // Each button is 38 high with an 8 gap, so y steps by 46: 70, 116, 162, 208.
            y += 46;
            return b;
        }
    }
}
