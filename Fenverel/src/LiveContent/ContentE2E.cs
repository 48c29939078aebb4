/*
 * Runs one stage of a check on the content service, chosen by a JSON spec and command-line
 * arguments, and records each assertion as a PASS or FAIL line in a shared buffer and in the Unity
 * log. StartIfRequested gates on a debug build and the spec argument. Run then loads the spec into
 * static state, dispatches on its "phase" field and awaits that phase. Afterwards it appends a
 * totals line, writes the buffer to the output path and quits with 0 or 1. Each phase waits for
 * the expected revision, then compares served assets, text overrides, flags, catalogs and
 * downloaded files against the spec and the bundled data. The counters and buffer are static and
 * never reset, so one run per process is assumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.App;
using Fenverel.Core.Content;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Settings;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using Fenverel.Table;
using Fenverel.Shell.Data;
using Fenverel.Shell.Home;
using Fenverel.Social.Emotes;
using Fenverel.Social.TableSocial;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.LiveContent
{
    /// <summary>
    /// Live checks of the content service.
    /// <c>-kk-content-e2e &lt;path&gt;</c> names a JSON spec: that phase's checks, a line
    /// into <c>-kk-content-e2e-out</c> and the exit code. Phases chain over real restarts:
    /// A the swap and the rejected files; B the kept manifest after a restart and a failed
    /// check; C the removal left and the flag back.
    /// Every value is asked after the fact — served vs bundled textures and clips, the
    /// override, the rule book, a table's rules, the emote, quick-phrase and avatar catalogs
    /// from the overlay against the engine's built ones and the flag reaching the card it gates.
    /// Debug builds only, no-op without the argument.
    /// </summary>
    public static class ContentE2E
    {
        /// <summary>
        /// Holds every report line; it is written to disk only at the end of Run, so the output
        /// file gets nothing if the process dies before then.
        /// </summary>
        static readonly StringBuilder Out = new StringBuilder();
        /// <summary>
        /// Only Check changes these; _fail alone decides the exit code.
        /// </summary>
        static int _pass, _fail;
        /// <summary>
        /// Set once at the start of Run; Part and the phases read their expectations from it.
        /// </summary>
        static Dictionary<string, object> _spec;
        /// <summary>
        /// From -kk-content-root; FilePath and the directory checks combine it with "files". If the
        /// argument is absent it stays null, Path.Combine throws, and Run's catch records that as a
        /// failure.
        /// </summary>
        static string _root;

        /// <summary>Value of a <c>-kk-*</c> argument, null if absent.</summary>
        public static string Arg(string name)
        {
            var a = Environment.GetCommandLineArgs();
            var i = Array.IndexOf(a, name);
            // Returns the token after the first occurrence of name. A name that is missing, or is
            // the last argument (i + 1 equals Length), yields null.
            return (i < 0 || i + 1 >= a.Length) ? null : a[i + 1];
        }

        /// <summary>Debug only, off by default; reads its spec, runs its phase, prints the verdict and quits.</summary>
        public static void StartIfRequested()
        {
            // Release builds return here, so the argument alone cannot start a run.
            if (!Debug.isDebugBuild) return;
            var spec = Arg("-kk-content-e2e");
            if (string.IsNullOrEmpty(spec)) return;
            // The default output name is relative, so it resolves against the process's working
            // directory.
            Run(spec, Arg("-kk-content-e2e-out") ?? "content_e2e.txt");
        }

        /// <summary>
        /// Records one assertion by counting it, appending "PASS name — detail" or "FAIL name —
        /// detail" to the buffer and mirroring it to the log; a null or empty detail drops the
        /// dash.
        /// </summary>
        static void Check(string name, bool ok, string detail = null)
        {
            if (ok) _pass++; else _fail++;
            Out.Append(ok ? "PASS " : "FAIL ").Append(name);
            if (!string.IsNullOrEmpty(detail)) Out.Append(" — ").Append(detail);
            Out.Append('\n');
            Debug.Log("[ContentE2E] " + (ok ? "PASS " : "FAIL ") + name
                + (string.IsNullOrEmpty(detail) ? "" : " — " + detail));
        }

        // ----------------------------------------------------------------- driver

        static async void Run(string specPath, string outPath)
        {
            // Run is async void, so nothing outside can observe its failures; this try turns any
            // exception from the awaited phases into a recorded failure. StartIfRequested returns
            // to its caller at the first await.
            try
            {
                // A missing or unreadable spec file throws into the catch below, and the report is
                // still written with that single failure.
                _spec = JsonRead.Obj(Fenverel.Core.Json.Json.Parse(File.ReadAllText(specPath)));
                _root = Arg("-kk-content-root");
                var phase = JsonRead.Str(_spec, "phase");
                // The first report line names the phase and the host taken from
                // RemoteContent.BaseUrl.
                Out.Append("phase ").Append(phase).Append(" · host ")
                    .Append(RemoteContent.BaseUrl).Append('\n');
                switch (phase)
                {
                    case "real": await Real(); break;
                    case "A": await PhaseA(); break;
                    case "B": await PhaseB(); break;
                    case "C": await PhaseC(); break;
                    // A missing or unknown phase counts as a failure with the value as detail, so
                    // the exit code becomes 1.
                    default: Check("phase known", false, phase); break;
                }
            }
            catch (Exception ex)
            {
                // Keeps the type, message and stack trace in the report; the totals, the file
                // write and the quit below still run.
                Check("no exception", false, ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
            }
            Out.Append("DONE pass=").Append(_pass).Append(" fail=").Append(_fail).Append('\n');
            File.WriteAllText(outPath, Out.ToString());
            // Exit status is 0 only when no check failed.
            Application.Quit(_fail == 0 ? 0 : 1);
        }

        /// <summary>
        /// Polls done once per frame until it holds or the real-time deadline passes; a condition
        /// already true returns without waiting a frame. For example, seconds 40 at realtime 10
        /// sets the deadline to 50. realtimeSinceStartup is used so that paused or scaled game time
        /// does not stretch the wait.
        /// </summary>
        static async Awaitable<bool> Until(Func<bool> done, float seconds)
        {
            var end = Time.realtimeSinceStartup + seconds;
            while (!done())
            {
                if (Time.realtimeSinceStartup > end) return false;
                await Awaitable.NextFrameAsync();
            }
            return true;
        }
        /// <summary>
        /// Waits at least s seconds of real time, one frame at a time; an s of zero or less returns
        /// at once.
        /// </summary>
        static async Awaitable Seconds(float s)
        {
            var end = Time.realtimeSinceStartup + s;
            while (Time.realtimeSinceStartup < end) await Awaitable.NextFrameAsync();
        }
        /// <summary>
        /// Success needs the revision to match and no check still running, so a half-finished swap
        /// does not pass. The detail records the state seen at the moment of the timeout or
        /// success.
        /// </summary>
        static async Awaitable<bool> RevArrives(string rev, float seconds)
        {
            var got = await Until(() => RemoteContent.Rev == rev && !RemoteContent.Checking, seconds);
            Check("rev " + rev + " swapped in", got,
                "rev now '" + RemoteContent.Rev + "', checking " + RemoteContent.Checking);
            return got;
        }

        static AppAssets Assets => FenverelApp.Instance.Assets;
        /// <summary>
        /// Returns the named sub-object of the spec; the phases keep their expected values there.
        /// </summary>
        static Dictionary<string, object> Part(string name) => JsonRead.Obj(_spec, name);
        /// <summary>
        /// Downloaded content lives under &lt;root&gt;/files.
        /// </summary>
        static string FilePath(string fileName) => Path.Combine(_root, "files", fileName);

        /// <summary>Served != null, is not the bundled object, matches the manifest by length.</summary>
        static void ServerSound(Dictionary<string, object> s, string label)
        {
            // The served clip must exist, be a different object from the bundled one and carry the
            // key as its name. Its length must also be within 0.02 s of the spec's "seconds",
            // which defaults to 0: an expected 1.500 passes 1.515 and fails 1.530.
            string key = JsonRead.Str(s, "key");
            var c = Assets.Clip(key);
            var b = Assets.BundledClip(key);
            Check(label + ": AppAssets.Clip(" + key + ") is the server's clip",
                c != null && c != b && c.name == key, c == null ? "null" : "length " + c.length.ToString("0.000")
                    + " s, bundled " + (b != null ? b.length.ToString("0.000") : "none"));
            float expected = (float)JsonRead.Num(s, "seconds", 0);
            Check(label + ": its length is the served file's", c != null && Mathf.Abs(c.length - expected) < 0.02f,
                c == null ? "null" : c.length.ToString("0.000") + " vs " + expected.ToString("0.000"));
        }
        static void ServerImage(Dictionary<string, object> s, string label)
        {
            // Passes only when the texture is not the bundled object and its width and height
            // equal the spec's "w" and "h"; both default to 0 when missing.
            string key = JsonRead.Str(s, "key");
            var t = Assets.Texture(key);
            var b = Assets.BundledTexture(key);
            int w = JsonRead.Int(s, "w", 0), h = JsonRead.Int(s, "h", 0);
            Check(label + ": AppAssets.Texture(" + key + ") is the server's image",
                t != null && t != b && t.width == w && t.height == h,
                t == null ? "null" : t.width + "×" + t.height + (b != null ? ", bundled " + b.width + "×" + b.height : ", no bundled"));
        }
        static void OnDisk(Dictionary<string, object> s, string label)
        {
            // Files are stored as the hash plus the extension; for example sha "ab12" and ext
            // "ogg" give files/ab12.ogg.
            string path = FilePath(JsonRead.Str(s, "sha") + "." + JsonRead.Str(s, "ext"));
            bool exists = File.Exists(path);
            Check(label + ": file " + Path.GetFileName(path) + " kept", exists);
            // The hash is compared only when the file exists, so a missing file costs one failure,
            // not two.
            if (exists)
                Check(label + ": its sha256 is the manifest's", RemoteContent.Sha256Of(path) == JsonRead.Str(s, "sha"));
        }
        static void Rejected(Dictionary<string, object> s, string label)
        {
            // A rejected download must leave no overlay entry, the clip lookup must fall back to
            // the bundled clip, and neither the file nor its ".part" remainder may stay on disk.
            // Only Clip is checked, so these spec entries are expected to be sounds.
            string key = JsonRead.Str(s, "key");
            Check(label + ": " + key + " not in the overlay", !RemoteAssets.Has(key));
            Check(label + ": AppAssets.Clip(" + key + ") stays the bundled clip",
                Assets.Clip(key) != null && Assets.Clip(key) == Assets.BundledClip(key));
            var path = FilePath(JsonRead.Str(s, "fileName"));
            Check(label + ": nothing kept on disk", !File.Exists(path) && !File.Exists(path + ".part"));
        }

        /// <summary>
        /// Waits out the intro video, resets the router to the lobby and asks whether
        /// it shows the card with this id.
        /// </summary>
        static async Awaitable HomeShows(string id, bool shown)
        {
            var router = FenverelApp.Instance.Router;
            // This wait's result is ignored; the 4 s settle then runs either way before the router
            // is reset to the lobby.
            await Until(() => !IntroVideo.Active, 30);
            await Seconds(4);
            router.Reset(AppRoutes.Home());
            // Gives the new screen half a second to build before its tree is queried.
            await Seconds(0.5f);
            var top = router.Top;
            var home = top is HomeScreen;
            Check("the lobby opened", home, top != null ? top.GetType().Name : "nothing on top");
            // The card lookups need the lobby's root, so only one failure is recorded when another
            // screen is on top.
            if (!home) return;
            Check("the lobby " + (shown ? "shows" : "hides") + " the «" + id + "» card",
                top.Root.Q(id) != null == shown);
            Check("the lobby shows the «fenverel» card", top.Root.Q("fenverel") != null);
        }

        // -------------------------------------------------------------- phases

        static async Awaitable Real()
        {
            // Checks a production manifest against fixed expectations: no assets, no text
            // overrides, exactly the listed flags all on, fixed catalog sizes, the base rules
            // version with no overrides, the default timings, and default offline tables.
            if (!await RevArrives(JsonRead.Str(_spec, "rev"), 40)) return;
            var m = RemoteContent.Current;
            Check("0 assets", m.Assets.Count == 0 && RemoteAssets.Count == 0, m.Assets.Count + " assets");
            Check("no text overrides", m.TextsAr.Count == 0 && m.TextsEn.Count == 0);
            var names = new[] { "emotes", "tableGifts", "quickChat", "recordedVoice", "tableMic", "bint", "pairs", "tournaments", "leagues", "publicChat", "majalis", "roomMusic" };
            var flags = m.Flags.Count == names.Length;
            // Comparing the count first and then each name means any extra, missing or off flag
            // fails the check.
            foreach (var n in names) flags &= m.Flags.TryGetValue(n, out var on) && on;
            Check(names.Length + " flags, all on", flags, m.Flags.Count + " flags");
            Check("catalogs 16 / 48 / 18",
                RemoteContent.Catalog("emotes").Count == 16 && RemoteContent.Catalog("avatars").Count == 48
                    && RemoteContent.Catalog("quickPhrases").Count == 18,
                RemoteContent.Catalog("emotes").Count + " / " + RemoteContent.Catalog("avatars").Count + " / " + RemoteContent.Catalog("quickPhrases").Count);
            Check("rules v1.0 with no overrides",
                RemoteContent.RulesVersion == "v1.0" && RemoteContent.Rules(false).Count == 0 && RemoteContent.Rules(true).Count == 0);
            Check("emote gap 3 s, poll 120 s", Mathf.Approximately(TableSocialController.EmoteGap, 3f) && RemoteContent.PollSeconds == 120);
            Check("Bint defaults = the book", BintRulePresets.ServerDefaults().IsDefault);
            // Default TableArgs configs are compared with GameSetup built directly, so served
            // defaults must leave offline tables unchanged.
            var solo = new TableArgs().Config;
            var pairs = new TableArgs { Mode = TableMode.Pairs }.Config;
            Check("offline solo table = the engine's defaults",
                solo.Equals(new GameSetup(BotLevel.Hard, 5, 4).Config));
            Check("offline pairs table = the engine's defaults",
                pairs.Equals(new GameSetup(BotLevel.Hard, 5, 4, null, null, 0, 0, true).Config));

            // The first pass runs in whatever language is active, under the label Arabic. The
            // second switches to English, and the saved language is restored afterwards.
            SameAsBuilt("Arabic");
            var app = FenverelApp.Instance;
            var was = AppSettingsLanguage();
            app.ApplyLanguage(AppLanguage.English);
            SameAsBuilt("English");
            app.ApplyLanguage(was);
        }

        static AppLanguage AppSettingsLanguage() => AppSettings.Language;

        /// <summary>The overlay's table against the engine's compiled ones, name by name.</summary>
        static void SameAsBuilt(string language)
        {
            // Snapshots the catalogs as applied from the overlay, clears every remote source with
            // null to get the compiled tables, snapshots again, then calls ContentCatalogs.Apply
            // to put the overlay back before comparing. The restore has to follow the second
            // snapshot, or later checks would see the compiled tables.
            string emote = Describe(EmoteDef.All, labels: true), quick = DescribeQuick(), avatar = DescribeShelves();
            EmoteDef.ApplyRemote(null);
            QuickMessage.ApplyRemote(null);
            AvatarCatalog.ApplyRemote(null);
            Loc.SetCatalogTexts("emotes", null, null);
            Loc.SetCatalogTexts("quick", null, null);
            string emoteBuilt = Describe(EmoteDef.All, labels: true), quickBuilt = DescribeQuick(), avatarBuilt = DescribeShelves();
            ContentCatalogs.Apply();
            Check(language + ": emotes (order, games, prices, voices, sheets, names) as built", emote == emoteBuilt, Diff(emote, emoteBuilt));
            Check(language + ": quick phrases (order, packs, labels, spoken words) as built", quick == quickBuilt, Diff(quick, quickBuilt));
            // the picker's shelves: ids in catalog order, gender and VIP
            Check(language + ": avatar shelves, VIP shelf and voices as built", avatar == avatarBuilt, Diff(avatar, avatarBuilt));
        }
        /// <summary>
        /// Writes one line per emote with fields separated by '|'. VoiceDelay is rounded to two
        /// decimals so tiny float differences do not count, and labels go through Loc.Tr so
        /// translated names are compared.
        /// </summary>
        static string Describe(IReadOnlyList<EmoteDef> list, bool labels)
        {
            var sb = new StringBuilder();
            foreach (var e in list)
                sb.Append(e.Id).Append('|').Append(e.Game).Append('|').Append(e.PriceCoins).Append('|')
                    .Append(e.Female).Append('|').Append(e.Active).Append('|').Append(e.Fps).Append('|')
                    .Append(e.Columns).Append('|').Append(e.CellPx).Append('|').Append(e.Frames).Append('|')
                    .Append(e.VoiceDelay.ToString("0.00")).Append('|').Append(labels ? Loc.Tr(e.LabelKey) : "").Append('\n');
            return sb.ToString();
        }
        static string DescribeQuick()
        {
            var sb = new StringBuilder();
            // Spoken words are resolved through Loc.Tr, so a text override on their keys shows up
            // as a difference.
            foreach (var q in QuickMessage.All)
                sb.Append(q.Wire).Append('|').Append(q.Name).Append('|').Append(q.Pack).Append('|')
                    .Append(q.Active).Append('|').Append(q.Label).Append('|').Append(Loc.Tr(q.SpokenKey)).Append('\n');
            return sb.ToString();
        }
        static string DescribeShelves()
        {
            var sb = new StringBuilder();
            // Each shelf becomes "code:" followed by ids tagged "(f)" for female and "(vip)" for
            // subscriber-only, each ending in a comma, for example "x:12(f),13(vip),".
            foreach (var (code, shelf) in AvatarCatalog.PickerShelves)
            {
                sb.Append(code).Append(':');
                foreach (var id in shelf)
                    sb.Append(id).Append(AvatarCatalog.IsFemale(id) ? "(f)" : "")
                        .Append(AvatarCatalog.IsSubscriberOnly(id) ? "(vip)" : "").Append(',');
                sb.Append('\n');
            }
            return sb.ToString();
        }
        static string Diff(string a, string b)
        {
            // Returns null for equal strings so that Check leaves out the detail.
            if (a == b) return null;
            var x = a.Split('\n'); var y = b.Split('\n');
            var sb = new StringBuilder();
            // Lines are paired by index, so one inserted line makes every later line show as
            // different; output stops growing once it passes 1500 characters.
            for (int i = 0; i < Math.Max(x.Length, y.Length) && sb.Length < 1500; i++)
            {
                string ai = i < x.Length ? x[i] : "", bi = i < y.Length ? y[i] : "";
                if (ai != bi) sb.Append("\n    server: ").Append(ai).Append("\n    built : ").Append(bi);
            }
            return sb.ToString();
        }

        static async Awaitable PhaseA()
        {
            // After the swap, checks that downloads are stored and hashed and that served assets
            // replace bundled ones. It also checks the text override, the switched-off flag, the
            // two rejected files, the incomplete state, the persisted manifest and state, and the
            // lobby hiding the gated card.
            var swapped = await RevArrives(JsonRead.Str(_spec, "rev"), 60);
            if (!swapped) return;
            var sound = Part("sound");
            var image = Part("image");
            var fresh = Part("newKey");
            OnDisk(sound, "replaced sound");
            OnDisk(image, "replaced image");
            OnDisk(fresh, "new key");
            // Any leftover ".part" means a download was never finalised.
            Check("no .part file left", Directory.GetFiles(Path.Combine(_root, "files"), "*.part").Length == 0);
            ServerSound(sound, "replaced sound");
            ServerImage(image, "replaced image");
            ServerImage(fresh, "new key");
            // the override hides the bundled row
            var text = Part("text");
            Check("Loc.Tr(" + JsonRead.Str(text, "key") + ") is the override",
                Loc.Tr(JsonRead.Str(text, "key")) == JsonRead.Str(text, "ar"), Loc.Tr(JsonRead.Str(text, "key")));
            // one flag off, rejected files left out
            var flagOff = JsonRead.Str(_spec, "flagOff");
            Check("flag " + flagOff + " off", !RemoteContent.Flag(flagOff), null);
            Rejected(Part("badSha"), "sha mismatch");
            Rejected(Part("oversize"), "oversize");
            Check("two files missing: the next check fetches them again", !RemoteContent.Complete);
            Check("manifest and state kept on disk",
                File.Exists(Path.Combine(_root, "manifest.json")) && File.Exists(Path.Combine(_root, "state.json")));
            // The flag name doubles as the name of the lobby card it gates.
            await HomeShows(flagOff, false);
        }

        static async Awaitable PhaseB()
        {
            // No wait comes first: right after boot, the revision must already be the one kept on
            // disk from the previous run.
            Check("the kept rev is read at boot", RemoteContent.Rev == JsonRead.Str(_spec, "rev"),
                "rev '" + RemoteContent.Rev + "'");
            // The clip comparisons below need the served clips loaded, so the wait also covers
            // audio loading.
            Check("the boot check gave up, clips loaded", await Until(() => !RemoteContent.Checking && !RemoteContent.LoadingAudio, 40));
            Check("the failed check changed nothing", RemoteContent.Rev == JsonRead.Str(_spec, "rev"));
            ServerSound(Part("sound"), "after restart, sound");
            ServerImage(Part("image"), "after restart, image");
            ServerImage(Part("newKey"), "after restart, new key");
            var text = Part("text");
            Check("after restart, Loc override", Loc.Tr(JsonRead.Str(text, "key")) == JsonRead.Str(text, "ar"));
            var flagOff = JsonRead.Str(_spec, "flagOff");
            Check("after restart, flag " + flagOff + " off", !RemoteContent.Flag(flagOff), null);
            await HomeShows(flagOff, false);
        }

        static async Awaitable PhaseC()
        {
            // Expects a manifest that drops one image and its text override and turns the earlier
            // flag back on.
            var swappedBack = await RevArrives(JsonRead.Str(_spec, "rev"), 60);
            if (!swappedBack) return;
            // the removed one: row dropped, file deleted
            var removed = Part("removed");
            var removedKey = JsonRead.Str(removed, "key");
            Check("removed image left the overlay", !RemoteAssets.HasImage(removedKey));
            Check("AppAssets.Texture(" + removedKey + ") is the bundled one again",
                Assets.Texture(removedKey) != null && Assets.Texture(removedKey) == Assets.BundledTexture(removedKey));
            // The dropped image's file must be deleted, not merely ignored.
            Check("orphan " + JsonRead.Str(removed, "fileName") + " deleted", !File.Exists(FilePath(JsonRead.Str(removed, "fileName"))));
            // the kept ones still serve; the flag turned off before is on again
            OnDisk(Part("sound"), "kept sound");
            ServerSound(Part("sound"), "kept sound");
            ServerImage(Part("newKey"), "kept new key");
            var text = Part("text");
            // Fails if the key has no bundled text, so a key missing from both sources cannot
            // pass.
            Check("removed text override: the bundled text again",
                Loc.TryBundled(JsonRead.Str(text, "key"), out var bundled) && Loc.Tr(JsonRead.Str(text, "key")) == bundled, Loc.Tr(JsonRead.Str(text, "key")));
            var flagOff = JsonRead.Str(_spec, "flagOff");
            Check("flag " + flagOff + " back on", RemoteContent.Flag(flagOff));
            Check("every file of the manifest is on disk", RemoteContent.Complete);
            var files = Directory.GetFiles(Path.Combine(_root, "files"));
            // Together with Complete above, equal counts mean the folder holds exactly the
            // manifest's files, with no orphans.
            Check("only the manifest's files remain", files.Length == RemoteContent.Current.Assets.Count, files.Length + " files");
            // CheckNow returning false means no new manifest was swapped in; the revision must
            // also be unchanged.
            var repeat = await RemoteContent.CheckNow();
            Check("a second check is answered 304 (nothing swapped)", !repeat && RemoteContent.Rev == JsonRead.Str(_spec, "rev"));
            // The flag is back on, so the lobby card must now be present.
            await HomeShows(flagOff, true);
        }
    }
}
