/*
 * Plays one video clip in a full-screen layer on top of the live UI stage, then removes the layer
 * and calls the caller's done callback exactly once. Play adds the component to a host; Begin
 * builds the layer, sizes a render texture to the clip and prepares a VideoPlayer that draws into
 * it. Update runs a phase machine with timeouts, and every exit (clip end, error, stall, tap, app
 * pause, missing clip) goes through Finish, which starts a fade. When the fade completes, Cleanup
 * frees the player, textures and layer and destroys the component.
 */
using Fenverel.Core.UI;
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

namespace Fenverel.App
{
    /// One branded opening video for the whole game — a part of the product, not a splash.
    ///
    /// Presented once, in front of the first live screen. The shell and the stage stay
    /// alive underneath it the whole time, so when the film is gone the product is
    /// exactly where it would have been without it.
    ///
    /// The invariants it keeps:
    /// - never gates play — any failure ends in <see cref="Finish"/>, indistinguishable
    ///   from the movie ending;
    /// - cover on wide screens, aspect-correct letterbox otherwise, with a feathered
    ///   dissolve over the letterbox edges;
    /// - in-place only — one transient element appended to the stage root, kept on top
    ///   of it, and removed when done;
    /// - audio at <see cref="AudioGain"/> of the requested volume, faded out with the picture;
    /// - the player, its render texture and the feather texture are released the moment
    ///   the fade ends.
    ///
    /// The output path is VideoPlayer → RenderTexture → UI Image, over an opaque black backdrop.
    public sealed class IntroVideo : MonoBehaviour
    {
        public const string ClipName = "athr_intro";

        const float PrepareTimeout = 2f;
        const float StallTimeout = 1.5f;   // prepared then no new frame for this long
        /// <summary>
        /// Measured on _t, so it counts from the moment Begin ran, including preparation time.
        /// </summary>
        const float SkipAfter = 0.5f;     // a tap before this is ignored, after it skips
        const float FadeOut = 0.35f;      // quick end so the hub reads immediately
        const float SkipFadeOut = 0.25f;
        const float AudioGain = 0.63f;
        const float CoverMinAspect = 1.6f; // the clip fills the screen only on real phone widths
        const float Feather = 0.12f;

        /// <summary>
        /// The single running intro, reached by Skip and Active; Cleanup and OnDestroy clear it
        /// only when it still points at this instance.
        /// </summary>
        static IntroVideo _current;

        Stage _stage;
        Action _done;

        VisualElement _layer;    // the transient full-viewport element
        Image _picture;          // UI Image sampling the RenderTexture — the display path
        Image _featherTop;       // edge dissolve, so no straight line over the art
        Image _featherBottom;
        Texture2D _featherTexture;

        RenderTexture _target;
        VideoPlayer _player;
        bool _withAudio;
        float _volume;
        bool _revealed;

        Phase _phase;
        /// <summary>
        /// Built from per-frame deltas capped at SkipFadeOut, so a 3 s hitch advances it by only
        /// 0.25 s and cannot by itself trip the stall checks.
        /// </summary>
        float _t;                 // unscaled time since Play
        /// <summary>
        /// -1 never matches a real frame index, so the first frame read in Playing counts as
        /// progress.
        /// </summary>
        long _lastFrame = -1;
        float _prepareStartedAt;  // Time.realtimeSinceStartup when Prepare() was issued
        float _playingSince;      // _t when Play() was issued
        float _lastProgress;      // _t of the last newly decoded frame
        float _clipLength;

        Vector2 _clipSize;

        float _fade;              // 0..1 over the fade-out
        float _fadeDuration;

        /// True while the intro is preparing or playing.
        public static bool Active => _current != null && _current._phase < Phase.Fading;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _current = null; }

        /// <summary>
        /// The declaration order matters: Active tests `&lt; Fading` and Finish tests `&gt;=
        /// Fading`.
        /// </summary>
        enum Phase { Preparing, Playing, Fading, Done }

        public static void Play(GameObject host, Stage stage, VideoClip clip,
            bool sound, float volume, Action done)
        {
            // Each call adds a new component; the static slot then refers only to the newest one.
            var intro = host.AddComponent<IntroVideo>();
            _current = intro;
            intro.Begin(stage, clip, sound, volume, done);
        }

        /// Skips the rest of the film.
        public static void Skip()
        {
            if (_current != null) _current.Finish(true);
        }

        void Begin(Stage stage, VideoClip clip, bool sound, float volume, Action done)
        {
            _stage = stage;
            _done = done;

            // The layer is built and laid out before the clip check, so even without a clip the
            // black layer appears and fades out like a finished film.
            BuildLayer();
            _stage.Resized += Layout;
            // _clipSize is still zero here, so Layout uses its fallback shape of 1266×586.
            Layout();

            if (clip == null)
            {
                Debug.LogWarning("[Intro] clip athr_intro is not in the asset registry");
                Finish(false);
                return;
            }

            // The clip's pixel size, straight off the asset.
            _clipLength = (float) clip.length;
            _clipSize = new Vector2(clip.width, clip.height);
            Layout(); // re-fit now that the true size is known

            _target = new RenderTexture((int) clip.width, (int) clip.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "IntroVideo",
            };
            _target.Create();

            // Painted, never transparent: until the first real frame lands the texture
            // reads back as opaque black, so no part of the shell shows through.
            var previous = RenderTexture.active;
            RenderTexture.active = _target;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;

            _picture.image = _target;         // the UI Image is the display handoff
            _picture.style.opacity = 0f;       // held invisible until the first decoded frame

            var go = new GameObject("Intro Video");
            go.transform.SetParent(transform, false);
            _player = go.AddComponent<VideoPlayer>();
            _player.playOnAwake = false;
            _player.isLooping = false;
            _player.source = VideoSource.VideoClip;
            _player.clip = clip;
            _player.renderMode = VideoRenderMode.RenderTexture;
            _player.targetTexture = _target;
            // The texture has the clip's own pixel size, so Stretch fills it without distortion;
            // aspect fitting is done by Layout on the UI Image.
            _player.aspectRatio = VideoAspectRatio.Stretch;
            _player.waitForFirstFrame = true;
            _player.skipOnDrop = true;
            _player.timeUpdateMode = VideoTimeUpdateMode.GameTime;
            _player.sendFrameReadyEvents = true;

            // Sound is used only when it was requested, the volume is above zero and the clip has
            // an audio track. Example: volume 1.5 clamps to 1 and plays at 0.63; volume 0.5 plays
            // at 0.315.
            _withAudio = sound && volume > 0f && clip.audioTrackCount > 0;
            if (_withAudio)
            {
                _volume = Mathf.Clamp01(volume) * AudioGain;
                _player.audioOutputMode = VideoAudioOutputMode.Direct;
                _player.controlledAudioTrackCount = 1;
                _player.EnableAudioTrack(0, true);
                _player.SetDirectAudioMute(0, false);
                _player.SetDirectAudioVolume(0, _volume);
            }
            else _player.audioOutputMode = VideoAudioOutputMode.None;

            // Handlers are attached before Prepare so no callback from preparation is missed.
            _player.errorReceived += OnError;
            _player.prepareCompleted += OnPrepared;
            _player.loopPointReached += OnEnded;
            _player.frameReady += OnFrameReady;

            _phase = Phase.Preparing;
            // The prepare timeout uses real time rather than the capped _t, so it fires after an
            // actual 2 s.
            _prepareStartedAt = Time.realtimeSinceStartup;
            _player.Prepare();
        }

        // ---------------- UI layout ----------------

        void BuildLayer()
        {
            // Position picking lets the layer take taps, and it covers the stage, so the shell
            // underneath gets no input while the film runs.
            _layer = new VisualElement
            {
                name = "intro",
                pickingMode = PickingMode.Position,
            };
            _layer.style.position = Position.Absolute;
            _layer.style.left = 0; _layer.style.top = 0;
            _layer.style.right = 0; _layer.style.bottom = 0;
            _layer.style.backgroundColor = Color.black;
            _layer.style.overflow = Overflow.Hidden;
            _layer.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Taps inside the first SkipAfter seconds do nothing; a later tap ends the film as
                // skipped, which uses the shorter fade.
                if (_t >= SkipAfter) Finish(true);
            });

            _picture = NewImage("picture");
            _layer.Add(_picture);

            // Feathered top/bottom edges, fading the picture into the black backdrop.
            _featherTexture = new Texture2D(1, 32, TextureFormat.RGBA32, false, false)
            {
                name = "IntroFeather",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            // A 1×32 alpha ramp from 0 in row 0 to 1 in row 31, smoothed at both ends; stretched
            // over a band, it gives a black edge that dissolves into the picture.
            for (int i = 0; i < 32; i++)
            {
                float a = Mathf.SmoothStep(0, 1, i / 31f);
                _featherTexture.SetPixel(0, i, new Color(0, 0, 0, a));
            }
            // Passing true frees the CPU-side copy once the pixels are uploaded, because the
            // texture is never edited again.
            _featherTexture.Apply(false, true);

            _featherTop = NewImage("feather-top");
            _featherTop.image = _featherTexture;

            _featherBottom = NewImage("feather-bottom");
            _featherBottom.image = _featherTexture;
            // A vertical mirror, so the same ramp darkens the bottom edge.
            _featherBottom.style.scale = new Scale(new Vector3(1, -1, 1));

            _layer.Add(_featherTop);
            _layer.Add(_featherBottom);

            _stage.Root.Add(_layer); // appended last: paints above the live shell
        }

        static Image NewImage(string name)
        {
            // Picking is ignored so taps pass through the images to the layer's handler.
            var image = new Image { name = name, pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.StretchToFill };
            image.style.position = Position.Absolute;
            return image;
        }

        /// Fits the clip's real pixel shape to the viewport: cover on screens at least
        /// as wide as <see cref="CoverMinAspect"/>, contain (letterboxed) otherwise.
        void Layout()
        {
            // Returns early once Cleanup has cleared _layer, and while the panel has no size yet.
            if (_layer == null) return;
            Vector2 sz = _stage.PanelSize;
            if (sz.x <= 0f || sz.y <= 0f) return;

            float cw = _clipSize.x > 0f ? _clipSize.x : 1266f;
            float ch = _clipSize.y > 0f ? _clipSize.y : 586f;
            // Width is judged from the device screen rather than the panel; a zero screen height
            // counts as wide.
            bool wide = Screen.height <= 0 || Screen.width / (float) Screen.height >= CoverMinAspect;
            float contain = Mathf.Min(sz.x / cw, sz.y / ch);
            float cover = Mathf.Max(sz.x / cw, sz.y / ch);
            // Example, wide screen, panel 1000×500 and clip 1266×586: cover picks max(0.790,
            // 0.853) = 0.853, giving 1080×500 at left −40, and the layer's hidden overflow crops
            // 40 px per side.
            float s = wide ? cover : contain;
            float w = cw * s, h = ch * s;
            float left = (sz.x - w) / 2f;
            // Example, 4:3 screen, panel 1024×768: contain picks min(0.809, 1.311), giving
            // 1024×474 at top 147, so feather bands of 474 × 0.12 ≈ 57 px appear.
            float top = (sz.y - h) / 2f;

            Place(_picture, left, top, w, h);

            // A dissolve over the picture's top and bottom edges, only when it is
            // letterboxed, so the movie is never dimmed in the middle.
            float feather = h * Feather;
            // Bars thinner than half a pixel count as no letterbox, so no band is drawn on a
            // picture that already fills the height.
            bool featherVisible = !wide && top > 0.5f;
            _featherTop.style.display = featherVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _featherBottom.style.display = featherVisible ? DisplayStyle.Flex : DisplayStyle.None;
            // Both bands are made one pixel taller and pushed one pixel past the picture edge so
            // no sliver of picture shows beyond the dissolve.
            Place(_featherTop, left, top - 1f, w, feather + 1f);
            _featherBottom.style.top = top + h - feather;
            _featherBottom.style.left = left;
            _featherBottom.style.width = w;
            _featherBottom.style.height = feather + 1f;
        }

        static void Place(VisualElement e, float x, float y, float w, float h)
        {
            e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
        }

        void OnPrepared(VideoPlayer player)
        {
            // A prepareCompleted that arrives after Finish or a timeout is ignored, so a dismissed
            // film never starts playing.
            if (_phase != Phase.Preparing) return;
            _phase = Phase.Playing;
            Debug.Log("[Intro] prepared in " + (Time.realtimeSinceStartup - _prepareStartedAt).ToString("0.00") + " s");
            _playingSince = _t;
            // Both stall clocks start at the moment Play is issued, so decoding gets StallTimeout
            // to deliver its first frame.
            _lastProgress = _t;
            player.Play();
        }

        void OnFrameReady(VideoPlayer player, long frame)
        {
            if (_revealed) return;
            _revealed = true;
            // Only the first frame is needed to reveal the picture, so further per-frame events
            // are switched off.
            player.sendFrameReadyEvents = false;
            if (_picture != null) _picture.style.opacity = 1f; // plate behind it already holds black
        }

        void OnEnded(VideoPlayer player)
        {
            Finish(false);
        }

        void OnError(VideoPlayer _, string message)
        {
            Debug.LogWarning("[Intro] video error: " + message);
            Finish(false);
        }

        // ---------------- frame loop ----------------

        void Update()
        {
            // The cap also bounds how far a single frame moves the fade.
            float dt = Mathf.Min(Time.unscaledDeltaTime, SkipFadeOut);
            _t += dt;

            // The intro must own the top of the UI tree: anything appended after it
            // would draw over the picture.
            if (_layer != null && _layer.parent != null && _layer.parent.IndexOf(_layer) != _layer.parent.childCount - 1)
                _layer.BringToFront();

            switch (_phase)
            {
                case Phase.Preparing:
                    if (Time.realtimeSinceStartup - _prepareStartedAt >= PrepareTimeout)
                    {
                        Debug.LogWarning("[Intro] not prepared within " + PrepareTimeout + " s, skipped");
                        Finish(false);
                    }
                    break;

                case Phase.Playing:
                    long frame = _player != null ? _player.frame : -1;
                    if (frame != _lastFrame) { _lastFrame = frame; _lastProgress = _t; }

                    // Both stall conditions bound a genuinely frozen decode or clock.
                    if (_t - _lastProgress > StallTimeout || _t - _playingSince > _clipLength + StallTimeout)
                    {
                        Debug.LogWarning("[Intro] playback stalled at frame " + frame + ", skipped");
                        Finish(false);
                        break;
                    }
                    break;

                case Phase.Fading:
                    _fade += dt;
                    float u = _fadeDuration > 0f ? Mathf.Clamp01(_fade / _fadeDuration) : 1f;
                    // Example: halfway through the fade, u = 0.5 gives eased = 0.75, so the layer
                    // is at opacity 0.25 and the audio at a quarter of _volume.
                    float eased = 1f - (1f - u) * (1f - u); // ease-out: the hold settles first, then drops
                    _layer.style.opacity = 1f - eased;
                    if (_withAudio && _player != null)
                        _player.SetDirectAudioVolume(0, _volume * (1f - eased));
                    // Cleanup runs only after the fade fully reaches zero, so the layer never
                    // vanishes in one jump.
                    if (u >= 1f) Cleanup();
                    break;
            }
        }

        /// <summary>
        /// Sending the app to the background ends the film as a normal finish, so it is not resumed
        /// on return.
        /// </summary>
        void OnApplicationPause(bool paused) { if (paused) Finish(false); }

        // ---------------- completion / cleanup ----------------

        void Finish(bool skipped)
        {
            // Only the first call counts; later triggers such as a tap during the fade or the clip
            // ending are ignored.
            if (_phase >= Phase.Fading) return;
            _phase = Phase.Fading;
            _fade = 0f;
            // When KkMotion.Reduced is set, the fade lasts Feather seconds (0.12) whether or not
            // the film was skipped.
            _fadeDuration = KkMotion.Reduced ? Feather : (skipped ? SkipFadeOut : FadeOut);

            // The layer is dissolving away: it must no longer catch taps.
            if (_layer != null) _layer.pickingMode = PickingMode.Ignore;

            var done = _done;
            _done = null;
            // done runs as the fade starts, not when it ends, so the caller moves on while the
            // picture dissolves; a throwing callback is logged and the fade and Cleanup still go
            // ahead.
            try { done?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        void Cleanup()
        {
            _phase = Phase.Done;
            // Another intro may have been started in the meantime, and that one keeps its slot.
            if (_current == this) _current = null;
            if (_stage != null) _stage.Resized -= Layout;

            if (_layer != null) _layer.RemoveFromHierarchy();
            _layer = null;

            // Handlers are detached before Stop so the stop cannot call back into Finish or
            // OnEnded.
            if (_player != null)
            {
                _player.errorReceived -= OnError;
                _player.prepareCompleted -= OnPrepared;
                _player.loopPointReached -= OnEnded;
                _player.frameReady -= OnFrameReady;
                _player.Stop();
                Destroy(_player.gameObject);
                _player = null;
            }
            if (_target != null)
            {
                _target.Release();
                Destroy(_target);
                _target = null;
            }
            if (_featherTexture != null)
            {
                Destroy(_featherTexture);
                _featherTexture = null;
            }
            // Destroying the component last triggers OnDestroy, which finds the phase at Done and
            // does nothing more to _stage.
            Destroy(this);
        }

        void OnDestroy()
        {
            if (_current == this) _current = null;
            // Covers a component destroyed from outside before Cleanup ran, so the stage does not
            // keep calling Layout on it.
            if (_phase != Phase.Done && _stage != null) _stage.Resized -= Layout;
        }
    }
}
