/*
 * Contract for a voice chat session: connect with a URL and token, switch the microphone
 * asynchronously, set each peer's volume and disconnect, while Changed delivers each new snapshot.
 */
using System;
using UnityEngine;

namespace Fenverel.Core.Voice
{
    public interface IVoiceEngine
    {
        event Action<VoiceSnapshot> Changed;

        VoiceSnapshot Current { get; }

        Awaitable Connect(string url, string token);

        Awaitable<bool> SetMicrophone(bool on);

        bool MicWanted { get; }
        MicFailure LastMicFailure { get; }

        void SetPeerVolume(string identity, float volume);

        void Disconnect();
    }
}
