/*
 * Test screen: draws a full-screen "majlis" background, then 300 ms after entering runs the
 * callback it was built with, passing it the shell Router, so a view opens with no tap.
 */
using System;
using Fenverel.Core.UI;
using Fenverel.Shell;

namespace Fenverel.Engagement
{
    /// <summary>
    /// شاشة تجريبية: خلفية المجلس، ثم تنفّذ ما مُرِّر إليها دون نقر.
    /// </summary>
    public sealed class EngagementDevScreen : ShellScreen
    {
        /// <summary>
        /// Set once by the constructor; never null-checked before it is called.
        /// </summary>
        private readonly Action<Router> _open;

        public EngagementDevScreen(Action<Router> open) => _open = open;

        public override void Build()
        {
            Root.Add(Kk.Fill(Kk.Image(KkUi.Tex("majlis"), UnityEngine.ScaleMode.ScaleAndCrop)));
        }

        public override void OnEnter()
        {
            // بعد أن تستقرّ الشاشة، نفّذ ما مُرِّر إليها فوق الخلفية.
            Root.schedule.Execute(() => _open(Router)).StartingIn(300);
        }
    }
}
