// Stand-in for UnityEngine audio: AudioClip (PCM or silence of the decoded length), AudioSource (plays silence for the clip's length), AudioSettings, AudioRenderer, Microphone.
using System;
using System.IO;
using Unity.Collections;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public sealed class AudioClip : Object
    {
        float[] data;
        int sampleCount;
        public int samples => sampleCount;
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)sampleCount / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, sampleCount = Math.Max(0, lengthSamples), channels = Math.Max(1, channels), frequency = frequency };

        /// <summary>
        /// Reads that run past the stored samples, and every read from a clip that was never given
        /// data, give 0 here; Unity instead wraps a read that runs past the end of the clip around
        /// to its start.
        /// </summary>
        public bool GetData(float[] buffer, int offsetSamples)
        {
            if (buffer == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < buffer.Length; i++)
            {
                int at = start + i;
                buffer[i] = data != null && at < data.Length ? data[at] : 0f;
            }
            return true;
        }

        /// <summary>
        /// Writes that run past the end of the clip are cut off here, whereas Unity wraps them
        /// around to the start of the clip.
        /// </summary>
        public bool SetData(float[] buffer, int offsetSamples)
        {
            if (buffer == null) return false;
            if (data == null) data = new float[sampleCount * channels];
            int start = offsetSamples * channels;
            for (int i = 0; i < buffer.Length && start + i < data.Length; i++) data[start + i] = buffer[i];
            return true;
        }

        /// <summary>Makes a clip from encoded audio: WAV is decoded to PCM; MP3 and Ogg give silence of their true length.</summary>
        public static AudioClip FromEncoded(string name, byte[] bytes, AudioType type)
        {
            if (bytes == null || bytes.Length < 4) return null;
            if (bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F') return FromWav(name, bytes);
            if (bytes[0] == 'O' && bytes[1] == 'g' && bytes[2] == 'g' && bytes[3] == 'S') return FromOgg(name, bytes);
            if (type == AudioType.WAV) return null;
            return FromMpeg(name, bytes);
        }

        static AudioClip FromWav(string name, byte[] b)
        {
            int at = 12, channels = 1, rate = 44100, bits = 16, format = 1;
            while (at + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int len = BitConverter.ToInt32(b, at + 4);
                int body = at + 8;
                if (id == "fmt ") { format = BitConverter.ToInt16(b, body); channels = BitConverter.ToInt16(b, body + 2); rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToInt16(b, body + 14); }
                else if (id == "data")
                {
                    len = Math.Min(len, b.Length - body);
                    int bytesPer = Math.Max(1, bits / 8);
                    int count = len / bytesPer;
                    var pcm = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int p = body + i * bytesPer;
                        pcm[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, p)
                            : bits == 8 ? (b[p] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, p) / 32768f
                            : bits == 24 ? ((b[p] | b[p + 1] << 8 | (sbyte)b[p + 2] << 16) / 8388608f)
                            : BitConverter.ToInt32(b, p) / 2147483648f;
                    }
                    var clip = Create(name, count / Math.Max(1, channels), channels, rate, false);
                    clip.data = pcm;
                    return clip;
                }
                at = body + len + (len & 1);
            }
            return null;
        }

        static AudioClip FromOgg(string name, byte[] b)
        {
            int rate = 0, channels = 1;
            long granule = 0;
            for (int at = 0; at + 27 <= b.Length;)
            {
                if (b[at] != 'O' || b[at + 1] != 'g' || b[at + 2] != 'g' || b[at + 3] != 'S') break;
                long g = BitConverter.ToInt64(b, at + 6);
                int segs = b[at + 26], body = at + 27 + segs, size = 0;
                for (int i = 0; i < segs && at + 27 + i < b.Length; i++) size += b[at + 27 + i];
                if (rate == 0 && body + 16 <= b.Length && b[body] == 1 && b[body + 1] == 'v') { channels = b[body + 11]; rate = BitConverter.ToInt32(b, body + 12); }
                else if (rate == 0 && body + 16 <= b.Length && b[body] == 'O' && b[body + 1] == 'p') { channels = b[body + 9]; rate = 48000; }
                if (g > granule) granule = g;
                at = body + size;
            }
            if (rate <= 0) return null;
            return Create(name, (int)granule, channels, rate, false);
        }

        static readonly int[] mpegRates = { 44100, 48000, 32000 };
        static readonly int[] l3Rates1 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        static readonly int[] l3Rates2 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };

        static AudioClip FromMpeg(string name, byte[] b)
        {
            int at = 0;
            if (b.Length > 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3') at = 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]);
            long samples = 0;
            int rate = 0, channels = 1, frames = 0;
            while (at + 4 <= b.Length)
            {
                if (b[at] != 0xFF || (b[at + 1] & 0xE0) != 0xE0) { at++; continue; }
                int version = (b[at + 1] >> 3) & 3, layer = (b[at + 1] >> 1) & 3, brIndex = b[at + 2] >> 4, srIndex = (b[at + 2] >> 2) & 3, pad = (b[at + 2] >> 1) & 1;
                if (version == 1 || layer != 1 || brIndex == 0 || brIndex == 15 || srIndex == 3) { at++; continue; }
                bool v1 = version == 3;
                int sr = mpegRates[srIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
                int br = (v1 ? l3Rates1 : l3Rates2)[brIndex] * 1000;
                int perFrame = v1 ? 1152 : 576;
                int size = perFrame / 8 * br / sr + pad;
                if (size <= 4) { at++; continue; }
                rate = sr; channels = (b[at + 3] >> 6) == 3 ? 1 : 2;
                samples += perFrame; frames++;
                at += size;
            }
            if (frames == 0) return null;
            return Create(name, (int)samples, channels, rate, false);
        }
    }

    public class AudioSource : Behaviour
    {
        float startedAt, offset;
        bool playing, paused;
        float pausedTime;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }

        /// <summary>
        /// A pitch of 0 counts as 1 here, so time keeps advancing, while in Unity a pitch of 0
        /// holds playback still; a negative pitch also runs forward here.
        /// </summary>
        float Elapsed => (Time.unscaledTime - startedAt) * Mathf.Abs(pitch == 0f ? 1f : pitch);

        public bool isPlaying
        {
            get
            {
                if (!playing || paused || clip == null || !enabled) return false;
                if (loop) return true;
                if (offset + Elapsed >= clip.length) { playing = false; offset = 0f; return false; }
                return true;
            }
        }

        public float time
        {
            get
            {
                if (clip == null) return 0f;
                if (paused) return pausedTime;
                if (!playing) return 0f;
                float t = offset + Elapsed;
                return loop && clip.length > 0f ? Mathf.Repeat(t, clip.length) : Mathf.Min(t, clip.length);
            }
            set
            {
                offset = value;
                startedAt = Time.unscaledTime;
                if (paused) pausedTime = value;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            if (playing && !paused) offset = 0f;
            startedAt = Time.unscaledTime;
            playing = true;
            paused = false;
        }

        public void Stop() { playing = false; paused = false; offset = 0f; }
    }

    public static class AudioSettings
    {
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
        public static int outputSampleRate { get; set; } = 48000;
    }

    public static class AudioRenderer
    {
        static bool running;
        public static bool Start() { running = true; return true; }
        public static bool Stop() { bool was = running; running = false; return was; }

        public static int GetSampleCountForCaptureFrame()
        {
            if (!running) return 0;
            int fps = Time.captureFramerate > 0 ? Time.captureFramerate : 60;
            return AudioSettings.outputSampleRate / fps;
        }

        // The mix is silence, since every source plays silence.
        public static bool Render(NativeArray<float> buffer)
        {
            if (!running) return false;
            for (int i = 0; i < buffer.Length; i++) buffer[i] = 0f;
            return true;
        }
    }

    // The stand-in device has one microphone, and the user grants it unless StubLoop.MicrophoneRefused (Application.HasUserAuthorization).
    public static class Microphone
    {
        /// <summary>
        /// Settable here, starting with one fixed name; in Unity this list is read-only and
        /// reflects the machine's recording devices.
        /// </summary>
        public static string[] devices { get; set; } = { "Stand-in microphone" };
    }
}
