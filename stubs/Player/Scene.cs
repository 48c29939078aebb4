// Stand-in for the Unity scene file: builds the scene's GameObjects in code, as the player would load them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Fenverel.App;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.MusicRoom;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

namespace Fenverel.Player
{
    public static class Scene
    {
        // The bundle's fonts, by the names KkFonts.Load asks for; no font file ships, so each is a placeholder.
        const string Fonts =
            "Vazirmatn-300 Vazirmatn-400 Vazirmatn-500 Vazirmatn-600 Vazirmatn-700 Vazirmatn-800 Vazirmatn-900 " +
            "Zain-Bold Zain-ExtraBold Zain-Black Inter-500 Inter-700 Inter-800 Cairo-600 Cairo-700 " +
            "JetBrainsMono-400 JetBrainsMono-700 Amiri-400 Schluber-400 Rajdhani-400 Rajdhani-500 Rajdhani-600 Rajdhani-700 " +
            "Nunito-400 Nunito-600 Nunito-700 NunitoSans-400 Hebrew-400 Hebrew-500 Hebrew-700 Hebrew-800 Hebrew-900 " +
            "Noto-400 Noto-700 Noto-800 Noto-900 SC-400 SC-500 SC-700 Exo-400 Exo-700 " +
            "PushPlay-300 PushPlay-400 PushPlay-500 PushPlay-700 Mustica-400 Mustica-600 Mustica-700 Mustica-900 " +
            "Quicksand-700 Kufam-400 Kufam-600 Kufam-700 Serif-400 Serif-700 Serif-800 Serif-900 Rounded-400 Rounded-700 " +
            "Bubble-400 Bubble-700 Comic-400 Mane-400 Neue-400 Rozha-400 Fredoka-400 Norse-400 Urbanist-900 Mont-700";

        // The images the first screens (splash, onboarding, login, profile setup, home) ask for; no art ships, so each is blank.
        const string Images =
            "logo logo_glint login_bg intro_a intro_b intro_c home_bint home_fenverel brand_apple_white brand_google " +
            "icon_mail icon_mic icon_phone icon_sparkle bell gift gem gold lock check_white close crown info palette shield store trophy " +
            "prayer_mosque daily_gems hm_book hm_bubble hm_chevron hm_home hm_mic hm_people hm_person hm_plus hm_smile " +
            "social_facebook social_x p_free_01 p_free_02 p_free_03 p_free_04 p_free_05 p_free_06 p_free_07 p_free_08 p_free_09 " +
            "back back_pattern calendar cards chat check check_large clock copy envelope eye fire forward fr_glowstar gfx_heart " +
            "gfx_rays gfx_ring gfx_spark hand heart link logout majlis majlis_streak medal menu mic mic_off package people play " +
            "plus plus_dim search settings setup_chip setup_felt sort sparkle star supporter trash user vip_crown vip_laurel " +
            "vip_rays vip_waves vip_word volume wifi_off";

        /// <summary>Builds the scene: one GameObject with the world camera, the UI document and the app, whose
        /// serialized fields are filled before its Awake runs, as the serializer does on load.</summary>
        public static void Build()
        {
            Application.version = FenverelVersion.Version;
            // A landscape phone: twice the design frame of 844x390.
            Screen.width = 1688;
            Screen.height = 780;

            var root = new GameObject("App");
            root.SetActive(false);
            var camera = root.AddComponent<Camera>();
            var document = root.AddComponent<UIDocument>();
            var panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            document.panelSettings = panelSettings;
            var app = root.AddComponent<FenverelApp>();
            Serialize(app, "_assets", LoadAssets());
            Serialize(app, "_panelSettings", panelSettings);
            Serialize(app, "_document", document);
            Serialize(app, "_worldCamera", camera);
            root.SetActive(true);
        }

        static void Serialize(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>The asset registry: the text catalogues that ship with the game (copied next to the player
        /// under Fenverel/Text), and blank placeholders for the fonts, images, sounds and intro video that do not.</summary>
        static AppAssets LoadAssets()
        {
            var texts = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Fenverel", "Text"), "*.json")
                .Select(path => new TextAsset(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path)))
                .ToArray();
            var fonts = Fonts.Split(' ').Select(name => new Font(name)).ToArray();
            var textures = Images.Split(' ').Select(name => new Texture2D(64, 64) { name = name }).ToArray();
            var sprites = textures.Select(t => Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f))).ToArray();

            var clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
            // Every clip the feedback cue table names, a short silent sound each.
            var table = typeof(Feedback).Assembly.GetType("Fenverel.Core.Audio.CueTable", true).GetMethod("For", BindingFlags.Static | BindingFlags.NonPublic);
            foreach (Cue cue in Enum.GetValues(typeof(Cue)))
            {
                var spec = table.Invoke(null, new object[] { cue });
                foreach (var field in new[] { "Clips", "Layer" })
                    foreach (var name in (string[])spec.GetType().GetField(field).GetValue(spec) ?? Array.Empty<string>())
                        if (!clips.ContainsKey(name)) clips[name] = Silence(name, 0.4f);
            }
            // The bundled music library, each track silent for its own length.
            foreach (var track in RoomMusic.Bundled) clips[track.Clip] = Silence(track.Clip, track.Seconds);

            var assets = ScriptableObject.CreateInstance<AppAssets>();
            assets.name = "AppAssets";
            assets.Set(fonts, textures, sprites, clips.Values.ToArray(), texts);
            assets.SetVideos(new[] { new VideoClip("pelrira_intro", 3.0, 1266, 586, 30) });
            return assets;
        }

        static AudioClip Silence(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 2, 44100, false);
    }
}
