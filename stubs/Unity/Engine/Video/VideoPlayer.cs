// Stand-in for UnityEngine.Video: a VideoPlayer that "plays" its clip for the clip's length on player time and then raises loopPointReached.
using System;

namespace UnityEngine.Video
{
    /// <summary>
    /// Imitates Unity's video player without decoding anything. Prepare and Play hook Step onto
    /// StubLoop.EngineUpdate. The first update after Prepare marks the player prepared and, if it
    /// is playing, starts it at frame 0. Later updates advance time by the chosen delta times
    /// playbackSpeed, raise frameReady on frame changes, and raise loopPointReached at the clip's
    /// length, where playback wraps or stops.
    /// </summary>
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }
    public enum VideoTimeUpdateMode { DSPTime, GameTime, UnscaledGameTime }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoClip : Object
    {
        public VideoClip() { }
        public VideoClip(string name, double length, uint width, uint height, double frameRate)
        {
            this.name = name; this.length = length; this.width = width; this.height = height; this.frameRate = frameRate;
        }
        public double length { get; }
        public uint width { get; }
        public uint height { get; }
        public double frameRate { get; } = 30;
        public ushort audioTrackCount { get; set; } = 1;
        public ulong frameCount => (ulong)Math.Round(length * frameRate);
        public string originalPath { get; set; }
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler started;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public VideoTimeUpdateMode timeUpdateMode { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public ushort controlledAudioTrackCount { get; set; }
        public float playbackSpeed { get; set; } = 1f;

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public double time { get; set; }
        public long frame { get; private set; } = -1;
        public double length => clip?.length ?? 0;
        public ulong frameCount => clip?.frameCount ?? 0;
        public double frameRate => clip?.frameRate ?? 0;

        readonly float[] volumes = new float[8];
        readonly bool[] mutes = new bool[8];
        bool preparing, hooked;

        /// <summary>
        /// Does nothing in this stub, whereas Unity's EnableAudioTrack turns the given track's
        /// output on or off.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { if (trackIndex < mutes.Length) mutes[trackIndex] = mute; }
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { if (trackIndex < volumes.Length) volumes[trackIndex] = volume; }
        public float GetDirectAudioVolume(ushort trackIndex) => trackIndex < volumes.Length ? volumes[trackIndex] : 0f;
        public bool GetDirectAudioMute(ushort trackIndex) => trackIndex < mutes.Length && mutes[trackIndex];

        public void Prepare()
        {
            if (isPrepared || preparing) return;
            preparing = true;
            Hook();
        }

        public void Play()
        {
            if (!isPrepared) Prepare();
            isPlaying = true;
            isPaused = false;
            Hook();
        }

        public void Pause() { if (isPlaying) { isPlaying = false; isPaused = true; } }

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
            isPrepared = false;
            preparing = false;
            time = 0;
            frame = -1;
            Unhook();
        }

        void Hook() { if (!hooked) { hooked = true; StubLoop.EngineUpdate += Step; } }
        void Unhook() { if (hooked) { hooked = false; StubLoop.EngineUpdate -= Step; } }

        internal override void OnDestroyInternal()
        {
            Unhook();
            base.OnDestroyInternal();
        }

        float Delta => timeUpdateMode == VideoTimeUpdateMode.GameTime ? Time.deltaTime : Time.unscaledDeltaTime;

        void Step()
        {
            if (!this || !enabled || !gameObject.activeInHierarchy) return;
            if (preparing)
            {
                preparing = false;
                // A Url source passes preparation here without loading anything, and its length
                // comes only from clip, whereas Unity loads the video from url.
                if (source == VideoSource.VideoClip && clip == null) { errorReceived?.Invoke(this, "No video clip to prepare"); Unhook(); return; }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (!isPlaying) return;
            }
            if (!isPlaying || !isPrepared) return;
            if (frame < 0) { frame = 0; started?.Invoke(this); if (sendFrameReadyEvents) frameReady?.Invoke(this, frame); return; }
            time += Delta * playbackSpeed;
            long f = (long)(time * frameRate);
            if (f != frame)
            {
                frame = f;
                if (sendFrameReadyEvents) frameReady?.Invoke(this, frame);
            }
            if (time >= length)
            {
                if (isLooping) { time -= length; frame = (long)(time * frameRate); }
                else { time = length; isPlaying = false; Unhook(); }
                loopPointReached?.Invoke(this);
            }
        }
    }
}
