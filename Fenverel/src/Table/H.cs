/*
 * Static helpers that build the table screens' elements and keep them current. Builders set layout
 * styles on fresh boxes and hand them back for the caller to place. The guarded setters, SetText
 * and RingElement-style checks compare against the inline value first, so per-frame refresh code
 * can call them freely without rewriting unchanged styles. Formatting helpers turn numbers and
 * card ids into display strings. The seat helpers read the profile and level tables in Shell.Data
 * to pick what each seat shows.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;

namespace Fenverel.Table;

/// <summary>In-game UI helpers: boxes, glass, text, cards, seats and guarded style writes.
/// The shared set lives in <see cref="KkUi"/>.</summary>
public static class H
{
    /// <summary>
    /// Every localized string in these helpers goes through this wrapper, with args passed straight
    /// on.
    /// </summary>
    public static string T(string key, params object[] args) => Loc.Tr(key, args);

    // ── Boxes ──

    /// <summary>Horizontal flex box.</summary>
    public static VisualElement Row(Align align = Align.Center)
    {
        var box = Kk.Box();
        box.style.flexDirection = FlexDirection.Row;
        box.style.alignItems = align;
        // Zero shrink keeps rows at their content size when a parent runs out of room.
        box.style.flexShrink = 0;
        return box;
    }

    /// <summary>Vertical flex box.</summary>
    public static VisualElement Column(Align align = Align.Center)
    {
        var box = Kk.Box();
        box.style.flexDirection = FlexDirection.Column;
        box.style.alignItems = align;
        box.style.flexShrink = 0;
        return box;
    }

    /// <summary>Dark plate behind a HUD icon. A hairline keeps the button visible on any
    /// background.</summary>
    public static readonly Color IconPlate = new(0.070f, 0.025f, 0.050f, 0.86f);

    public static KkIconButton Plate(KkIconButton b)
    {
        b.style.backgroundColor = IconPlate;
        // Same hairline call that BorderColor uses, here with white at 22 percent alpha and width
        // 1.
        Kk.Border(b, new(1, 1, 1, 0.22f), 1);
        return b;
    }

    /// <summary>Fill for list rows.</summary>
    public static readonly Color RowFill = KkColors.GlassFill;

    /// <summary>Fixed gap that never shrinks.</summary>
    public static VisualElement Gap(float w, float h = 0)
    {
        var box = Kk.Box();
        box.style.width = w;
        box.style.height = h;
        box.style.flexShrink = 0;
        return box;
    }

    public static void Pad(this VisualElement e, float l, float t, float r, float b)
    {
        e.style.paddingLeft = l;
        e.style.paddingTop = t;
        e.style.paddingRight = r;
        e.style.paddingBottom = b;
    }

    /// <summary>Glass frame: dark fill with a hairline rim, laid out as a centred row.
    /// A radius of 100 or more makes a capsule.</summary>
    public static VisualElement Glass(
        float radius = 999,
        Color? fill = null,
        Color? stroke = null,
        float strokeWidth = 1
    )
    {
        // Any radius of 100 or more takes the capsule path and the number itself is dropped, so
        // the default 999 always gives a capsule; smaller values give fixed corners.
        var box =
            radius >= 100
                ? Capsule(fill ?? KkColors.GlassDark, stroke ?? KkColors.GlassStroke, strokeWidth)
                : Kk.Solid(
                    fill ?? KkColors.GlassDark,
                    radius,
                    stroke ?? KkColors.GlassStroke,
                    strokeWidth
                );
        box.style.flexDirection = FlexDirection.Row;
        box.style.alignItems = Align.Center;
        box.style.flexShrink = 0;
        return box;
    }

    /// <summary>A pill whose radius follows its height, however wide content makes it.</summary>
    public static VisualElement Capsule(
        Color fill,
        Color? stroke = null,
        float strokeWidth = 1
    )
    {
        // The box starts with square corners; Round sets the real radius once layout gives it a
        // size.
        var box = Kk.Solid(fill, 0, stroke, strokeWidth);
        box.style.flexShrink = 0;
        // The callback stays registered, so the radius follows every later resize.
        box.RegisterCallback<GeometryChangedEvent>(Round);
        return box;
    }

    static void Round(GeometryChangedEvent evt)
    {
        VisualElement e = (VisualElement)evt.target;
        // Half the shorter side keeps a pill shape whichever way the box is stretched: a 40 by 120
        // box gets radius 20, and a 30 by 20 box gets 10.
        float want = Mathf.Min(e.layout.height, e.layout.width) / 2;
        // The 0.1 tolerance skips rewriting a radius that already matches, so repeated geometry
        // events on an unchanged size cost no style write.
        if (Mathf.Abs(e.resolvedStyle.borderTopLeftRadius - want) > 0.1f)
            Kk.Radius(e, want);
    }

    // ── Texts ──

    /// <summary>Centred text with wrapping off.</summary>
    public static Label Text(string text, float size, KkFont font = KkFont.Body, Color? color = null)
    {
        var l = Kk.Text(text, size, font, color, TextAnchor.MiddleCenter, false);
        l.style.flexShrink = 0;
        // Only text without letters gets a direction set here; other text keeps the layout's
        // direction.
        Direction(l, text);
        return l;
    }

    // Text without any letter (scores, signs) is pinned left-to-right so it reads the same
    // inside a right-to-left layout.
    public static void Direction(TextElement l, string text)
    {
        // Null text leaves the direction alone.
        if (text == null)
            return;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // One letter anywhere stops the scan: "+12" and "−3" reach the LTR line, "12 pts"
            // returns early and changes nothing.
            if (
                (c >= 0x0600 && c <= 0x06FF) // Arabic
                || (c >= 0xFB50 && c <= 0xFEFF) // Presentation forms
                || char.IsLetter(c)
            )
                return;
        }
        l.languageDirection = LanguageDirection.LTR;
    }

    /// <summary>Number with a true minus sign, marked left-to-right.</summary>
    public static string Num(int v) => v < 0 ? "\u200E−" + (-v).ToString() : v.ToString();

    /// <summary>Full-width pinned element, horizontally centred.</summary>
    public static VisualElement CenterAt(float top, VisualElement child)
    {
        var box = Kk.Box();
        box.style.position = Position.Absolute;
        box.style.left = 0;
        box.style.right = 0;
        box.style.top = top;
        box.style.flexDirection = FlexDirection.Row;
        box.style.justifyContent = Justify.Center;
        box.style.alignItems = Align.FlexStart;
        // A null child gives an empty positioned box, which can be filled later.
        if (child != null)
            box.Add(child);
        return box;
    }

    // ── Art ──

    public static Texture2D Tex(string name) => KkUi.Tex(name);

    /// <summary>Avatar at the size given.</summary>
    public static VisualElement Avatar(string name, float size)
    {
        // Custom photos build their own face; otherwise the current catalog art, or the default.
        if (Shell.Data.AvatarImages.IsCustom(name))
            return Shell.Data.AvatarImages.Face(name, size);
        // An empty result from Tex on the current catalog name falls back to the catalog's own
        // texture for the name.
        var t = Tex(Shell.Data.AvatarCatalog.Current(name));
        return KkUi.Avatar(t != null ? t : Shell.Data.AvatarCatalog.Texture(name), size);
    }

    /// <summary>Scrim under a modal: taps on the scrim itself call onTap, and no press gets
    /// through. Oversized past the screen edges.</summary>
    public static VisualElement Scrim(Color color, System.Action onTap = null)
    {
        // The scrim reaches 400 past the left and right edges and 300 past the top and bottom, so
        // shifting or scaling the parent never shows an uncovered strip.
        const float bleed = 400;
        var s = Kk.Fill(Kk.Box("scrim"));
        s.style.left = -bleed;
        s.style.right = -bleed;
        s.style.top = -300;
        s.style.bottom = -300;
        s.style.backgroundColor = color;
        // Position picking lets the scrim itself catch presses even where nothing is drawn above
        // it.
        s.pickingMode = PickingMode.Position;
        s.RegisterCallback<PointerDownEvent>(e =>
        {
            // Comparing the target means presses on children placed inside the scrim don't call
            // onTap.
            if (e.target == (IEventHandler)s)
                onTap?.Invoke();
            // Propagation stops for every press, whether or not onTap ran, so elements behind the
            // modal never react.
            e.StopPropagation();
        });
        return s;
    }

    /// <summary>Window panel at a fixed spot; a height of 0 lets it size to its content.
    /// Content goes into its surface.</summary>
    public static VisualElement Panel(
        float x,
        float y,
        float w,
        float h,
        Color? stroke = null,
        float strokeWidth = 1
    )
    {
        var panel = Kk.Box("panel");
        panel.style.position = Position.Absolute;
        panel.style.left = x;
        panel.style.top = y;
        panel.style.width = w;
        // Height 0 or less leaves the height unset and the panel grows with its surface.
        if (h > 0)
            panel.style.height = h;
        // The surface is the panel's first child; Surface reads it by index 0, so nothing may be
        // inserted before it.
        var surface = Kk.Solid(KkColors.BgSurface, 24, stroke ?? KkColors.GlassStroke, strokeWidth);
        surface.style.flexDirection = FlexDirection.Column;
        surface.style.flexGrow = 1;
        panel.Add(surface);
        return panel;
    }

    /// <summary>The panel's surface, which holds its content.</summary>
    public static VisualElement Surface(VisualElement panel) => panel[0];

    public static VisualElement Radio(bool on)
    {
        // Off draws a clear fill with a secondary-colour rim; on fills and rims in coral. Radius 9
        // on an 18 box makes a circle.
        var ring = Kk.Solid(
            on ? KkColors.Coral : new Color(0, 0, 0, 0),
            9,
            on ? KkColors.Coral : KkColors.TextSecondary,
            1.5f
        );
        ring.style.width = 18;
        ring.style.height = 18;
        ring.style.flexShrink = 0;
        ring.style.alignItems = Align.Center;
        ring.style.justifyContent = Justify.Center;
        if (on)
        {
            // A 6 by 6 white dot with radius 3 sits centred by the ring's centring styles.
            var dot = Kk.Solid(Color.white, 3, (Color?)null);
            dot.style.width = 6;
            dot.style.height = 6;
            ring.Add(dot);
        }
        return ring;
    }

    /// <summary>Stops the tween once its owner leaves the panel.</summary>
    public static PrimeTween.Tween Loop(VisualElement owner, PrimeTween.Tween tween)
    {
        // Without this the tween would keep running on an element no longer in any panel.
        owner.RegisterCallback<DetachFromPanelEvent>(_ => tween.Stop());
        return tween;
    }

    /// <summary>Display with a guard: skips the write when the inline value already matches.</summary>
    public static void Display(this VisualElement e, bool on)
    {
        var want = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Undefined keyword means an inline value is set; if it already equals the wanted one,
        // nothing is written.
        if (e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == want)
            return;
        if (e.style.display.keyword == StyleKeyword.Null && on)
            return; // unset already shows as Flex
        e.style.display = want;
    }

    public static void Top(VisualElement e, float top)
    {
        // The comparison reads only the number of the inline length, with Approximately allowing
        // float noise.
        if (e.style.top.keyword == StyleKeyword.Undefined && Mathf.Approximately(e.style.top.value.value, top))
            return;
        e.style.top = top;
    }

    public static void Opacity(VisualElement e, float a)
    {
        // Skips the write when the inline opacity is already about the same.
        if (e.style.opacity.keyword == StyleKeyword.Undefined && Mathf.Approximately(e.style.opacity.value, a))
            return;
        e.style.opacity = a;
    }

    public static void BorderColor(this VisualElement e, Color c, float w = 1f)
    {
        // Only the top edge's colour and width are checked, taken as standing for all four edges.
        if (
            e.style.borderTopColor.keyword == StyleKeyword.Undefined
            && e.style.borderTopColor.value == c
            && Mathf.Approximately(e.style.borderTopWidth.value, w)
        )
            return;
        Kk.Border(e, c, w);
    }

    public static void Background(this VisualElement e, Color c)
    {
        if (e.style.backgroundColor.keyword == StyleKeyword.Undefined && e.style.backgroundColor.value == c)
            return;
        e.style.backgroundColor = c;
    }

    public static void TextColor(this TextElement e, Color c)
    {
        if (e.style.color.keyword == StyleKeyword.Undefined && e.style.color.value == c)
            return;
        e.style.color = c;
    }

    // Writes the text only when it changed.
    public static void SetText(TextElement e, string text)
    {
        // Skipping equal text avoids a text change on each refresh.
        if (e.text == text)
            return;
        e.text = text;
    }

    /// <summary>Pop-in motion, forwarded to <see cref="KkMotion.Pop"/>.</summary>
    public static PrimeTween.Tween Pop(
        this VisualElement e,
        float delay = 0,
        float from = 0.90f,
        float duration = 0.24f
    ) => KkMotion.Pop(e, delay, from, duration);

    /// <summary>Font size that fits the text into the width, estimated from its length,
    /// never below min.</summary>
    public static float FitSize(string text, float size, float width, float min)
    {
        if (string.IsNullOrEmpty(text))
            return size;
        // The estimate takes each character as 0.55 of the font size wide. Example: 11 characters
        // at size 20 estimate 121; with width 100 the result is 20 × 100 / 121 ≈ 16.5, or min if
        // that is larger.
        float estimate = text.Length * size * 0.55f;
        if (estimate <= width)
            return size;
        return Mathf.Max(min, size * width / estimate);
    }

    /// <summary>
    /// Unlike Num, this adds a plus for positives and no direction mark: 3 gives "+3", −3 gives
    /// "−3", 0 gives "0".
    /// </summary>
    public static string Signed(int v) => v > 0 ? "+" + v : v < 0 ? "−" + (-v) : "0";

    /// <summary>Localized card name: ace and face cards by key, the others by number.</summary>
    public static string CardName(int id)
    {
        int r = Fenverel.Domain.Kc.Rank(id);
        // Ranks 1 and 11 or above come from keys such as "game.rank_1"; 2 to 10 are printed as
        // digits.
        string rank = r is 1 or >= 11 ? T("game.rank_" + r) : r.ToString();
        // The suit's enum name, lower-cased, completes the "game.suit_" key.
        return T("game.card_name", rank, T("game.suit_" + Fenverel.Domain.Kc.Suit(id).ToString().ToLowerInvariant()));
    }

    /// <summary>A card face at the width given; the art canvas is 64 by 90.</summary>
    public static VisualElement CardFace(int id, float width, bool meld = false) =>
        SpriteBox(meld ? CardSprites.MeldFace(id) : CardSprites.Face(id), width);

    /// <summary>The card back at the width given.</summary>
    public static VisualElement CardBack(float width) => SpriteBox(CardSprites.Back, width);

    /// <summary>A card sprite in a 64 by 90 box; the art is drawn 12 units past each edge
    /// of the box.</summary>
    public static VisualElement SpriteBox(Sprite sprite, float width)
    {
        // k scales the 64-wide canvas to the given width: width 128 gives k = 2, a 128 by 180 box
        // and art of 176 by 228 placed at −24, −24.
        float k = width / 64f;
        var box = Kk.Box();
        box.style.width = width;
        box.style.height = 90f * k;
        box.style.flexShrink = 0;
        var art = Kk.Box();
        art.style.position = Position.Absolute;
        art.style.left = -12f * k;
        art.style.top = -12f * k;
        // 88 and 114 are the box's 64 and 90 plus 12 on each side.
        art.style.width = 88f * k;
        art.style.height = 114f * k;
        art.style.backgroundImage = new StyleBackground(sprite);
        // Stretching to 100 percent both ways fills the oversized art box exactly.
        art.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
        box.Add(art);
        return box;
    }

    public static readonly Color ScrimColor = new(0.043f, 0.012f, 0.027f, 0.88f);

    // Level and title shown on a seat: your own come from your profile; any other seat shows
    // the level given, with a profile's earned title when that is higher.
    public static void SeatRank(SeatProfile profile, int level, bool isMe, out int shownLevel, out int title)
    {
        if (isMe)
        {
            // The player's own seat ignores profile and level and reads the stored level and
            // title.
            var me = Shell.Data.ProfileStore.Level;
            shownLevel = me.Level;
            title = me.Title;
            return;
        }
        // A level below 1 shows as 1.
        shownLevel = System.Math.Max(1, level);
        title = Shell.Data.PlayerLevel.TitleFor(shownLevel);
        if (profile != null && profile.Title is int t)
            title = System.Math.Max(title, System.Math.Min(Shell.Data.LevelConfig.TitleKeys.Length - 1, t));
    }

    // Localization key of the title that goes with a level.
    public static string LevelTitleKey(int level) => Shell.Data.LevelConfig.TitleKeys[Shell.Data.PlayerLevel.TitleFor(level)];

    public static int SeatLevel(int seat, Fenverel.Domain.BotLevel bots = Fenverel.Domain.BotLevel.Normal)
    {
        // Seat 0 shows the stored profile level, at least 1.
        if (seat == 0)
            return System.Math.Max(1, Shell.Data.ProfileStore.Level.Level);
        switch (bots)
        {
            case Fenverel.Domain.BotLevel.Easy:
                // Other seats get levels rising with seat number: Easy seat 2 gives 4, Hard seat 2
                // gives 29, any other setting seat 2 gives 15.
                return 2 + seat;
            case Fenverel.Domain.BotLevel.Hard:
                return 25 + 2 * seat;
            default:
                return 11 + 2 * seat;
        }
    }
}
