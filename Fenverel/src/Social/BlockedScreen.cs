/*
 * Shows the players this account has blocked in a scrolling list, each with an unblock button,
 * along with a status line and a note. The data comes from a SocialFixture when one is given,
 * otherwise from SocialApi. Build paints once at the start, and OnEnter animates and starts Load
 * only for the live API. Load and Unblock both end in Paint, which rebuilds every row from
 * _players and recomputes the header count, the status text and whether the note shows. Unblock
 * removes a row at once and fetches the list again if the server refuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;

namespace Fenverel.Social
{
    // Everyone this account has blocked, with the one act a block offers.
    public sealed class BlockedScreen : ShellScreen
    {
        /// <summary>
        /// When set, it supplies the list, and unblocks never reach the server.
        /// </summary>
        private readonly SocialFixture _fixture;
        private bool _unreachable;
        private KkHeader _header;
        private ScrollView _list;
        private Label _note, _status;

        /// <summary>
        /// Starts true, so the first Paint in Build shows the loading text until Load answers.
        /// </summary>
        private bool _loading = true;
        private List<BlockedPlayer> _players = new List<BlockedPlayer>();

        public BlockedScreen(SocialFixture fixture = null)
        {
            _fixture = fixture;
        }

        public override void Build()
        {
            _header = Header("settings.g6.title");

            _list = SocialUi.List(44f, 66f, 756f, 270f, 844f);
            Root.Add(_list);

            _status = SocialUi.Status("", 756f, 100f);
            KkUi.Place(_status, 44f, 140f, 756f, 100f, 844f);
            Root.Add(_status);

            _note = Kk.Text(T("settings.g6.note"), 11f, KkFont.BodyBold,
                KkColors.TextSecondary, TextAnchor.MiddleRight);
            KkUi.Place(_note, 44f, 346f, 756f, 22f, 844f);
            Kk.Fit(_note, 8f);
            Root.Add(_note);

            if (_fixture != null)
            {
                _loading = false;
                _players = _fixture.Blocked;
            }
            else if (!SocialApi.Available)
            {
                // An offline build has no list to fetch and nothing it may
                // show: an empty one would read as "no one blocked".
                _loading = false;
                _unreachable = true;
            }
            Paint(animate: false);
        }

        public override void OnEnter()
        {
            EnterHeader();
            Rows(0.12f);
            KkMotion.Enter(_note, 0.30f, 8f, 0.24f);
            // Fixture and offline states were settled in Build, so only the live API fetches here.
            if (_fixture == null && SocialApi.Available) Load();
        }

        private void Rows(float delay)
        {
            var i = 0;
            foreach (var r in _list.contentContainer.Children())
                KkMotion.Rise(r, delay + 0.05f * i++, 14f, 0.34f);
            if (_status.style.display.value != DisplayStyle.None)
                KkMotion.Enter(_status, delay, 8f, 0.24f);
        }

        private async void Load()
        {
            try
            {
                var res = await SocialApi.Blocked();
                if (!Alive) return;
                _loading = false;

                // A failed result empties the list and sets _unreachable, so the status reads
                // offline instead of "no one blocked".
                _unreachable = !res.Ok;
                _players = res.Ok ? res.Value : new List<BlockedPlayer>();
                Paint(animate: true);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Blocked] {e.Message}");
            }
        }

        private void Paint(bool animate)
        {
            // The title is formatted with the current count, so every removal updates it.
            _header.Title.text = T("settings.g6.title", _players.Count);

            var content = _list.contentContainer;
            content.Clear();

            foreach (var p in _players)
            {
                // Nothing on a blocked entry but the way to lift it.
                var row = SocialUi.Row(48f);

                row.Add(new KkButton(T("settings.g6.unblock"), () => Unblock(p),
                    ButtonStyle.Secondary, 120f, 32f, 12f, 12f));
                row.Add(SocialUi.Spacer());

                // The name and the disc share one reading-direction run, so
                // the pair lands in the same place whatever the language.
                var who = KkUi.Row(0f, Align.Center);
                who.Add(SocialUi.Who(SocialUi.PlayerName(p.Name),
                    string.IsNullOrEmpty(p.PublicId) ? null : "#" + p.PublicId, 260f));
                who.Add(KkUi.Gap(8f, 0f));
                who.Add(SocialUi.Avatar(p.AvatarId, 34f, null, 0.55f));
                row.Add(who);

                content.Add(row);
            }

            string status = null;
            // Priority order: loading, then unreachable, then an empty list.
            if (_loading) status = "progress.friends.loading";
            else if (_unreachable) status = "progress.friends.offline";
            else if (_players.Count == 0) status = "settings.g6.empty";

            _status.text = status != null ? T(status) : "";
            Kk.Show(_status, status != null);
            // The note shows only under a real, non-empty list.
            Kk.Show(_note, !_unreachable && !_loading && _players.Count > 0);

            if (animate) Rows(0f);
        }

        // A row goes at once. An unblock the server refuses comes back with
        // a toast and a fresh pull of the list.
        private async void Unblock(BlockedPlayer p)
        {
            // Removes the row before the server answers, and Paint updates the header count to
            // match.
            _players.Remove(p);
            Feedback.Play(Cue.UiToggle);
            Paint(animate: false);

            // In fixture mode the removal stays local.
            if (_fixture != null) return;
            try
            {
                var res = await SocialApi.Unblock(p.UserId);
                if (!Alive) return;
                if (!res.Ok)
                {
                    Toast(T("progress.friends.failed"));
                    // Load replaces _players with the server's list, which brings the row back if
                    // the player is still blocked.
                    Load();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Blocked] unblock: {e.Message}");
            }
        }
    }
}
