/*
 * Setup screen for a bint quick search. BintQuickSeats is pure logic: from the connection state
 * and a remembered count it gives the offered seat options, whether to show the picker and the
 * count to use. BintSetupScreen builds a card with level and seat segments restored from
 * PlayerPrefs and saves every change immediately. It subscribes to Connectivity.Changed in Build
 * and unsubscribes in OnDispose. The start button calls QuickSearch.Go with the resolved seat
 * count and the level index.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Domain.Pairs;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Setup
{
    // The host's seat count — split out from the screen because it has to
    // react to the connection while the setup is open (online tables of 5 are
    // never opened, so only an offline player may pick 5).
    // Pure in/out: the screen supplies the connection state.
    public static class BintQuickSeats
    {
        public const int Online = 4;
        static readonly int[] OnlineOptions = { 4 };
        static readonly int[] OfflineOptions = { 4, 5 };

        public static int[] Options(bool offline) => offline ? OfflineOptions : OnlineOptions;

        /// <summary>
        /// True only offline, where the options are 4 and 5. Online there is a single option, so
        /// the picker hides.
        /// </summary>
        public static bool ShowPicker(bool offline) => Options(offline).Length > 1;

        // The remembered seat count, clamped: with a network only 4 plays.
        public static int Resolve(bool offline, int remembered) =>
            offline ? (remembered == 5 ? 5 : 4) : Online;

        // The seat count to search for: the game's natural count — bint needs
        // 4 (online tables of 5+ are never opened).
        public static int ForServer(string game, int seats) => game == "bint" ? 4 : seats;
    }
    public sealed class BintSetupScreen : ShellScreen
    {
        const string PrefsSeats = "bint.setup.seats.v1";
        const string PrefsLevel = "bint.setup.level.v1";

        VisualElement _card;
        KkSegmented _seats;
        VisualElement _seatsRow;
        bool _offline;
        KkSegmented _level;
        KkButton _start;

        public override void Build()
        {
            _card = KkUi.Glass(18).Place(222, 56, 400, 300);
            // Height follows the content, so the card fits whether or not the seats row is
            // displayed.
            _card.style.height = StyleKeyword.Auto;
            _card.style.paddingLeft = 18;
            _card.style.paddingRight = 18;
            _card.style.paddingTop = 16;
            _card.style.paddingBottom = 16;
            _card.style.flexDirection = FlexDirection.Column;

            // The stored level is clamped to 0–2 to index easy/normal/hard. With no saved value it
            // defaults to 1.
            var level = Mathf.Clamp(PlayerPrefs.GetInt(PrefsLevel, 1), 0, 2);
            _card.Add(Caption("setup.play_level"));
            _level = new KkSegmented(
                new[] { T("level.easy"), T("level.normal"), T("level.hard") }, level, 364, 32,
                i => Remember(PrefsLevel, i));
            _level.name = "level";
            _card.Add(_level);

            // The seat choice only shows offline; online a bint table seats 4.
            _seatsRow = Kk.Box("seats-row");
            _seatsRow.Add(KkUi.Gap(0, 12));
            _seatsRow.Add(Caption("setup.seats"));
            // Always the offline list, so segment indices 0 and 1 map to 4 and 5 whatever the
            // connection.
            var seatOptions = BintQuickSeats.Options(offline: true);
            // A stored 5 selects index 1, and anything else selects index 0. Max guards against
            // IndexOf returning −1.
            var seat = BintQuickSeats.Resolve(true, PlayerPrefs.GetInt(PrefsSeats, 4));
            _seats = new KkSegmented(
                new[] { "4", "5" }, Mathf.Max(0, Array.IndexOf(seatOptions, seat)), 364, 32,
                i => Remember(PrefsSeats, seatOptions[i]));
            _seats.name = "seats";
            _seatsRow.Add(_seats);
            _card.Add(_seatsRow);
            // Remembered so OnNetwork can ignore events that repeat the current state.
            _offline = Connectivity.IsOffline;
            Kk.Show(_seatsRow, BintQuickSeats.ShowPicker(_offline));

            _card.Add(KkUi.Gap(0, 14));
            _start = new KkButton(T("quick.search"), Search, width: 220, height: 48, radius: 16, fontSize: 17)
            {
                style = { alignSelf = Align.Center },
                name = "start"
            };
            _card.Add(_start);

            Root.Add(_card);
            Header("bint.setup.title");
            Connectivity.Changed += OnNetwork;
        }

        Label Caption(string key)
        {
            var t = Kk.Text(T(key), 13, KkFont.Title, align: TextAnchor.MiddleRight);
            t.style.height = 20;
            t.style.marginBottom = 6;
            return t;
        }

        static void Remember(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
            PlayerPrefs.Save();
        }

        void OnNetwork(bool offline)
        {
            // Ignores events after the screen is gone and events that do not change the connection
            // state.
            if (!Alive || offline == _offline) return;
            _offline = offline;
            var show = BintQuickSeats.ShowPicker(offline);
            Kk.Show(_seatsRow, show);
            // Animates only when the row appears; hiding is immediate.
            if (show) KkMotion.Enter(_seatsRow, duration: 0.14f); // its neighbour is already there
        }

        public override void OnEnter()
        {
            EnterHeader();
            KkMotion.Pop(_card, 0.04f);
            KkMotion.Translate(_card, new Vector2(0, 20), Vector2.zero, 0.55f, 0.04f, Ease.OutBack);
            var i = 0;
            // Every child except the start button rises, staggered by 0.05 s. The index advances
            // only for those children, and the button gets its own pop at 0.5 s.
            foreach (var child in _card.Children())
                if (child != _start) KkMotion.Rise(child, 0.14f + 0.05f * i++);
            KkMotion.PopButton(_start, 0.5f);
        }

        protected override void StartAmbient() => Loop(_start.Shimmer(delay: 2f));

        protected override void OnDispose() => Connectivity.Changed -= OnNetwork;

        /// <summary>
        /// The selected index is mapped through the offline list and then resolved against the
        /// current connection. So online it always searches for 4, even if 5 is selected. The level
        /// is passed as its index, 0–2.
        /// </summary>
        void Search() => QuickSearch.Go(
            Router, _start, Toast,
            game: "bint",
            mode: TableMode.Solo,
            seats: BintQuickSeats.Resolve(Connectivity.IsOffline, BintQuickSeats.Options(offline: true)[_seats.Selected]),
            level: _level.Selected);
    }
}
