/*
 * Runs one audit pass in a dev build started with -kk-overlap, then quits the app. Attach adds the
 * component, and its Start coroutine sets the language, optionally swaps in stress data, and opens
 * each requested route in turn. For each route, every TextElement is hooked so that Collect
 * records its rendered glyph bounds into _glyphs. Audit then walks the backdrop, frame and overlay
 * layers into a paint-ordered Item list and tests each text item against later items, its clips
 * and the root. Findings are added to a shared report that is rewritten to disk after every route,
 * and a route with material findings also gets a marked screenshot from Annotate. The hooks and
 * marks are removed before the next route, and the stress data is undone at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Fenverel.Core;
using Fenverel.Core.Loc;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.App
{
    /// <summary>
    /// Runtime overlap audit over the LIVE view tree. For every painted text element it reports:
    /// a later-painted element in the same layer that overlaps the text (OVER), text reaching past
    /// its hard clip (CLIP), text outside the root (OFF), auto-fit text whose glyphs leave its own
    /// box (FIT) or whose fitted size falls below the legible floor (TINY), and text whose nominal
    /// size is below that floor (SMALL).
    ///
    /// Text bounds are measured from the GLYPHS, not the box: every TextElement is hooked through
    /// PostProcessTextVertices and the rendered glyph quads are unioned into one rect in local space.
    ///
    /// Findings land in &lt;out&gt;/report.txt (render order), plus overlap_&lt;route&gt;.png of the
    /// marked-up frame for every route with a material finding. Dev-build gated; inert in release.
    /// </summary>
    public sealed class DevOverlapAudit : MonoBehaviour
    {
        /// <summary>Fitted or nominal text below this size is reported.</summary>
        const float LegibleFloor = 8f;

        /// <summary>A fill fainter than this does not count as painted.</summary>
        const float FaintAlpha = 0.15f;

        /// <summary>Ignore any intersection sliver smaller than this (sub-pixel / antialias edges).</summary>
        const float MinArea = 6f;

        /// <summary>Overlap is measured against the text box shrunk by this much on each side.</summary>
        const float Tolerance = 1.5f;

        /// <summary>A cover has to be at least this share of the FRAME's area to count as a modal.</summary>
        const float ModalShare = 0.30f;

        const float ReadableAlpha = 0.30f;

        /// <summary>Routes the audit never opens.</summary>
        static readonly HashSet<string> Skip = new HashSet<string>
        {
            "table_soak", "table_soak_quick", "table_perf", "voice_probe", "net_smoke", "boot",
        };

        /// <summary>
        /// Element names whose subtree is decorative: its boxes, images and vectors never count as
        /// painted covers.
        /// </summary>
        static readonly HashSet<string> Decorative = new HashSet<string>
        {
            "shadow", "glow", "confetti", "coach-rings", "overlap-marks",
        };

        /// <summary>One walked element, its paint order, clips and painted box.</summary>
        sealed class Item
        {
            public VisualElement E;
            /// <summary>
            /// Position in the depth-first walk across all three layers; a larger Order paints
            /// later, so only items with a larger Order can cover a text.
            /// </summary>
            public int Order;
            /// <summary>
            /// The layer's direct child this item descends from; overlap is only tested between
            /// items that share it.
            /// </summary>
            public VisualElement Group;
            /// <summary>
            /// World rect that actually draws: glyph bounds for text, worldBound for boxes, images
            /// and vectors. It stays default when the item is not painted.
            /// </summary>
            public Rect Paint;
            /// <summary>
            /// Intersection of every overflow-hidden or scroll-viewport ancestor box, starting from
            /// an unbounded rect.
            /// </summary>
            public Rect Clip;
            /// <summary>
            /// Same as Clip, except that it resets to unbounded inside a scroll viewport, so
            /// scrolled content is not reported as CLIP.
            /// </summary>
            public Rect HardClip;
            public float Opacity;
            public bool IsText;
            public bool Painted;
            /// <summary>
            /// One of "text", "box", "image" or "vector"; it names the cover in an OVER line.
            /// </summary>
            public string Kind;
        }

        /// <summary>
        /// One reported problem. Kind is OVER, CLIP, OFF, FIT, TINY or SMALL, Line is the
        /// tab-separated report text, and Text and Cover are the world rects Annotate outlines.
        /// </summary>
        sealed class Finding
        {
            public string Kind;
            public string Line;
            public Rect Text;
            public Rect Cover;
        }

        /// <summary>
        /// Per-text-element painted glyph bounds in local coords, fed by the PostProcessTextVertices
        /// hook (Collect). Keyed per element and overwritten each pass.
        /// </summary>
        readonly Dictionary<TextElement, Rect> _glyphs = new Dictionary<TextElement, Rect>();

        /// <summary>
        /// Accumulates across all routes and is written out whole after each route, so routes
        /// finished before a later failure are already on disk.
        /// </summary>
        StringBuilder _report;
        string _out;

        /// <summary>True only in a dev build launched with -kk-overlap.</summary>
        public static bool Requested => DevBuild.Allowed && Arg("-kk-overlap") != null;

        /// <summary>Bootstrap hook. Inert unless -kk-overlap.</summary>
        public static void Attach(GameObject host)
        {
            if (!Requested) return;
            host.AddComponent<DevOverlapAudit>();
        }

        /// <summary>
        /// Returns the argument after name, or null when name is absent or is the last argument.
        /// This means -kk-overlap needs a following value (a comma list of routes or "all") to
        /// enable the audit.
        /// </summary>
        static string Arg(string name)
        {
            var a = System.Environment.GetCommandLineArgs();
            for (var i = 0; i < a.Length - 1; i++) if (a[i] == name) return a[i + 1];
            return null;
        }

        /// <summary>
        /// Presence-only switch; unlike Arg, it needs no following value.
        /// </summary>
        static bool Flag(string name)
        {
            return System.Array.IndexOf(System.Environment.GetCommandLineArgs(), name) >= 0;
        }

        IEnumerator Start()
        {
            // A missing or unparsable -kk-wait gives 2.5 seconds of settle time per route;
            // invariant parsing reads "1.5" the same on every locale.
            var wait = float.TryParse(Arg("-kk-wait"), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 2.5f;
            _out = Path.GetFullPath(Arg("-kk-overlap-out") ?? "shots/overlap");
            Directory.CreateDirectory(_out);
            // Any -kk-lang other than "en", or none, audits Arabic.
            var en = Arg("-kk-lang") == "en";
            var stress = Flag("-kk-overlap-stress");
            System.Action restore = null;
            FenverelApp.Instance.ApplyLanguage(en ? AppLanguage.English : AppLanguage.Arabic);
            // Without stress, restore stays null and the final invoke does nothing.
            if (stress) restore = Stress(en);
            yield return new WaitForSeconds(0.5f);

            var only = Arg("-kk-overlap");
            // "all" takes AllRoutes; anything else is split on commas, and entries are trimmed and
            // blanks skipped below.
            var routes = only == "all" ? AllRoutes() : only.Split(',');
            _report = new StringBuilder("# overlap audit " + (en ? "en" : "ar") + (stress ? " stress" : "") + '\n');
            var total = 0;
            foreach (var r in routes)
            {
                var route = r.Trim();
                if (route.Length == 0 || Skip.Contains(route)) continue;
                // An earlier route may have switched the language; put the requested one back.
                if (Loc.IsRtl == en) FenverelApp.Instance.ApplyLanguage(en ? AppLanguage.English : AppLanguage.Arabic);
                KkScreen screen;
                // A route that throws while being looked up becomes an ERROR line and is skipped;
                // a null screen is skipped without a line.
                try { screen = AppRoutes.Named(route); }
                catch (System.Exception e) { _report.Append(route).Append("\tERROR\t").Append(e.GetType().Name).Append('\n'); continue; }
                if (screen == null) continue;
                try
                {
                    // Close any sheet an earlier route left open; the audit checks the ROUTE.
                    FenverelApp.Instance.Router.CloseSheets();
                    FenverelApp.Instance.Router.Reset(screen);
                }
                catch (System.Exception e) { _report.Append(route).Append("\tERROR\t").Append(e.GetType().Name).Append(' ').Append(e.Message).Append('\n'); continue; }
                yield return new WaitForSeconds(wait);   // screen mounted and its data loaded
                // Cleared so glyph bounds from the previous route never match this route's
                // elements.
                _glyphs.Clear();
                var root = FenverelApp.Instance.Stage.Root;
                root.Query<TextElement>().ForEach(te =>
                {
                    // Each hook passes its own element to Collect, which keys the glyph rect by
                    // it; MarkDirtyText makes the text regenerate so the hook fires on the next
                    // repaint.
                    var t = te;
                    t.PostProcessTextVertices = g => Collect(t, g);
                    t.MarkDirtyText();
                });
                yield return null;                       // the repaint that builds those meshes
                yield return null;                       // one more pass
                // Waits for the frame's rendering to finish before measuring.
                yield return new WaitForEndOfFrame();

                List<Finding> found;
                try { found = Audit(route); }
                catch (System.Exception e) { _report.Append(route).Append("\tERROR\taudit ").Append(e.Message).Append('\n'); continue; }

                // Once measured, remove the vertex-processing hooks again.
                root.Query<TextElement>().ForEach(t => t.PostProcessTextVertices = null);

                total += found.Count;
                var n = 0;
                // SMALL findings print "-" instead of a number, so the numbering matches the tags
                // Annotate draws, which also skip SMALL. For example, OVER, SMALL, CLIP print as
                // 1, -, 2.
                foreach (var f in found) _report.Append(route).Append('\t').Append(f.Kind == "SMALL" ? "-" : (++n).ToString(CultureInfo.InvariantCulture)).Append('\t').Append(f.Line).Append('\n');
                File.WriteAllText(Path.Combine(_out, "report.txt"), _report.ToString());
                var material = false;
                // A route is material when it has any finding other than SMALL.
                foreach (var f in found) if (f.Kind != "SMALL") material = true;
                if (material)
                {
                    // The marks are added, then one frame plus end-of-frame lets them render into
                    // the captured screenshot.
                    var marks = Annotate(found);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    var tex = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(_out, "overlap_" + route + ".png"), tex.EncodeToPNG());
                    Object.Destroy(tex);
                    // Taken off again so the marks are not part of the next route's tree.
                    marks.RemoveFromHierarchy();
                }
            }
            _report.Append("# total ").Append(total).Append('\n');
            File.WriteAllText(Path.Combine(_out, "report.txt"), _report.ToString());
            Debug.Log("[DevOverlap] done: " + total + " findings → " + _out);
            // Stress data is undone before quitting.
            restore?.Invoke();
            Application.Quit();
        }

        /// <summary>
        /// -kk-overlap-routes names a file with one route per line; if that file does not exist,
        /// the built-in list is used. Start trims every line and skips blank ones.
        /// </summary>
        static IEnumerable<string> AllRoutes()
        {
            var file = Arg("-kk-overlap-routes");
            if (file != null && File.Exists(file)) return File.ReadAllLines(file);
            return new[] { "home", "profile", "settings", "rooms", "table", "table_result", "table_match", "store" };
        }

        /// <summary>
        /// Swaps long player names and large wallet numbers into the profile, the wallet and the
        /// player-name strings to stress the layouts. Restored by the returned action.
        /// </summary>
        internal static System.Action Stress(bool en)
        {
            // The current profile and wallet are captured first so the returned action can put
            // them back.
            var before = Fenverel.Shell.Data.ProfileStore.Current;
            var coins = Fenverel.Shell.Data.WalletStore.Coins;
            var gems = Fenverel.Shell.Data.WalletStore.Gems;
            // Keeps the existing avatar, frame and card back but sets a long name. The country
            // falls back to "SA" when there is no profile yet.
            Fenverel.Shell.Data.ProfileStore.Save(new Fenverel.Shell.Data.PlayerProfile(
                en ? "Abdulkareem Nazeef" : "عبدالكريم النظيف",
                before?.AvatarId, before != null ? before.CountryCode : "SA", before?.FrameId, before?.CardBackId), false);
            Fenverel.Shell.Data.WalletStore.Absorb(98765, 43210);
            // Player-name strings are overridden with long names in the audited language.
            Loc.DevOverrides = en
                ? new Dictionary<string, string>
                {
                    ["players.me"] = "Abdulkareem",
                    ["players.right"] = "Ghadeer Alwardani",
                    ["players.top"] = "Abdulwahhab",
                    ["players.left"] = "Majed Alfarsouni",
                    ["players.salman"] = "Abdulhameed",
                    ["players.reem"] = "Lama Alsafwi",
                    ["players.nawal"] = "Hessa Almuraikhi",
                    ["players.mashael"] = "Ghadeer Alwardani",
                }
                : new Dictionary<string, string>
                {
                    ["players.me"] = "عبدالكريم",
                    ["players.right"] = "غدير الورداني",
                    ["players.top"] = "عبدالوهاب",
                    ["players.left"] = "ماجد الفرسوني",
                    ["players.salman"] = "عبدالحميد",
                    ["players.reem"] = "لمى الصفوي",
                    ["players.nawal"] = "حصة المريخي",
                    ["players.mashael"] = "غدير الورداني",
                };
            // The returned action clears the overrides and calls Absorb with the captured wallet
            // values. It re-saves the earlier profile only if there was one.
            return () =>
            {
                Loc.DevOverrides = null;
                Fenverel.Shell.Data.WalletStore.Absorb(coins, gems);
                if (before != null) Fenverel.Shell.Data.ProfileStore.Save(before, false);
            };
        }

        /// <summary>Union every painted glyph of one element into one rect, in LOCAL coords.</summary>
        void Collect(TextElement te, TextElement.GlyphsEnumerable glyphs)
        {
            // The bounds start inverted so the first accepted glyph sets them; if no glyph is
            // accepted, min stays above max and nothing is stored.
            var min = float.MaxValue;
            var miy = float.MaxValue;
            var max = float.MinValue;
            var may = float.MinValue;
            // The font size is taken as at least 4 so that the size-based limits below never
            // shrink toward zero.
            var size = Mathf.Max(4f, te.resolvedStyle.fontSize);
            var cr = te.contentRect;
            foreach (var glyph in glyphs)
            {
                var verts = glyph.vertices;
                if (verts.Length == 0) continue;
                // A single glyph's own extent.
                var gmiX = float.MaxValue;
                var gmiY = float.MaxValue;
                var gmaX = float.MinValue;
                var gmaY = float.MinValue;
                for (var v = 0; v < verts.Length; v++)
                {
                    var p = verts[v].position;
                    // Non-finite vertices are ignored rather than poisoning the extent.
                    if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsInfinity(p.x) || float.IsInfinity(p.y)) continue;
                    if (p.x < gmiX) gmiX = p.x;
                    if (p.x > gmaX) gmaX = p.x;
                    if (p.y < gmiY) gmiY = p.y;
                    if (p.y > gmaY) gmaY = p.y;
                }
                var rw = gmaX - gmiX;
                var rh = gmaY - gmiY;
                // Glyphs thinner than 0.01 in either axis add nothing.
                if (rw <= .01f || rh <= .01f) continue;
                // Skip quads far larger than the font size, or far outside the content box.
                if (rw > size * 4f || rh > size * 4f) continue;
                // Horizontally a glyph may sit up to 2000 units past the content box, but
                // vertically only six font sizes. For example, at 16px, glyphs more than 96 units
                // above or below are dropped.
                if (float.IsNaN(gmiX) || gmiX < cr.xMin - 2000f || gmaX > cr.xMax + 2000f ||
                    gmiY < cr.yMin - size * 6f || gmaY > cr.yMax + size * 6f) continue;
                if (gmiX < min) min = gmiX;
                if (gmaX > max) max = gmaX;
                if (gmiY < miy) miy = gmiY;
                if (gmaY > may) may = gmaY;
            }
            if (min > max) return; // no usable glyphs
            // Stored in local coordinates and overwritten on each repaint; TextRect converts the
            // rect to world space.
            _glyphs[te] = new Rect(min, miy, max - min, may - miy);
        }

        // --- Core -------------------------------------------------------------------------------

        List<Finding> Audit(string route)
        {
            var stage = FenverelApp.Instance.Stage;
            var items = new List<Item>(512);
            // The root's world rect is the bound for OFF, and the frame's area sets the modal
            // threshold.
            var rootW = stage.Root.worldBound;
            var frame = stage.Frame.worldBound;
            // The three structural layers paint in layer order: backdrop, frame, overlay. Walk each in turn.
            var inf = new Rect(-100000, -100000, 200000, 200000);
            var order = 0;
            foreach (var layer in new VisualElement[] { stage.Backdrop, stage.Frame, stage.Overlay })
            {
                // Each layer child starts its own group. order keeps counting across layers, so
                // every overlay item comes after every frame item.
                foreach (var child in layer.Children())
                    Walk(child, child, 1f, inf, inf, items, ref order);
            }

            var findings = new List<Finding>();
            // For example, a 400×800 frame gives a modal threshold of 96000.
            var modalArea = frame.width * frame.height * ModalShare;
            foreach (var t in items)
            {
                if (!t.IsText || !t.Painted) continue;
                var te = (TextElement)t.E;
                var a = t.Paint;
                if (float.IsNaN(a.x) || float.IsNaN(a.width)) continue;
                // Only the visible part of the text counts; text clipped down to less than MinArea
                // is ignored.
                var clip = Intersect(a, t.Clip);
                if (Area(clip) < MinArea) continue;

                var coveredBy = false;
                Item cover = null;
                var coverArea = 0f;
                foreach (var it in items)
                {
                    // A candidate must paint later, share the group, be painted, and be neither an
                    // ancestor nor a descendant of the text.
                    if (it.Order <= t.Order || !ReferenceEquals(it.Group, t.Group) || !it.Painted || IsRelated(it.E, t.E)) continue;
                    var c = Intersect(it.Paint, it.Clip);
                    if (!it.IsText && Area(c) >= modalArea)
                    {
                        // A modal-sized layer over the text hides it; that is not an overlap.
                        if (Area(Intersect(c, clip)) <= 0f) continue;
                        coveredBy = true;
                        break;
                    }
                    // The text is shrunk by Tolerance so edges touching within 1.5 units don't
                    // count. The hit must exceed MinArea and be over 2 units in both axes, and the
                    // largest hit becomes the reported cover.
                    var hit = Intersect(c, Inset(clip, Tolerance));
                    var hitArea = Area(hit);
                    if (hitArea > MinArea && hit.width > 2f && hit.height > 2f && hitArea > coverArea)
                    {
                        coverArea = hitArea;
                        cover = it;
                    }
                }

                // Text under a modal gets no findings at all, not even CLIP or size checks.
                if (coveredBy) continue;
                var desc = Describe(te);
                if (cover != null) findings.Add(new Finding
                {
                    Kind = "OVER",
                    Text = a,
                    Cover = Intersect(cover.Paint, cover.Clip),
                    Line = "OVER\t" + desc + "\tunder " + Describe(cover.E) + " (" + cover.Kind + ")\t"
                        + Fmt(a) + " ∩ " + coverArea.ToString("0", CultureInfo.InvariantCulture),
                });
                // The hard clip is grown by 1.5 on each side, and CLIP needs more than MinArea
                // outside it. The OFF test below runs only while Clip equals HardClip, which
                // excludes text under a scroll viewport.
                var hard = Inset(t.HardClip, -1.5f);
                var over = Area(a) - Area(Intersect(a, hard));
                if (over > MinArea && !Contains(hard, a)) findings.Add(new Finding
                {
                    Kind = "CLIP", Text = a, Cover = t.HardClip,
                    Line = "CLIP\t" + desc + "\tclip " + Fmt(t.HardClip) + "\t" + Fmt(a),
                });
                // The glyphs reach past the root.
                if (t.Clip == t.HardClip && !Contains(Inset(rootW, -1.5f), a)) findings.Add(new Finding
                {
                    Kind = "OFF", Text = a, Cover = rootW, Line = "OFF\t" + desc + "\t" + Fmt(a),
                });
                // Auto-size counts only when it is set in the element's inline style with BestFit.
                // Such text gets FIT and TINY checks instead of SMALL.
                var auto = te.style.unityTextAutoSize;
                var nominal = te.resolvedStyle.fontSize;
                if (auto.keyword == StyleKeyword.Undefined && auto.value.mode == TextAutoSizeMode.BestFit)
                {
                    var box = te.worldBound;
                    // Auto-fit text whose measured glyphs leave its own box (with a small margin).
                    if (_glyphs.ContainsKey(te))
                    {
                        // The vertical allowance is 45% of the nominal size, at least 2; for
                        // example, 20px text may reach 9 units above or below its box, while the
                        // horizontal margin is a fixed 4.
                        var vReach = Mathf.Max(2f, nominal * 0.45f);
                        var glyphBox = Rect.MinMaxRect(box.xMin - 4f, box.yMin - vReach, box.xMax + 4f, box.yMax + vReach);
                        if (!Contains(glyphBox, a)) findings.Add(new Finding
                        {
                            Kind = "FIT", Text = a, Cover = box,
                            Line = "FIT\t" + desc + "\tcut by its own box " + Fmt(box) + "\t" + Fmt(a),
                        });
                    }
                    var fit = Effective(te, a, nominal);
                    // The 0.05 slack keeps a size of exactly 8, or one a rounding hair below it,
                    // from being reported.
                    if (fit < LegibleFloor - .05f)
                        findings.Add(new Finding
                        {
                            Kind = "TINY", Text = a, Cover = box,
                            Line = "TINY\t" + desc + "\tfit " + nominal.ToString("0.#", CultureInfo.InvariantCulture) + " → " + fit.ToString("0.0", CultureInfo.InvariantCulture),
                        });
                    // Auto-fit text skips the SMALL check, since its nominal size is not what is
                    // drawn.
                    continue;
                }
                if (nominal < LegibleFloor - .05f)
                    findings.Add(new Finding { Kind = "SMALL", Text = a, Line = "SMALL\t" + desc + "\t" + nominal.ToString("0.#", CultureInfo.InvariantCulture) + "px" });
            }
            return findings;
        }

        /// <summary>
        /// The font size Unity's auto-size settles on, estimated from the measured text against the
        /// content box: by width for single-line text, by height for wrapping text.
        /// </summary>
        float Effective(TextElement te, Rect glyphs, float nominal)
        {
            // A content box 1 unit wide or less gives no estimate, and the nominal size is
            // returned.
            var cr = te.contentRect;
            if (cr.width <= 1f) return nominal;
            if (te.resolvedStyle.whiteSpace == WhiteSpace.NoWrap)
            {
                // The unconstrained width at nominal size scales the fitted size linearly, capped
                // at nominal. For example, 20px text measuring 200 in a 150-wide box gives 15.
                var natural = te.MeasureTextSize(te.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined);
                if (natural.x <= 1f) return nominal;
                return nominal * Mathf.Min(1f, cr.width / natural.x);
            }
            // Wrapped height at the box width. If it fits, the nominal size is returned; otherwise
            // the size scales by the square root of the height ratio. For example, 20px text
            // needing 80 in a box 20 high gives 20×√0.25 = 10.
            var want = te.MeasureTextSize(te.text, cr.width, VisualElement.MeasureMode.Exactly, 0, VisualElement.MeasureMode.Undefined);
            if (want.y <= cr.height + .5f || want.y <= 1f) return nominal;
            return nominal * Mathf.Sqrt(cr.height / want.y);
        }

        /// <summary>
        /// Depth-first walk that assigns Order before visiting children, so parents precede
        /// children and earlier siblings precede later ones, matching paint order.
        /// </summary>
        void Walk(VisualElement e, VisualElement group, float parentOpacity, Rect clip, Rect hardClip, List<Item> items, ref int order, bool decorative = false)
        {
            var rs = e.resolvedStyle;
            // Inherited: once an ancestor's name matches, the whole subtree stays decorative.
            decorative |= e.name != null && Decorative.Contains(e.name);
            // Elements with display none, toast subtrees, and anything whose accumulated opacity
            // falls below 0.01 are dropped along with their children.
            if (rs.display == DisplayStyle.None) return;
            if (e.name == "toast") return;
            var opacity = parentOpacity * rs.opacity;
            if (opacity < 0.01f) return;

            var w = e.worldBound;
            if (float.IsNaN(w.x) || float.IsNaN(w.width)) return;
            // Every walked element takes an Order, painted or not.
            var it = new Item { E = e, Order = order++, Group = group, Clip = clip, HardClip = hardClip, Opacity = opacity };
            // A hidden element is still recorded unpainted, and its children are still walked.
            if (rs.visibility == Visibility.Visible)
            {
                // Text counts only when it is non-blank, not a TextField's inner text, attached to
                // a parent, at least 30% effective alpha, and not on a card face.
                if (e is TextElement te && !string.IsNullOrWhiteSpace(te.text) && !(e.parent is TextField) && te.parent != null
                    && rs.color.a * opacity >= ReadableAlpha && !InCardFace(te))
                {
                    it.IsText = true; it.Painted = true; it.Kind = "text"; it.Paint = TextRect(te);
                }
                // Other elements count by their first match: a background colour, then a tinted
                // background image, then a custom vector painter. Text elements never count as
                // vectors.
                if (!it.Painted && !decorative && w.width > 0f && w.height > 0f)
                {
                    if (rs.backgroundColor.a * opacity >= FaintAlpha) { it.Painted = true; it.Kind = "box"; }
                    else if (HasImage(rs) && rs.unityBackgroundImageTintColor.a * opacity >= FaintAlpha) { it.Painted = true; it.Kind = "image"; }
                    else if (e.generateVisualContent != null && opacity >= FaintAlpha && !(e is TextElement))
                    { it.Painted = true; it.Kind = "vector"; }
                    if (it.Painted) it.Paint = w;
                }
            }
            items.Add(it);

            // Overflowing children are VISUALLY clipped to this box. This must run even for a decorative parent.
            if (e.style.overflow.value == Overflow.Hidden || e.ClassListContains(ScrollView.viewportUssClassName))
            {
                // A text element's own overflow never narrows the clips.
                if (!(e is TextElement))
                {
                    clip = Intersect(clip, w);
                    // Inside a scroll viewport the hard clip resets to unbounded because scrolled
                    // content is meant to be cut; the soft Clip still narrows.
                    if (e.ClassListContains(ScrollView.viewportUssClassName) || e.parent is ScrollView)
                        hardClip = new Rect(-100000f, -100000f, 200000f, 200000f);
                    else
                        hardClip = Intersect(hardClip, w);
                }
            }

            // Walks hierarchy children, so elements outside contentContainer are included too.
            for (var i = 0; i < e.hierarchy.childCount; i++)
                Walk(e.hierarchy[i], group, opacity, clip, hardClip, items, ref order, decorative: decorative);
        }

        /// <summary>True when any ancestor is a card face.</summary>
        static bool InCardFace(VisualElement e)
        {
            for (var p = e.parent; p != null; p = p.parent) if (p is KkCardFace) return true;
            return false;
        }

        static bool HasImage(IResolvedStyle rs)
        {
            // Any kind of background image counts: texture, sprite, vector image or render
            // texture.
            var b = rs.backgroundImage;
            return b.texture != null || b.sprite != null || b.vectorImage != null || b.renderTexture != null;
        }

        /// <summary>
        /// Painted text bounds in world units: the union of the glyph quads the engine rendered,
        /// harvested by PostProcessTextVertices. Without harvested glyphs, the measured text size is
        /// placed in the content rect by the text alignment.
        /// </summary>
        Rect TextRect(TextElement te)
        {
            if (_glyphs.TryGetValue(te, out var local))
            {
                // Both local corners are converted and min/max taken, so the rect stays
                // well-formed even if the transform flips an axis.
                var p0 = te.LocalToWorld(new Vector2(local.xMin, local.yMin));
                var p1 = te.LocalToWorld(new Vector2(local.xMax, local.yMax));
                return Rect.MinMaxRect(Mathf.Min(p0.x, p1.x), Mathf.Min(p0.y, p1.y), Mathf.Max(p0.x, p1.x), Mathf.Max(p0.y, p1.y));
            }
            // Fallback when no glyphs were collected: the measured text size is placed inside the
            // content rect.
            var cr = te.contentRect;
            var wrap = te.resolvedStyle.whiteSpace != WhiteSpace.NoWrap;
            var natural = te.MeasureTextSize(te.text, wrap ? cr.width : 0f, wrap ? VisualElement.MeasureMode.Exactly : VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined);
            var align = te.resolvedStyle.unityTextAlign;
            // TextAnchor runs in rows of three (upper, middle, lower), each left, center, right.
            // For example, MiddleRight = 5 gives col 2 and row 1.
            var col = (int)align % 3;
            var row = (int)align / 3;
            // For example, centered text 60 wide in a 100-wide content rect starts 20 in from the
            // left.
            var x = cr.x + (col == 1 ? (cr.width - natural.x) / 2f : col == 0 ? 0f : cr.width - natural.x);
            var y = cr.y + (row == 1 ? (cr.height - natural.y) / 2f : row == 0 ? 0f : cr.height - natural.y);
            var a = te.LocalToWorld(new Vector2(x, y));
            var b = te.LocalToWorld(new Vector2(x + natural.x, y + natural.y));
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        static bool IsRelated(VisualElement a, VisualElement b) => a.Contains(b) || b.Contains(a);

        /// <summary>
        /// Returns Rect.zero when there is no overlap, so Area of the result is 0.
        /// </summary>
        static Rect Intersect(Rect a, Rect b)
        {
            var x0 = Mathf.Max(a.xMin, b.xMin);
            var yMin = Mathf.Max(a.yMin, b.yMin);
            var xMax = Mathf.Min(a.xMax, b.xMax);
            var yMax = Mathf.Min(a.yMax, b.yMax);
            return xMax > x0 && yMax > yMin ? Rect.MinMaxRect(x0, yMin, xMax, yMax) : Rect.zero;
        }

        /// <summary>
        /// A negative d grows the rect outward.
        /// </summary>
        static Rect Inset(Rect r, float d) => Rect.MinMaxRect(r.xMin + d, r.yMin + d, r.xMax - d, r.yMax - d);

        static float Area(Rect r) => r.width * r.height;

        /// <summary>
        /// Edges are inclusive, so equal rects contain each other.
        /// </summary>
        static bool Contains(Rect outer, Rect inner) =>
            inner.xMin >= outer.xMin && inner.yMin >= outer.yMin && inner.xMax <= outer.xMax && inner.yMax <= outer.yMax;

        static string Fmt(Rect r) => string.Format(CultureInfo.InvariantCulture, "[{0:0},{1:0} {2:0}×{3:0}]", r.x, r.y, r.width, r.height);

        static string Describe(VisualElement e)
        {
            var sb = new StringBuilder();
            if (e is TextElement te)
            {
                var s = te.text.Replace('\n', ' ');
                // The text is cut to 40 characters and marked with an ellipsis.
                if (s.Length > 40) s = s.Substring(0, 40) + "…";
                sb.Append('«').Append(s).Append("» ");
            }
            sb.Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append('#').Append(e.name);
            // Up to four named or typed ancestors for context.
            var p = e.parent;
            // Unnamed plain VisualElements are passed over and do not count toward the four
            // ancestors.
            for (var i = 0; p != null && i < 4; p = p.parent)
            {
                if (string.IsNullOrEmpty(p.name) && p.GetType() == typeof(VisualElement)) continue;
                sb.Append(" < ").Append(p.GetType() != typeof(VisualElement) ? p.GetType().Name : "").Append(string.IsNullOrEmpty(p.name) ? "" : "#" + p.name);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// A transient overlay parked above everything: rectangles around each material finding's text,
        /// around the cover of an overlap, and a numbered tag. Lives in the toast layer.
        /// </summary>
        static VisualElement Annotate(List<Finding> findings)
        {
            // Ignores picking so it never takes input. Its name is in Decorative, so Walk never
            // treats it as a cover.
            var layer = new VisualElement { name = "overlap-marks", pickingMode = PickingMode.Ignore };
            layer.Fill();
            var n = 0;
            foreach (var f in findings)
            {
                if (f.Kind == "SMALL") continue;
                n++;
                // Red for OVER, orange for TINY, magenta for CLIP, OFF and FIT; the cover of an
                // OVER is outlined in yellow.
                var col = f.Kind == "OVER" ? Color.red : f.Kind == "TINY" ? new Color(1f, 0.55f, 0f) : Color.magenta;
                Box(layer, f.Text, col);
                if (f.Kind == "OVER") Box(layer, f.Cover, Color.yellow);
                // A tag such as "3O" holds the finding number and Kind's first letter, matching
                // the report numbering.
                var tag = new Label(n + f.Kind.Substring(0, 1)) { pickingMode = PickingMode.Ignore };
                tag.style.position = Position.Absolute;
                tag.style.left = f.Text.x;
                // Placed 9 units above the text, but never above the top edge.
                tag.style.top = Mathf.Max(0f, f.Text.y - 9f);
                tag.style.fontSize = 8;
                tag.style.color = Color.white;
                tag.style.backgroundColor = col;
                tag.style.paddingLeft = 1;
                tag.style.paddingRight = 1;
                layer.Add(tag);
            }
            FenverelApp.Instance.Stage.Toasts.Add(layer);
            return layer;
        }

        static void Box(VisualElement layer, Rect r, Color c)
        {
            var b = new VisualElement { pickingMode = PickingMode.Ignore };
            // Width and height are at least 1, so zero-size rects still show an outline.
            b.Abs(r.x, r.y, Mathf.Max(1f, r.width), Mathf.Max(1f, r.height));
            b.Border(c, 1f);
            layer.Add(b);
        }
    }
}
