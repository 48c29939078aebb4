// Stand-in for the LiveKit Unity SDK's audio sources and streams: the microphone source captures
// nothing and a stream plays nothing into its AudioSource.
using System;
using UnityEngine;

namespace LiveKit
{
    public sealed class AudioProcessingOptions
    {
        public bool EchoCancellation;
        public bool NoiseSuppression;
        public bool AutoGainControl;
    }

    public abstract class RtcAudioSource : IDisposable
    {
        public void Start() { }
        public void Stop() { }
        public void Dispose() { }
    }

    public sealed class MicrophoneSource : RtcAudioSource
    {
        public MicrophoneSource(string device, GameObject host, AudioProcessingOptions options) { }
    }

    public sealed class AudioStream : IDisposable
    {
        public AudioStream(RemoteAudioTrack track, AudioSource source) { }

        public void Dispose() { }
    }
}
