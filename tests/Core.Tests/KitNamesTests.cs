/*
 * Builds an AppAssets from only the fonts or clips a fact supplies, then checks that KkFonts maps
 * each face to its own file and that Feedback starts the right clips.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using Xunit;

namespace Fenverel.CoreTests;

/// The kit's font faces and sound cues, looked up by name in AppAssets (docs/ui-kit-names.md).
public class KitNamesTests
{
    /// <summary>
    /// Every other asset list is empty, so each fact controls exactly which fonts or clips exist.
    /// </summary>
    static AppAssets Assets(Font[] fonts, AudioClip[] clips)
    {
        var assets = ScriptableObject.CreateInstance<AppAssets>();
        assets.Set(fonts, Array.Empty<Texture2D>(), Array.Empty<Sprite>(), clips, Array.Empty<TextAsset>());
        return assets;
    }

    [Fact]
    public void EveryFaceGetsItsOwnFontAndAMissingFileStaysEmpty()
    {
        KkFonts.Load(Assets(new[] { new Font("Vazirmatn-700"), new Font("Vazirmatn-600"), new Font("JetBrainsMono-400") },
            Array.Empty<AudioClip>()));
        Assert.Equal("Vazirmatn-700", KkFonts.Raw(KkFont.BodyBold).name);
        Assert.Equal("Vazirmatn-600", KkFonts.Raw(KkFont.BodySemiBold).name);
        Assert.Equal("JetBrainsMono-400", KkFonts.Raw(KkFont.Mono).name);
        // No MontBold file was supplied, so that face stays null instead of borrowing another
        // loaded font.
        Assert.Null(KkFonts.Raw(KkFont.MontBold));
    }

    [Fact]
    public void ACueStartsItsClipAndAFeltOnlyCueStartsNone()
    {
        var started = new List<string>();
        Feedback.Init(new GameObject("feedback"), Assets(Array.Empty<Font>(),
            new[] { AudioClip.Create("mic_granted", 4410, 1, 44100, false), AudioClip.Create("ui_tap", 4410, 1, 44100, false) }));
        // Started reports each clip as it begins, so the fact can see playback without hearing any
        // audio.
        Feedback.Started = (name, volume, pitch) => started.Add(name);
        Cue.MicGranted.Play();
        // InvalidInput starts no clip even though ui_tap is loaded, so mic_granted is the only
        // name recorded.
        Feedback.Play(Cue.InvalidInput);
        Assert.Equal(new[] { "mic_granted" }, started);
    }
}
