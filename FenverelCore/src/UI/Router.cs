/*
 * Keeps the stack of full screens and the list of open sheets, and plays the transition for every
 * change to them. Push, Replace, Reset and Pop all add a screen through Attach and take one away
 * through Detach, Leave or Hide. Each then calls SyncWorld so only the topmost world-using screen
 * shows its world, and raises Changed. Open sheets are closed before any stack change, and Back
 * reaches the top sheet before the top screen. While a screen is pinned, every stack change and
 * Open is ignored.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using KkLoc = Fenverel.Core.Loc.Loc;

namespace Fenverel.Core.UI
{
    public sealed class Router : IScreenStack
    {
        readonly Stage _stage;
        readonly List<KkScreen> _stack = new List<KkScreen>();
        readonly List<Sheet> _sheets = new List<Sheet>();
        /// <summary>
        /// A full-panel catcher that swallows pointer-downs; Shield puts it on the toasts layer for
        /// the length of a transition so taps can't start another change mid-animation.
        /// </summary>
        readonly VisualElement _shield;

        public event Action<KkScreen> Changed;

        public Router(Stage stage)
        {
            _stage = stage;
            _shield = Kk.Fill(new VisualElement { name = "route-shield", pickingMode = PickingMode.Position });
            _shield.RegisterCallback<PointerDownEvent>(delegate (PointerDownEvent e) { e.StopPropagation(); }, TrickleDown.NoTrickleDown);
        }

        /// <summary>
        /// Null on an empty stack; Show treats that as opening the first screen.
        /// </summary>
        public KkScreen Top { get { return _stack.Count > 0 ? _stack[_stack.Count - 1] : null; } }

        // Only the topmost world screen shows its world; world screens beneath it keep their state with the world hidden.
        public static void SyncWorld(IReadOnlyList<KkScreen> stack)
        {
            // Index of the topmost world screen, or -1 when none uses the world, in which case
            // every world stays hidden. E.g. stack [A world, B plain, C world]: owner is 2, so C
            // shows its world, A hides its own and B is skipped.
            int owner = -1;
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                if (stack[i].UsesWorld) { owner = i; break; }
            }
            for (int i = 0; i < stack.Count; i++)
            {
                if (!stack[i].UsesWorld) continue;
                // Disposed screens are skipped so their world is never touched after Dispose.
                if (stack[i].Disposed) continue;
                stack[i].SetWorldVisible(i == owner);
            }
        }

        public IReadOnlyList<KkScreen> Stack { get { return _stack; } }

        public int OldestContentVersion()
        {
            // Starts at int.MaxValue, which is also the result for an empty stack.
            int oldest = int.MaxValue;
            foreach (KkScreen screen in _stack) if (screen.ContentVersion < oldest) oldest = screen.ContentVersion;
            return oldest;
        }

        public int Depth { get { return _stack.Count; } }
        public KkScreen Pinned { get; private set; }

        public void Pin(KkScreen screen)
        {
            // Reset runs before Pinned is set because Reset itself returns early once a screen is
            // pinned; afterwards Push, Replace, Reset, Pop, Open and a second Pin are all ignored.
            if (Pinned != null) return;
            Reset(screen);
            Pinned = screen;
        }

        /// <summary>
        /// Direction of forward motion: +1 normally and -1 in right-to-left languages, so a pushed
        /// screen enters from +56 units in left-to-right and from -56 in right-to-left.
        /// </summary>
        static float Forward { get { return KkLoc.IsRtl ? -1f : 1f; } }

        public void Push(KkScreen screen)
        {
            if (Pinned != null) return;
            Show(screen, false);
        }

        public void Replace(KkScreen screen)
        {
            if (Pinned != null) return;
            Show(screen, true);
        }

        // Replaces the whole stack with one screen. The old top zooms out if it was showing and neither screen uses the world; every other screen is detached at once.
        public void Reset(KkScreen screen)
        {
            if (Pinned != null) return;
            CloseSheets();
            // The copy is taken before clearing so the old screens can still be animated or
            // detached after the new one becomes the only entry.
            List<KkScreen> before = new List<KkScreen>(_stack);
            _stack.Clear();
            KkScreen last = before.Count > 0 ? before[before.Count - 1] : null;
            Attach(screen);
            foreach (KkScreen old in before)
            {
                // Only the old top can animate out, and only when it is visible and no world is
                // involved; screens hidden beneath it and world screens are detached at once.
                if (old == last && last.Root.style.display != DisplayStyle.None && !last.UsesWorld && !screen.UsesWorld) Leave(old, true);
                else Detach(old);
            }
            // ZoomIn only when something was on the stack before and the new screen doesn't use
            // the world; a first screen or a world screen just gets the backdrop fade.
            if (last != null && !screen.UsesWorld) ZoomIn(screen); else EnterFade(screen);
            screen.ResumeAmbient();
            SyncWorld(_stack);
            if (Changed != null) Changed(screen);
        }

        public void Pop()
        {
            // Needs at least two screens so one is left to reveal.
            if (_stack.Count <= 1 || Pinned != null) return;
            CloseSheets();
            KkScreen leaving = _stack[_stack.Count - 1];
            _stack.RemoveAt(_stack.Count - 1);
            KkScreen revealed = Top;
            Kk.Show(revealed.Root, true);
            Kk.Show(revealed.Backdrop, true);
            // Stopping tweens cancels a Hide that may still be running on the revealed screen,
            // whose completion would otherwise hide it again right after it is shown here.
            PrimeTween.Tween.StopAll(revealed.Root);
            PrimeTween.Tween.StopAll(revealed.Backdrop);
            // Hiding may have left the backdrop faded out.
            revealed.Backdrop.style.opacity = 1f;
            if (leaving.UsesWorld || revealed.UsesWorld)
            {
                // The leaving screen goes at once and the revealed one fades in.
                Detach(leaving);
                // Clears any drift or scale left on the revealed root before it fades in from
                // zero.
                Neutral(revealed.Root);
                KkMotion.Opacity(revealed.Root, 0f, 1f, 0.24f, 0f, Ease.OutCubic);
            }
            else
            {
                PrimeTween.Tween.StopAll(leaving.Root);
                // Taps are blocked for the 0.18 s exit.
                Shield(0.18f);
                // The leaving screen slides 56 units forward while fading; Detach runs only when
                // its opacity tween completes, so it stays in the hierarchy until then.
                KkMotion.Translate(leaving.Root, Vector2.zero, new Vector2(Forward * 56f, 0f), 0.18f, 0f, Ease.InCubic);
                PrimeTween.Tween.Custom(leaving.Backdrop, 1f, 0f, 0.18f, SetOpacity);
                PrimeTween.Tween.Custom(leaving.Root, leaving.Root.resolvedStyle.opacity, 0f, 0.18f, SetOpacity, Ease.InQuad)
                    .OnComplete(leaving, Detach);
                // The revealed screen drifts back from 30.8 units behind (56 × 0.55), the same
                // offset Hide gave it when a push covered it, starting after 0.02 s.
                Vector2 drift = new Vector2(-Forward * 56f * 0.55f, 0f);
                revealed.Root.style.scale = new Scale(Vector2.one);
                KkMotion.Opacity(revealed.Root, 0f, 1f, 0.182f, 0.02f, Ease.OutCubic);
                KkMotion.Translate(revealed.Root, drift, Vector2.zero, 0.26f, 0.02f, Ease.OutQuint);
            }
            SyncWorld(_stack);
            // Pairs with the OnPause that Show called when this screen was covered.
            revealed.OnResume();
            revealed.ResumeAmbient();
            if (Changed != null) Changed(revealed);
        }

        public static List<KkScreen> WorldToRetire(IReadOnlyList<KkScreen> stack, KkScreen incoming, bool replace)
        {
            List<KkScreen> result = new List<KkScreen>();
            if (incoming == null || !incoming.UsesWorld) return result;
            // When replacing, the current top is left out because the replace removes it anyway.
            // E.g. stack [A world, B world] with world incoming C: a push gives [B, A], a replace
            // gives [A]; a non-world incoming always gives an empty list.
            int keep = replace && stack.Count > 0 ? stack.Count - 1 : -1;
            for (int i = stack.Count - 1; i >= 0; i--) if (i != keep && stack[i].UsesWorld) result.Add(stack[i]);
            return result;
        }

        // Opens a screen over or in place of the top one. A world screen
        // first retires every other world screen on the stack, abandoning
        // any match still in progress there.
        void Show(KkScreen screen, bool replace)
        {
            CloseSheets();
            List<KkScreen> retire = WorldToRetire(_stack, screen, replace);
            if (retire.Count > 0)
            {
                UnityEngine.Debug.LogWarning("[Router] " + screen.GetType().Name + " opened over " + retire.Count + " table(s): retired first");
                // Retiring the top turns a push into a replace, so the top leaves through the
                // normal replace path. Trace [A world, B world] pushing C world: retire is [B, A],
                // replace becomes true, B is skipped, A is removed, then B is detached as the
                // replaced screen and C fades in.
                if (!replace && Top != null && retire.Contains(Top)) replace = true;
                foreach (KkScreen older in retire)
                {
                    if (older.InMatch) older.AbandonMatch();
                    if (replace && older == Top) continue; // the replace below removes it
                    _stack.Remove(older);
                    Detach(older);
                }
            }
            KkScreen below = Top;
            if (replace && below != null) _stack.RemoveAt(_stack.Count - 1);
            Attach(screen);
            // First screen on the stack: only the backdrop fades in, and the method returns before
            // the pause and transition logic.
            if (below == null) { EnterFade(screen); screen.ResumeAmbient(); SyncWorld(_stack); if (Changed != null) Changed(screen); return; }

            // A world screen on either side means a cut with a backdrop fade instead of a zoom or
            // slide.
            bool world = screen.UsesWorld || below.UsesWorld;
            if (replace)
            {
                if (world) Detach(below); else Leave(below, true);
                if (world) EnterFade(screen); else ZoomIn(screen);
            }
            else
            {
                // A covered screen stays attached but paused, silent and hidden; Pop resumes it.
                below.OnPause();
                below.StopAmbient();
                if (world) { Hide(below, Vector2.zero); EnterFade(screen); }
                else { Hide(below, new Vector2(-Forward * 56f * 0.55f, 0f)); SlideIn(screen); }
            }
            screen.ResumeAmbient();
            SyncWorld(_stack);
            if (Changed != null) Changed(screen);
        }

        void Attach(KkScreen screen)
        {
            screen.Router = this;
            screen.Stage = _stage;
            // Stamps the current remote content version so OldestContentVersion can report the
            // stalest screen on the stack.
            screen.ContentVersion = RemoteAssets.Version;
            // Build runs before the elements are added to the stage, and OnEnter only once the
            // screen is on the stack.
            screen.Build();
            // Backdrop and root go to separate stage layers: the backdrop spans the whole panel
            // while the root sits in the design frame.
            _stage.Backdrop.Add(screen.Backdrop);
            _stage.Frame.Add(screen.Root);
            _stack.Add(screen);
            screen.OnEnter();
        }

        static void EnterFade(KkScreen screen)
        {
            // Only the backdrop fades in; the screen itself appears at once.
            KkMotion.Opacity(screen.Backdrop, 0f, 1f, 0.24f, 0f, Ease.OutCubic);
        }

        void SlideIn(KkScreen screen)
        {
            Shield(0.18f);
            VisualElement root = screen.Root;
            // A centred origin makes the 0.985 to 1 scale grow from the middle.
            root.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            KkMotion.Opacity(screen.Backdrop, 0f, 1f, 0.18f, 0f, Ease.OutCubic);
            KkMotion.Opacity(root, 0f, 1f, 0.156f, 0f, Ease.OutCubic);
            // Enters from 56 units forward over 0.26 s while its opacity reaches 1 in 0.156 s.
            KkMotion.Translate(root, new Vector2(Forward * 56f, 0f), Vector2.zero, 0.26f, 0f, Ease.OutQuint);
            KkMotion.ScaleTo(root, 0.985f, 1f, 0.26f, 0f, Ease.OutCubic);
        }

        void ZoomIn(KkScreen screen)
        {
            Shield(0.18f);
            VisualElement root = screen.Root;
            root.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            KkMotion.Opacity(screen.Backdrop, 0f, 1f, 0.18f, 0f, Ease.OutCubic);
            KkMotion.Opacity(root, 0f, 1f, 0.182f, 0.03f, Ease.OutCubic);
            // Starts 3% oversized and settles to 1 after a 0.03 s delay, giving a zoom rather than
            // a slide.
            KkMotion.ScaleTo(root, 1.03f, 1f, 0.29f, 0.03f, Ease.OutCubic);
        }

        static void Hide(KkScreen screen, Vector2 drift)
        {
            VisualElement root = screen.Root;
            PrimeTween.Tween.StopAll(root);
            root.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            KkMotion.Translate(root, Vector2.zero, drift, 0.18f, 0f, Ease.InCubic);
            // The backdrop fades only for world screens or a zero drift; a pushed plain screen
            // keeps its backdrop visible under the one sliding in.
            if (screen.UsesWorld || drift == Vector2.zero)
                PrimeTween.Tween.Custom(screen.Backdrop, 1f, 0f, 0.18f, SetOpacity);
            PrimeTween.Tween fade = PrimeTween.Tween.Custom(root, root.resolvedStyle.opacity, 0f, 0.18f, SetOpacity, Ease.InQuad);
            // On completion the screen is hidden and its transforms reset, so it waits in the
            // stack at rest for Pop to reveal it.
            fade.OnComplete(screen, delegate (KkScreen s)
            {
                Kk.Show(s.Root, false);
                Kk.Show(s.Backdrop, false);
                Neutral(s.Root);
            });
        }

        static void Leave(KkScreen screen, bool dispose)
        {
            VisualElement root = screen.Root;
            PrimeTween.Tween.StopAll(root);
            screen.StopAmbient();
            root.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            // Shrinks to 0.97 while root and backdrop fade over 0.18 s, then detaches; used for a
            // replaced or reset top.
            KkMotion.ScaleTo(root, 1f, 0.97f, 0.18f, 0f, Ease.InCubic);
            PrimeTween.Tween.Custom(screen.Backdrop, 1f, 0f, 0.18f, SetOpacity);
            PrimeTween.Tween fade = PrimeTween.Tween.Custom(root, root.resolvedStyle.opacity, 0f, 0.18f, SetOpacity, Ease.InQuad);
            fade.OnComplete(screen, delegate (KkScreen s) { Detach(s); });
        }

        static void Neutral(VisualElement root)
        {
            root.style.translate = new Translate(0f, 0f);
            root.style.scale = new Scale(Vector2.one);
            root.style.opacity = 1f;
        }

        void Shield(float seconds)
        {
            _stage.Toasts.Add(_shield);
            // Removal is scheduled on the shield itself, with seconds turned into milliseconds, so
            // 0.18 becomes 180.
            _shield.schedule.Execute(delegate () { _shield.RemoveFromHierarchy(); }).StartingIn((long)(seconds * 1000f));
        }

        static void Detach(KkScreen screen)
        {
            if (screen.Disposed) return;
            // Guard against double-dispose: Pop() can call Detach twice on the
            // same screen when the exit animation hasn't finished yet.
            screen.Disposed = true;
            screen.StopAmbient();
            screen.Root.RemoveFromHierarchy();
            screen.Backdrop.RemoveFromHierarchy();
            // Plain screens have tweens stopped across their whole tree and backdrop, world
            // screens only on their root; both are out of the hierarchy before Dispose.
            if (!screen.UsesWorld)
            {
                KkMotion.StopTree(screen.Root); KkMotion.StopTree(screen.Backdrop);
            }
            else
                PrimeTween.Tween.StopAll(screen.Root);
            screen.Dispose();
        }

        public void Tick(float dt)
        {
            // Only the top screen ticks; every open sheet ticks too.
            Top?.Tick(dt);
            // Sheets run from last to first, so a sheet that closes itself during its tick, and so
            // leaves the list through Closed, doesn't make the loop skip another.
            for (int i = _sheets.Count - 1; i >= 0; i--) _sheets[i].Tick(dt);
        }

        public bool Back()
        {
            // An open sheet always consumes back, even when it isn't dismissible and stays open.
            if (_sheets.Count > 0)
            {
                Sheet sheet = _sheets[_sheets.Count - 1];
                if (sheet.Dismissible)
                {
                    sheet.Close();
                    Feedback.Play(Cue.UiBack);
                }
                return true;
            }
            // The top screen gets the next chance to handle back; false at the root tells the
            // caller nothing was done.
            if (Top != null && Top.OnBack()) return true;
            if (_stack.Count <= 1) return false;
            Feedback.Play(Cue.UiBack);
            Pop();
            return true;
        }

        // Opens a sheet over the current screen. Ignored while a screen is
        // pinned.
        public Sheet Open(Sheet sheet)
        {
            // While pinned, the sheet is returned unattached and untracked.
            if (Pinned != null) return sheet;
            sheet.Attach(this, _stage);
            _sheets.Add(sheet);
            return sheet;
        }

        /// <summary>
        /// Called by Sheet.Close, so a sheet closed by a scrim tap or by back leaves the list.
        /// </summary>
        internal void Closed(Sheet sheet) { _sheets.Remove(sheet); }

        // Closes every open sheet at once.
        public void CloseSheets()
        {
            // Each Close calls back into Closed and removes itself, so the loop runs from the end;
            // Clear then empties the list regardless.
            for (int i = _sheets.Count - 1; i >= 0; i--) _sheets[i].Close(true);
            _sheets.Clear();
        }

        public bool HasSheet { get { return _sheets.Count > 0; } }

        /// <summary>
        /// One opacity setter shared by the tweens in this class.
        /// </summary>
        static readonly Action<VisualElement, float> SetOpacity = delegate (VisualElement e, float v) { e.style.opacity = v; };
    }
}
