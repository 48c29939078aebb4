/*
 * Builds the account sign-in section of settings as one column whose local Draw function rebuilds
 * every child from the current AccountLink and SignInProviders state. Draw runs once at creation,
 * then again on either Changed event while the column is attached; the subscriptions are removed
 * on detach. Each row routes taps to Start for linking or to Change for replacing or unlinking.
 * The async link and unlink flows share the static _busy flag, so a second attempt started while
 * one is pending is dropped silently. Link outcomes pass through Report to pick a sound and a
 * toast.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Settings
{
    // Settings → ACCOUNT → Sign-in. Each row is a sign-in method: Phone / Email / Google / Facebook /
    // X, plus Apple where Apple offers it. Methods held back sit behind a "More options" caret, and
    // opening it animates their rows in.
    // Unlinked: a Link button. Linked: a Change button (replace or unlink) and a "linked" label.
    public static class LinkAccount
    {
        /// <summary>
        /// RowW sets the column width, the subtitle width and every row width; RowH is the fixed
        /// height of each method row.
        /// </summary>
        const float RowW = 508f, RowH = 46f;

        // "More options" disclosure state.
        static bool _othersOpen;
        /// <summary>
        /// Set by Unlink, Web and Apple before their await and cleared in their finally blocks, so
        /// a tap during a pending attempt returns at once with no feedback.
        /// </summary>
        static bool _busy;

        /// <summary>
        /// Runs at SubsystemRegistration, before any scene loads, so both flags start false each
        /// play session even when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _othersOpen = false; _busy = false; }

        /// <summary>Dev poke: expand the secondary rows.</summary>
        public static void DevOpenOthers() { _othersOpen = true; }

        /// <summary>
        /// The router opens the choice and entry sheets; toast is passed down to every row and
        /// flow, and each call site null-checks it.
        /// </summary>
        public static VisualElement Section(Router router, Action<string> toast)
        {
            var c = KkUi.Column(Align.FlexEnd); c.style.width = RowW;
            // Clears and rebuilds the whole column on each call, so the caret state, link state
            // and provider switches are always read fresh.
            void Draw()
            {
                c.Clear();
                var title = Kk.Text(Loc.Tr("link.title"), 15f, KkFont.BodyBold, null, TextAnchor.MiddleRight);
                title.style.height = 24f;
                c.Add(title);
                var linked = AccountLink.LinkedCount > 0;
                var sub = Kk.Text(Loc.Tr(linked ? "link.linked_note" : "link.sub"), 11f, KkFont.Body,
                                  linked ? KkColors.StateSuccess : KkColors.Gold300,
                                  TextAnchor.UpperRight, wrap: true);
                sub.style.width = RowW; sub.style.marginBottom = 8f;
                c.Add(sub);

                // Offered methods in display order; an unlinked Apple goes behind "More options".
                var primary = new List<LinkKind>();
                var secondary = new List<LinkKind>();
                // A kind goes to primary when it is linked or is not Apple, so only an offered but
                // unlinked Apple lands in secondary; a kind that Offered rejects is left out
                // entirely.
                foreach (var kind in Order) if (Offered(kind)) (AccountLink.Has(kind) || kind != LinkKind.Apple ? primary : secondary).Add(kind);
                // The gap is added only before the second and later rows, never above the first.
                for (var i = 0; i < primary.Count; i++) { if (i > 0) c.Add(KkUi.Gap(0f, 6f)); c.Add(Row(primary[i], router, toast)); }
                // With nothing held back, no caret is drawn and _othersOpen has no visible effect.
                if (secondary.Count == 0) return;

                // The disclosure caret between the methods above and the rows below.
                var more = KkUi.Row(gap: 0f, Align.Center);
                more.name = "link-more"; more.style.height = 30f; more.style.marginTop = 4f;
                // Pins the caret row to the reading-start side: FlexEnd in right-to-left locales,
                // FlexStart otherwise.
                more.style.alignSelf = Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
                more.Add(KkUi.Caret(_othersOpen, KkColors.TextSecondary, 6f));
                more.Add(KkUi.Gap(6f, 0f));
                more.Add(Kk.Text(Loc.Tr("link1123.more"), 11f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight));
                // The flag is static, so an opened caret stays open for any later Section built in
                // the same session.
                Kk.Tap(more, () => { _othersOpen = !_othersOpen; Draw(); }, Cue.UiToggle);
                c.Add(more);
                if (!_othersOpen) return;

                // The secondary rows.
                for (var i = 0; i < secondary.Count; i++)
                {
                    if (i > 0) c.Add(KkUi.Gap(0f, 6f));
                    var row = Row(secondary[i], router, toast);
                    // The entry delay is 0.03 seconds times the index; because only Apple can go
                    // into secondary, this list holds at most one row and i stays 0.
                    c.Add(row); KkMotion.Enter(row, 0.03f * i, 6f, 0.14f);
                }
            }
            Draw();
            // Redraws only while the column is on a panel, so an event that fires between detach
            // and unsubscribe does nothing.
            Action changed = () => { if (c.panel != null) Draw(); };
            AccountLink.Changed += changed;
            SignInProviders.Changed += changed;
            // The events are static, so without this unsubscribe a closed panel's column would
            // stay referenced and keep redrawing.
            c.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                AccountLink.Changed -= changed;
                SignInProviders.Changed -= changed;
            });
            // Called after the handlers are attached, so a Changed event it raises redraws this
            // column.
            SignInProviders.Refresh();
            return c;
        }

        /// <summary>Whether the <see cref="SignInProviders"/> switchboard shows this method's card.</summary>
        public static bool Offered(LinkKind kind)
        {
            // A method a player once linked stays manageable even if its card is now switched off.
            if (AccountLink.Has(kind)) return true;
            // For an unlinked method, the result follows the provider switch, or Apple
            // availability for Apple.
            switch (kind)
            {
                case LinkKind.Apple:    return AppleSignIn.Available;
                case LinkKind.Google:   return SignInProviders.Google;
                case LinkKind.Email:    return SignInProviders.Email;
                case LinkKind.X:        return SignInProviders.X;
                case LinkKind.Facebook: return SignInProviders.Facebook;
            }
            // Phone, and any kind not listed above, is always offered.
            return true;
        }

        // The method's sign-in art.
        static string Icon(LinkKind kind)
        {
            // Phone and any unlisted kind fall through to the phone icon.
            switch (kind)
            {
                case LinkKind.Apple:    return "brand_apple";
                case LinkKind.Google:   return "brand_google";
                case LinkKind.Email:    return "icon_mail";
                case LinkKind.X:        return "social_x";
                case LinkKind.Facebook: return "social_facebook";
                default:                return "icon_phone";
            }
        }

        public static string Name(LinkKind kind)
        {
            // Apple, Google and X are returned as fixed strings; the other names go through
            // localization.
            switch (kind) { case LinkKind.Apple: return "Apple"; case LinkKind.Google: return "Google";
                            case LinkKind.X: return "X"; case LinkKind.Facebook: return Loc.Tr("link1124.facebook");
                            case LinkKind.Email: return Loc.Tr("link1123.email"); }
            return Loc.Tr("link.phone");
        }

        static string Detail(LinkKind kind)
        {
            // Only phone, email and X keep a value to show next to the method name.
            switch (kind) { case LinkKind.Phone: return AccountLink.Phone; case LinkKind.Email: return AccountLink.Email; case LinkKind.X: return AccountLink.X; }
            return null;   // Google / Facebook / Apple keep only a truth flag — nothing to show
        }

        static VisualElement Row(LinkKind kind, Router router, Action<string> toast)
        {
            // A linked row gets Change plus a linked label; an unlinked row gets only a Link
            // button.
            var linked = AccountLink.Has(kind);
            var row = KkUi.Glass(14f, null, 1f);
            // The element name is built from AccountLink.Wire(kind), so each row has its own name.
            row.name = "link-" + AccountLink.Wire(kind);
            row.style.width = RowW; row.style.height = RowH; row.style.flexShrink = 0f;
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = 12f; row.style.paddingRight = 12f;
            // Children are added action-first, then the detail, the name and finally the icon at
            // the trailing end.
            if (linked)
            {
                row.Add(new KkButton(Loc.Tr("link1123.change"), () => Change(kind, router, toast), ButtonStyle.Secondary, 64f, 30f, 14f, 12f, KkFont.BodyMedium, Cue.UiTap));
                row.Add(KkUi.Gap(8f, 0f));
                var tick = Kk.Text(Loc.Tr("link.linked"), 12f, KkFont.BodyBold, KkColors.StateSuccess, TextAnchor.MiddleCenter);
                tick.style.width = 56f; tick.style.height = 22f; Kk.Fit(tick, 8f);
                row.Add(tick);
            }
            else row.Add(new KkButton(Loc.Tr("link.link"), () => Start(kind, false, router, toast), ButtonStyle.Primary, 74f, 32f, 16f, 13f, KkFont.BodyBold, Cue.UiTap));
            row.Add(KkUi.Gap(10f, 0f));
            var detail = Detail(kind);
            if (detail != null)
            {
                var d = Kk.Text(detail, 12f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
                // Forced left-to-right so phone numbers, emails and handles keep their character
                // order in right-to-left locales.
                d.languageDirection = LanguageDirection.LTR;
                d.style.height = 20f; d.style.maxWidth = 170f;
                Kk.Fit(d, 8f);
                row.Add(d);
            }
            var name = Kk.Text(Name(kind), 14f, KkFont.BodyMedium, null, TextAnchor.MiddleRight);
            // The name grows into the space left after the button, the detail and the icon, and
            // shrinks first when space runs out.
            name.style.flexGrow = 1f; name.style.flexShrink = 1f; name.style.height = 22f;
            Kk.Fit(name, 9f);
            row.Add(name);
            row.Add(KkUi.Gap(10f, 0f));
            row.Add(KkUi.Icon(Icon(kind), 22f));       // the identity art, at the trailing end
            return row;
        }

        // ───────────── the replace flow ─────────────
        // Change offers two choices: [replace with a new sign-in] (when the method can be started here)
        // and [Unlink]. Unlink still goes through its own confirmation.
        static void Change(LinkKind kind, Router router, Action<string> toast)
        {
            // Replace is offered only when CanStart allows it; Unlink is always listed, even for
            // the last method, and AskUnlink refuses it there.
            var choices = new List<ChoiceSheet.Choice>();
            if (CanStart(kind)) choices.Add(new ChoiceSheet.Choice(ReplaceLabel(kind), Icon(kind), () => Start(kind, true, router, toast)));
            choices.Add(new ChoiceSheet.Choice(Loc.Tr("link1123.unlink"), "trash", () => AskUnlink(kind, router, toast), danger: true));
            // With one method left, the subtitle switches to the last-method text.
            var sub = Loc.Tr(AccountLink.LinkedCount <= 1 ? "link1123.change_sub_last" : "link1123.change_sub");
            router.Open(new ChoiceSheet(Loc.Tr("link1123.change_title", Name(kind)), sub, Loc.Tr("link.cancel"), choices));
        }

        /// <summary>Whether the method has a sign-in surface in this build at all (not just "already linked").</summary>
        static bool CanStart(LinkKind kind)
        {
            // The same switches as Offered but without the linked check, so a linked method whose
            // card is switched off shows a Change sheet holding only Unlink.
            switch (kind)
            {
                case LinkKind.Apple:    return AppleSignIn.Available;
                case LinkKind.Google:   return SignInProviders.Google;
                case LinkKind.Email:    return SignInProviders.Email;
                case LinkKind.X:        return SignInProviders.X;
                case LinkKind.Facebook: return SignInProviders.Facebook;
            }
            return true;                                       // Phone
        }

        /// <summary>The change sheet names the destination method itself.</summary>
        static string ReplaceLabel(LinkKind kind)
        {
            switch (kind)
            {
                // Email and phone have their own strings; other methods fill a shared template
                // with their name.
                case LinkKind.Email: return Loc.Tr("link1123.replace_email");
                case LinkKind.Phone: return Loc.Tr("link1123.replace_phone");
                default:             return Loc.Tr("link1123.replace", Name(kind));
            }
        }

        static void AskUnlink(LinkKind kind, Router router, Action<string> toast)
        {
            // Refuses before any sheet opens: with zero or one linked method, the player gets the
            // deny cue and the last-method toast.
            if (AccountLink.LinkedCount <= 1)
            {
                Feedback.Play(Cue.Blocked);
                toast?.Invoke(Loc.Tr("link1123.problem.last"));
                return;
            }
            router.Open(new ChoiceSheet(
                Loc.Tr("link1123.unlink_title", Name(kind)), Loc.Tr("link1123.unlink_sub", Name(kind)),
                Loc.Tr("link.cancel"),
                new[] { new ChoiceSheet.Choice(Loc.Tr("link1123.unlink"), "trash", () => Unlink(kind, toast), danger: true) }));
        }

        /// <summary>
        /// Declared async void, so nothing awaits it; exceptions are caught and logged here, and
        /// _busy is cleared in finally.
        /// </summary>
        static async void Unlink(LinkKind kind, Action<string> toast)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                var outcome = await AccountLink.Unlink(kind);
                if (outcome == LinkOutcome.Linked)
                {
                    Feedback.Play(Cue.Reward);
                    toast?.Invoke(Loc.Tr("link1123.unlinked", Name(kind)));
                }
                else
                {
                    Feedback.Play(Cue.Blocked);
                    // Failures pass AuthMethod.Guest as the method when looking up the problem
                    // text.
                    toast?.Invoke(Loc.Tr(AccountLink.ProblemKey(outcome, AuthMethod.Guest)));
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            finally { _busy = false; }
        }

        /// <summary>Display order of the sign-in methods.</summary>
        public static readonly LinkKind[] Order = { LinkKind.Apple, LinkKind.Google, LinkKind.X, LinkKind.Facebook, LinkKind.Email, LinkKind.Phone };

        /// <summary>One sign-in surface, chosen by kind.</summary>
        public static void Start(LinkKind kind, bool replace, Router router, Action<string> toast)
        {
            // Phone and email open the entry sheet with the replace flag, Apple uses the native
            // request, and every other kind goes through the web flow.
            switch (kind)
            {
                case LinkKind.Phone: router.Open(new LinkEntrySheet(email: false, replace, false)); break;
                case LinkKind.Email: router.Open(new LinkEntrySheet(email: true, replace, false));  break;
                case LinkKind.Apple: Apple(replace, toast); break;
                // Facebook and X map to their own auth methods; any other kind here is treated as
                // Google.
                default: Web(kind == LinkKind.Facebook ? AuthMethod.Facebook : kind == LinkKind.X ? AuthMethod.X : AuthMethod.Google, replace, toast); break;
            }
        }

        static async void Web(AuthMethod method, bool replace, Action<string> toast)
        {
            if (_busy) return;
            _busy = true;
            // Report runs only when the web call returns; a thrown exception is logged and no
            // toast is shown.
            try { Report(await WebSignIn.Link(method, replace), method, toast); }
            catch (Exception e) { Debug.LogException(e); }
            finally { _busy = false; }
        }

        /// <summary>
        /// _busy is set before Request and cleared only in the callback's finally, so every link
        /// and unlink stays blocked until Apple calls back.
        /// </summary>
        static void Apple(bool replace, Action<string> toast)
        {
            if (_busy) return;
            _busy = true;
            AppleSignIn.Request(async credential =>
            {
                try
                {
                    // A failed credential shows the Apple problem toast unless the player
                    // cancelled; the return still runs the finally that clears _busy.
                    if (!credential.Ok) { if (!credential.Cancelled) toast?.Invoke(Loc.Tr("link.problem.apple")); return; }
                    Report(await AccountLink.LinkApple(credential, replace), AuthMethod.Apple, toast);
                }
                catch (Exception e) { Debug.LogException(e); }
                finally { _busy = false; }
            });
        }

        /// <summary>
        /// Maps an <see cref="AccountLink"/> <see cref="LinkOutcome"/> of a link attempt to sound and toast.
        /// Cancellation stays silent.
        /// </summary>
        static void Report(LinkOutcome outcome, AuthMethod method, Action<string> toast)
        {
            // A cancelled link returns here with no sound and no toast.
            if (outcome == LinkOutcome.Cancelled) return;
            if (outcome == LinkOutcome.Linked)
            {
                Feedback.Play(Cue.Reward);
                // On success, TakeJustLinked is called after the claim cue and before the done
                // toast.
                AccountLink.TakeJustLinked();
                toast?.Invoke(Loc.Tr("link.done"));
                return;
            }
            Feedback.Play(Cue.Blocked);
            // The problem text key depends on both the outcome and the method that was attempted.
            toast?.Invoke(Loc.Tr(AccountLink.ProblemKey(outcome, method)));
        }
    }
}
