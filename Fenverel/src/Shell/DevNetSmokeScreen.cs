/*
 * Runs a single check of the live backend each time the screen is entered, writing each result to
 * the Unity console and to an on-screen monospace label. Run signs in as a guest if there is no
 * remote session, then makes sequential GETs for the profile, wallet, daily reward and match
 * stats. It then saves a profile with fixed test values, reads it back after a pause and saves the
 * earlier profile again. Line is the single output sink: it builds a shared transcript and touches
 * the label only while the screen is still alive.
 */
using System;
using System.Text;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell
{
    /// <summary>
    /// Readback of the live backend, drawn on screen as well as logged: GET /users/me, wallet read,
    /// daily row, stats, and a PATCH → GET round trip with values restored.
    /// </summary>
    public sealed class DevNetSmokeScreen : ShellScreen
    {
        /// <summary>
        /// Holds the whole transcript. On each new line the label is set to the full text rather
        /// than appended to.
        /// </summary>
        private readonly StringBuilder _lines = new StringBuilder();
        private Label _log;

        public override void Build()
        {
            var panel = KkUi.Glass(18);
            panel.Abs(44, 20, 756, 350);
            panel.style.paddingLeft = 16; panel.style.paddingRight = 16; panel.style.paddingTop = 12;
            _log = Kk.Text("net smoke…", 12, KkFont.Mono, KkColors.TextPrimary, TextAnchor.UpperLeft, true);
            _log.languageDirection = LanguageDirection.LTR; // status codes read left to right
            _log.style.unityTextAlign = TextAnchor.UpperLeft;
            panel.Add(_log);
            Root.Add(panel);
        }

        public override void OnEnter() => Run();

        private void Line(string s)
        {
            Debug.Log("[NetSmoke] " + s);
            _lines.AppendLine(s);
            // Run continues across awaits even if the screen has been disposed. The Alive check
            // stops writes to a torn-down label, while console logging carries on.
            if (Alive) _log.text = _lines.ToString();
        }

        private async void Run()
        {
            try
            {
                Line("base " + ApiConfig.BaseUrl + " · signedIn=" + Session.SignedInRemote);
                if (!Session.SignedInRemote)
                {
                    var guest = await AuthService.Guest();
                    Line("guest sign-in → " + guest.Failure + " returning=" + guest.Returning + " remote=" + Session.Remote);
                }

                var me = await Api.Get("/users/me");
                Line("GET /users/me → " + me.Status + " " + me.Failure + " name=" + JsonRead.Str(me.Map, "name") +
                    " publicId=" + JsonRead.Str(me.Map, "publicId") + " rounds=" + JsonRead.Int(me.Map, "roundsPlayed"));
                // Only a successful response reaches ProfileStore, without adopting the profile. Later reads of
                // Current and Level then reflect what the server returned.
                if (me.Ok) ProfileStore.Absorb(me.Map, adoptProfile: false);

                var wallet = await Api.Get("/wallet/me");
                Line("GET /wallet/me → " + wallet.Status + " coins=" + JsonRead.Long(wallet.Map, "coins") +
                    " gems=" + JsonRead.Long(wallet.Map, "gems"));

                var daily = await Api.Get("/progress/daily-reward");
                Line("GET /progress/daily-reward → " + daily.Status + " canClaim=" + JsonRead.Bool(daily.Map, "canClaim") +
                    " day=" + JsonRead.Int(daily.Map, "day") + " amount=" + JsonRead.Int(daily.Map, "amount"));

                var stats = await Api.Get("/matches/me/stats");
                Line("GET /matches/me/stats → " + stats.Status + " played=" + JsonRead.Int(stats.Map, "matchesPlayed") +
                    " won=" + JsonRead.Int(stats.Map, "matchesWon"));

                // Captured before the test save so it can be written back afterward. If there was
                // no profile, the restore step is skipped.
                var before = ProfileStore.Current;
                ProfileStore.Save(new PlayerProfile("لاعب تجريبي", "nora", "SA", null, null), push: true);
                // A fixed two-second wait separates the remote save from the read-back GET.
                await Awaitable.WaitForSecondsAsync(2f);
                var after = await Api.Get("/users/me");
                Line("PATCH /users/me then GET → name=" + JsonRead.Str(after.Map, "name") +
                    " avatar=" + JsonRead.Str(after.Map, "avatarId"));
                if (before != null) ProfileStore.Save(before, push: true);

                var level = ProfileStore.Level;
                Line("level " + level.Level + " xp " + level.XpIntoLevel + "/" + level.XpForNext + " title " + level.TitleKey);
                Line("done");
            }
            catch (Exception e)
            {
                // Any exception ends the run at that point. It is printed as one line and also
                // logged with its stack trace. Steps that come after it, including the profile
                // restore, do not run.
                Line("EXCEPTION " + e.GetType().Name + ": " + e.Message);
                Debug.LogException(e);
            }
        }
    }
}
