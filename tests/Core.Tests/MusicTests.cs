// The music's crossfade on player time, through Music as the app starts it.
using System;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using UnityEngine;
using Xunit;

namespace Fenverel.CoreTests;

public class MusicTests
{
    [Fact]
    public void TrackPlayedAgainWhileItFadesOutKeepsPlaying()
    {
        // Each clip is 44100 × 60 samples at 44100 Hz, or sixty seconds, so neither track ends on
        // its own during the run.
        var clips = new[] { AudioClip.Create("music_a", 44100 * 60, 1, 44100, false), AudioClip.Create("music_b", 44100 * 60, 1, 44100, false) };
        var assets = ScriptableObject.CreateInstance<AppAssets>();
        assets.Set(new Font[0], new Texture2D[0], new Sprite[0], clips, new TextAsset[0]);
        var host = new GameObject("music");
        Music.Init(host, assets);

        Music.Play("music_a");
        for (int i = 0; i < 30; i++) StubLoop.RunFrame();
        // After 30 frames music_a is playing, and the switch to music_b starts fading it out.
        Music.Play("music_b");
        for (int i = 0; i < 6; i++) StubLoop.RunFrame();
        // Six frames later music_a is requested again, while it is still fading out.
        Music.Play("music_a");
        for (int i = 0; i < 150; i++) StubLoop.RunFrame();

        // Finds the AudioSource on the host that holds music_a. It must still be playing at a
        // volume above zero after 150 frames.
        var a = Array.Find(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.gameObject == host && s.clip == clips[0]);
        Assert.True(a.isPlaying);
        Assert.True(a.volume > 0f);
    }
}
