/*
 * Base class for shell screens. Its constructor applies the shared backdrop, and it provides
 * helpers for back navigation, headers, header entrance motion, call-to-action buttons, the
 * coming-soon sheet and toasts. Alive starts true and becomes false on Dispose, which lets async
 * work in subclasses tell that the screen is gone. Subclasses add teardown through OnDispose.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using UnityEngine.UIElements;

namespace Fenverel.Shell
{
    /// <summary>Shared scaffolding: the gradient backdrop, a header with a back button, and a "coming soon" sheet.</summary>
    public abstract class ShellScreen : KkScreen
    {
        protected bool Alive { get; private set; } = true;

        protected ShellScreen()
        {
            KkBackground.Apply(Backdrop);
        }

        public override void Dispose()
        {
            Alive = false;
            OnDispose();
        }

        protected virtual void OnDispose() { }

        protected static string T(string key, params object[] args) => Loc.Tr(key, args);

        /// <summary>Back one step, falling home when the Router is down to its root.</summary>
        protected void Back()
        {
            // A depth above 1 means there is a screen underneath to return to. Otherwise the
            // Router is reset to home.
            if (Router.Depth > 1) Router.Pop();
            else ShellFlow.GoHome();
        }

        protected KkHeader Header(string titleKey)
        {
            var header = new KkHeader(T(titleKey), () => Back());
            Root.Add(header);
            return header;
        }

        /// <summary>
        /// Entrance for the bare header these screens build themselves — <see cref="KkHeader.Enter"/> is
        /// for controllers that own one and call it once at wire.
        /// </summary>
        protected void EnterHeader(float delay = 0)
        {
            // Finds the first KkHeader under Root. Screens without one get no entrance motion.
            var header = Root.Q<KkHeader>();
            if (header == null) return;
            KkMotion.Drop(header, delay);
            var back = header.Q("back");
            if (back != null) KkMotion.Pop(back, delay + 0.12f, from: 0.5f, duration: 0.45f);
            int i = 0;
            // Trailing actions are staggered after the back button's 0.12 offset: the first at
            // delay + 0.16, then + 0.21, then + 0.26.
            foreach (var action in header.Trailing.Children()) KkMotion.Pop(action, delay + 0.16f + 0.05f * i++, from: 0.6f, duration: 0.45f);
        }

        public static KkButton Cta(string label, System.Action onTap, float width = 120,
            ButtonStyle style = ButtonStyle.Success)
        {
            return new KkButton(label, onTap, style, width, 48, 16, 17, KkFont.RajdhaniSemiBold, Cue.UiTap);
        }

        protected void Soon(string titleKey = null) => Router.Open(new SoonSheet(titleKey));

        /// <summary>Float an auto-dismissing line into the screen.</summary>
        protected void Toast(string text) => KkToast.Show(Root, text, 330);
    }
}
