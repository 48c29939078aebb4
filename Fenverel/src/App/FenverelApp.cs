/*
 * Boots the app from one MonoBehaviour. Awake sets frame pacing and tweens, then loads language,
 * fonts and feedback, then builds the stage and router, in that order. Start attaches the dev
 * tools and launch services, then plays the intro unless a capture run skips it. AfterIntro opens
 * the splash route. Each frame, Update drives the stage, connectivity, socket pumping, the router
 * and the prayer reminder, and turns escape into skipping the intro or going back. A pause records
 * when the app left; a resume reports the gap to the sockets, re-reads motion, forces a stage
 * refresh and raises Resumed.
 */
using System;
using Fenverel.Attribution;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Links;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.Platform;
using Fenverel.Core.Settings;
using Fenverel.Core.UI;
using Fenverel.Prayer;
using Fenverel.Shell.Data;
using Fenverel.Shell.Home;
using Fenverel.Tournaments;
using Fenverel.Updates;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;


namespace Fenverel.App
{
    /// <summary>
    /// Owns the UI stage and routing, ties platform contracts together.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FenverelApp : MonoBehaviour
    {
        /// <summary>
        /// Handed to fonts, the UI, feedback, music and the intro, and searched by name for the
        /// localisation text assets.
        /// </summary>
        [SerializeField] private AppAssets _assets;
        [SerializeField] private PanelSettings _panelSettings;
        [SerializeField] private UIDocument _document;
        [SerializeField] private Camera _worldCamera;

        /// <summary>When the app went to the background, so the sockets learn how long it was away.</summary>
        private DateTime? _pausedAt;

        /// <summary>
        /// Set in Awake and cleared at subsystem registration; public and static, so the stage,
        /// router and assets are reachable without holding a reference.
        /// </summary>
        public static FenverelApp Instance { get; private set; }

        public AppAssets Assets => _assets;

        /// <summary>
        /// Null until Awake builds it, which is why OnApplicationPause reaches it through a
        /// null-conditional.
        /// </summary>
        public Stage Stage { get; private set; }

        public Router Router { get; private set; }

        public Camera WorldCamera => _worldCamera;

        /// <summary>A run ends when the process does, but the editor lives on through repeated
        /// runs. Without this the new run would find the instance pointing at a dead object.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
        }

        private void Awake()
        {
            Instance = this;
            // vSync drives the frame rate; the target rate is reset so it does not cap it.
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 0;
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = -1;
            // Keeps the display on from launch; once routing starts, OnScreenChanged replaces this
            // with the value SleepFor gives for each screen.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            // Tweens on disabled targets and zero-length tweens are expected here; the pool is
            // sized for the busiest screen.
            PrimeTween.PrimeTweenConfig.warnTweenOnDisabledTarget = false;
            PrimeTween.PrimeTweenConfig.warnZeroDuration = false;
            PrimeTween.PrimeTweenConfig.SetTweensCapacity(800);

            // Before anything builds: the first motion decision reads the setting, and later
            // changes are read again on resume.
            KkMotion.ReadSystemSetting();
            // Runs before the stage, the router or any screen exists, so nothing built further
            // down can render before the string tables are loaded.
            ApplyLanguage(AppSettings.Language);
            KkFonts.Load(_assets);
            KkUi.Assets = _assets;
            Fenverel.LiveContent.ContentWiring.Init();
            Feedback.Init(gameObject, _assets);
            // Passed as delegates, so each call reads the setting as it stands at that moment
            // rather than as it stood at Init.
            Feedback.SoundOn = () => AppSettings.Sound;
            Feedback.HapticsOn = () => AppSettings.Haptics;
            Feedback.EffectsVolume = () => AppSettings.EffectsVolume;

            Stage = new Stage(_document, _panelSettings);
            Stage.FitCamera(_worldCamera);
            // Refit on every resize, not just once, so the world camera keeps matching the stage
            // when the panel changes size.
            Stage.Resized += () => Stage.FitCamera(_worldCamera);

            Router = new Router(Stage);
            // Subscribed before any route exists, so the splash route that AfterIntro opens
            // already drives the camera and the sleep timeout.
            Router.Changed += OnScreenChanged;
            Music.Init(gameObject, _assets);
            Announcer.Init(gameObject);
            AppWiring.Init();
        }

        private void Start()
        {
            DevCapture.Attach(gameObject);
            DevOverlapAudit.Attach(gameObject);
            DevOnlineProbe.Attach(gameObject);
            LaunchWiring.Init(Router);
            Fenverel.LiveContent.ContentE2E.StartIfRequested();
            // A normal run plays the intro; a capture run plays it only when it asks for it. Both
            // paths reach AfterIntro, the video through its completion callback.
            if (!DevCapture.Requested || DevCapture.WantsIntro)
            {
                IntroVideo.Play(gameObject, Stage, _assets.Video("pelrira_intro"),
                    AppSettings.Sound, AppSettings.EffectsVolume, AfterIntro);
                return;
            }
            AfterIntro();
        }

        /// <summary>The intro is over or skipped; the first screen and the services that
        /// wait on it start here.</summary>
        private void AfterIntro()
        {
            // The first route of the run: everything above ran with no screen on the router.
            Router.Reset(AppRoutes.Splash());
            LaunchWiring.AfterIntro();
            // Above every screen, including those still to come, and outside the stage so no screen
            // can hide it.
            OfflineBanner.Init(Stage, () => Router.Top?.Root);
            PrayerReminder.Init(Stage);
        }

        /// <summary>
        /// Persists the choice, then loads the main table and every loc_ table. It is public so a
        /// language change can run it again while the app is running.
        /// </summary>
        public void ApplyLanguage(AppLanguage language)
        {
            AppSettings.Language = language;
            string arText = _assets.Text("ar").text;
            // The Arabic text is always read. When Arabic is chosen it fills both slots and the
            // English asset is never read; for example, Arabic passes the ar text twice to
            // Loc.Load.
            string enText = language == AppLanguage.Arabic ? arText : _assets.Text("en").text;
            Loc.Load(language, enText, arText);
            // Language-keyed tables (loc_*_ar / loc_*_en bundle assets): pairing each *_ar asset
            // with its *_en sibling (or null when there is none) hands both strings over at once.
            foreach (TextAsset asset in _assets.TextsStartingWith("loc_"))
            {
                // Only the _ar half starts a pair, so each table is extended once. For example,
                // loc_x_ar drops its last three characters to give loc_x, then looks up loc_x_en.
                if (!asset.name.EndsWith("_ar", StringComparison.Ordinal)) continue;
                TextAsset englishCounterpart = _assets.Text(asset.name[..^3] + "_en");
                Loc.Extend(asset.text, englishCounterpart != null ? englishCounterpart.text : null);
            }
            Fenverel.LiveContent.ContentCatalogs.Texts();
        }

        private void OnScreenChanged(KkScreen screen)
        {
            // A null screen fails the property pattern, so the world camera is off when there is
            // no screen.
            _worldCamera.enabled = screen is { UsesWorld: true };
            Screen.sleepTimeout = SleepFor(screen);
        }

        /// <summary>
        /// Only a screen with KeepsScreenAwake true keeps the display on; null or false hands sleep
        /// back to the system setting.
        /// </summary>
        public static int SleepFor(KkScreen screen) => screen is { KeepsScreenAwake: true } ? SleepTimeout.NeverSleep : SleepTimeout.SystemSetting;

        private void Update()
        {
            Stage.Refresh();
            Connectivity.Tick();
            SocketIo.PumpAll();
            // The router runs on scaled delta time and the prayer reminder on unscaled time, so a
            // change to Time.timeScale affects screens but not the reminder.
            Router.Tick(Time.deltaTime);
            PrayerReminder.Tick(Time.unscaledTime);

            // Keyboard.current is null on a device with no keyboard. On Android the system back
            // button arrives as the escape key, so this one check covers both.
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                // While the intro plays, escape only skips it; the router is not asked to go back.
                if (IntroVideo.Active) { IntroVideo.Skip(); return; }
                Router.Back();
            }
        }

        /// <summary>Everything that should do something once when the app comes back.
        /// Subscribers make their own checks; there is nothing to forget to call from
        /// each screen.</summary>
        /// <remarks>
        /// Static, on the app class itself: anything that can subscribe can already reach the
        /// app.
        /// </remarks>
        public static event Action Resumed;

        /// <summary>
        /// Runs in both directions. Paused true records the time and clears the announcer; paused
        /// false reports the gap and refreshes. A 45-second absence passes 45 to
        /// SocketIo.ApplicationResumed.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            // Placed ahead of the early return so both pausing and resuming reach it.
            AppUpdate.ApplicationPaused(paused);

            // The friends list's live picture stops while the app is away.
            Fenverel.Social.Hub.FriendsLive.Paused(paused);
            if (paused)
            {
                _pausedAt = DateTime.UtcNow;
                Announcer.Clear();
                return;
            }
            // A resume with no recorded pause sends no gap.
            if (_pausedAt.HasValue)
                SocketIo.ApplicationResumed((float)(DateTime.UtcNow - _pausedAt.Value).TotalSeconds);
            // Cleared so that a second resume with no pause in between reports nothing.
            _pausedAt = null;
            Connectivity.CheckNow();
            KkMotion.ReadSystemSetting();
            Stage?.Refresh(force: true);
            // An exception from a subscriber is logged, not thrown out of the pause callback.
            try { Resumed?.Invoke(); } catch (System.Exception e) { Debug.LogException(e); }
        }
    }
}
