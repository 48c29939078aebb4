/*
 * Defines the contract between a screen and its router and stage. The router sets Router, Stage,
 * Disposed and ContentVersion and calls the lifecycle hooks, while a subclass builds into Root and
 * Backdrop and overrides the hooks it needs. Idle animations are owned per screen: StartAmbient
 * registers them through Loop or LoopAfter into one list, and StopAmbient stops and forgets them
 * all, so ResumeAmbient can restart them without duplicates.
 */
namespace Fenverel.Core.UI
{
    using System.Collections.Generic;
    using PrimeTween;
    using UnityEngine.UIElements;

    /// <summary>
    /// Base class for every game page. A page fills the full screen; pages
    /// push/pop/replace through <see cref="Router"/>.
    /// </summary>
    public abstract class KkScreen
    {
        /// <summary>Builds the page's content.</summary>
        public abstract void Build();

        /// <summary>
        /// Content layer that owns the page's children. Keep its host positioning
        /// while changing its inner layout or visual treatment.
        /// </summary>
        public VisualElement Root { get; } = new VisualElement { pickingMode = PickingMode.Ignore };

        /// <summary>Play-panel background layer that keeps the outer inset on its own host.</summary>
        public VisualElement Backdrop { get; } = new VisualElement { pickingMode = PickingMode.Ignore };

        /// <summary>
        /// Both layers go through Kk.Fill here, so they are set up before any Build adds children
        /// to them.
        /// </summary>
        protected KkScreen()
        {
            Kk.Fill(Root);
            Kk.Fill(Backdrop);
        }
        /// <summary>
        /// These are assigned by the router and are still null while any subclass constructor runs,
        /// so they are read in Build or the hooks instead.
        /// </summary>
        public Router Router { get; internal set; }
        public Stage Stage { get; internal set; }

        /// <summary>
        /// True for a screen that draws through a world layer rather than the frame.
        /// </summary>
        /// <remarks>
        /// A world layer is parented once and kept, so it cannot be hidden by detaching
        /// it the way a <see cref="KkScreen"/> is; see <see cref="SetWorldVisible"/>.
        /// </remarks>
        public virtual bool UsesWorld => false;

        /// <summary>Match boundary: ask once before leaving or migrating an active match.</summary>
        public virtual bool InMatch => false;
        /// <summary>
        /// Does nothing by default, in line with InMatch, which is false by default.
        /// </summary>
        public virtual void AbandonMatch() { }

        /// <summary>
        /// Shows or hides this screen's world chrome.
        /// </summary>
        /// <remarks>
        /// Deliberately not <c>SetActive</c>: a match may be running underneath, and its
        /// transport must keep turning while the player is parked in the shop. Only the
        /// drawing stops.
        /// </remarks>
        public virtual void SetWorldVisible(bool on) { }

        /// <summary>
        /// Whether this screen wants the device awake while it is on top.
        /// </summary>
        /// <remarks>
        /// Asked per screen; a screen that does not override it keeps the OS timeout.
        /// </remarks>
        public virtual bool KeepsScreenAwake => false;

        /// <summary>Whether <see cref="Dispose"/> has already run.</summary>
        /// <remarks>
        /// Set by the router so a screen still echoed by a callback that arrives after its
        /// disposal cannot dispose itself a second time.
        /// </remarks>
        internal bool Disposed { get; set; }

        /// <summary>
        /// Monotonic change counter for this screen's content. An overlay that edits state
        /// under a <c>KeepUnderlying</c> screen bumps it; the screen compares at
        /// <see cref="OnResume"/> and rebuilds only when it actually moved, since a rebuild
        /// touches every binding.
        /// </summary>
        public int ContentVersion { get; internal set; }

        // Idle loops the screen owns, tracked so they can be torn down together.
        readonly List<Tween> _loops = new List<Tween>();

        /// <summary>Called after the page container is attached to the screen root.</summary>
        public virtual void OnEnter()
        {
            // One shared entrance motion for every screen.
            KkMotion.StaggerChildren(Root, 0.05f, 12f);
        }

        /// <summary>
        /// Restarts the ambient when a screen returns to the top without being rebuilt.
        /// </summary>
        internal void ResumeAmbient() { StopAmbient(); StartAmbient(); }
        /// <summary>
        /// Stops this screen's own ambient, without waiting for it to be disposed.
        /// </summary>
        protected internal void StopAmbient()
        {
            // Stops only tweens that are still alive and skips finished ones. The list is emptied
            // either way, so a second call finds nothing to stop.
            for (int i = 0; i < _loops.Count; i++)
                if (_loops[i].isAlive) _loops[i].Stop();
            _loops.Clear();
        }

        /// <summary>
        /// Starts this screen's idle ambient.
        /// </summary>
        /// <remarks>
        /// Whatever it starts is registered with <see cref="Loop"/>, so
        /// <see cref="StopAmbient"/> can tear the whole set down.
        /// </remarks>
        protected virtual void StartAmbient() { }

        /// <summary>
        /// Starts a repeating tween the screen owns, and remembers it for teardown.
        /// </summary>
        protected Tween Loop(Tween tween)
        {
            // A tween that is not alive when passed in is returned but not tracked, so the list
            // holds only loops that were running when they were registered.
            if (tween.isAlive) _loops.Add(tween);
            return tween;
        }

        /// <summary>
        /// Waits, then starts an owned loop - the common tail of every staggered idle cycle.
        /// </summary>
        /// <param name="delay">Seconds to wait before <paramref name="start"/> runs.</param>
        /// <param name="start">
        /// Creates the loop to register. A lambda rather than a <c>Tween</c>, so the
        /// delay and everything it reads is evaluated when the cycle actually comes round.
        /// </param>
        protected void LoopAfter(float delay, System.Func<Tween> start)
        {
            // Both the delay and the loop it starts are registered. A StopAmbient during the wait
            // stops the delay, so start never runs: for example, LoopAfter(0.6f, ...) stopped at
            // 0.3 seconds creates no loop. The finished delay stays in the list until the next
            // StopAmbient, which skips it.
            Loop(Tween.Delay(delay, () => Loop(start())));
        }

        /// <summary>Called after the page is exposed again.</summary>
        public virtual void OnResume() { }

        /// <summary>Called when another page covers this one.</summary>
        public virtual void OnPause() { }

        /// <summary>
        /// Called when connectivity has come back after being lost.
        /// </summary>
        /// <remarks>
        /// A screen that froze something while offline - a timer, a locked tile, a
        /// control - unfreezes it here.
        /// </remarks>
        public virtual void OnReconnected() { }

        /// <summary>Called every frame while this page is the foreground page.</summary>
        public virtual void Tick(float dt) { }

        /// <summary>
        /// Handles Android Back and the desktop Esc shortcut.
        /// </summary>
        /// <returns>
        /// True if the screen consumed the input. The default bubbles to the router, which
        /// pops or exits.
        /// </returns>
        public virtual bool OnBack() => false;

        /// <summary>Called before the page container is detached.</summary>
        public virtual void Dispose() { }
    }
}
