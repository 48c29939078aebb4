/*
 * Lets a player edit a BintOptions rule set on a private copy. The screen has a side column of
 * template cards, a change summary and a Done button, next to a scrolling list of option groups.
 * Build creates both, then Fill and PaintColumn draw the current state. Every control writes into
 * the copy through Set, which calls Changed. If the copy is invalid, Changed only raises a toast.
 * Otherwise it hands the caller a fresh clone and schedules a rebuild. Templates, reset and saved
 * presets all copy values into that same object. BintRulesPill shows one rule set's name and a
 * compact change line.
 */
namespace Fenverel.Bint;

using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Rooms;
using Fenverel.Shell;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The rules editor (FB-126) — one group of rows per game system, a column of
/// templates down the side, and changes shown as a plain sentence as they happen.</summary>
public sealed class BintRulesEditorScreen : ShellScreen
{
    /// <summary>
    /// The working copy is never replaced, only overwritten field by field, because Fill's closures
    /// and PaintColumn's comparisons all refer to this one instance.
    /// </summary>
    readonly BintOptions _o;
    /// <summary>
    /// Always 4 or 5; it is used only to word the automatic pass-count chip.
    /// </summary>
    readonly int _seats;
    /// <summary>
    /// May be null; after every valid change it receives a clone, so the caller never holds the
    /// working copy itself.
    /// </summary>
    readonly Action<BintOptions> _changed;
    
    /// <summary>
    /// The column spans x 44 to 228 and the list starts at 244, leaving a 16-wide gap; RowW is
    /// ListW less 28.
    /// </summary>
    const float ListW = 556f;
    const float ListX = 244f;
    const float ColW = 184f;
    const float Top = 62f;
    const float Height = 318f;
    const float RowW = 528f;

    ScrollView _scroll;
    VisualElement _list, _column;
    Label _summary;
    readonly List<(BintRulePresets.Preset Preset, VisualElement Card)> _templates = new();

    KkButton _done;

    /// <summary>
    /// These are the chip choices for each option; a current value outside its array still appears
    /// as an extra selected chip (see Chips).
    /// </summary>
    static readonly int[] Limits = { 41, 51, 61, 71, 81 };
    static readonly int[] PassCounts = { 0, 1, 2, 3, 4 };
    static readonly PassCycle[] Cycles = { PassCycle.Standard, PassCycle.LeftOnly, PassCycle.RightOnly, PassCycle.NoHold };
    static readonly int[] MinusPoints = { 10, 15, 20, 25, 30 };
    static readonly int[] NoTrick = { 0, 5, 10, 15, 20 };
    static readonly int[] Collection = { 20, 30, 40, 50 };
    static readonly int[] PassClock = { 0, 15, 20, 30, 45, 60 };
    static readonly int[] WindowClock = { 15, 20, 30, 45, 60 };

    public BintRulesEditorScreen(BintOptions initial, int seats, Action<BintOptions> changed)
    {
        // Cloning keeps edits off the caller's object; a null start gives the default rules.
        _o = initial != null ? initial.Clone() : new BintOptions();
        // Any seat count other than 5 is treated as 4.
        _seats = seats == 5 ? 5 : 4;
        _changed = changed;
    }

    static string R(string key, params object[] args) => BintRulesText.T(key, args);

    public override void Build()
    {
        var header = Header("bint.rules.title");
        // The presets button appears only when the route is set. It receives a getter, so the map
        // is read from the working copy at save time, and ApplySaved for loading.
        var presets = BintRoutes.PresetsButton?.Invoke(() => _o.ToMap(), ApplySaved);
        if (presets != null) { header.Trailing.Add(presets); header.Trailing.Add(KkUi.Gap(8)); }
        header.Trailing.Add(Pill(R("reset"), Reset));

        // The column must exist before PaintColumn runs, since PaintColumn writes to the summary
        // label and cards created here.
        BuildColumn();
        _scroll = new ScrollView(ScrollViewMode.Vertical);
        KkUi.Place(_scroll, ListX, Top, ListW, Height, 844f);
        _scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        _scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        _list = _scroll.contentContainer;
        _list.style.alignItems = Align.Stretch;
        _list.style.paddingBottom = 20;
        Root.Add(_scroll);

        Fill();
        PaintColumn();
    }

    public override void OnEnter()
    {
        EnterHeader();
        KkMotion.Rise(_column, 0.06f, 16, 0.50f);
        var i = 0;
        // Only the first four groups rise in, with delays 0.10, 0.16, 0.22 and 0.28; i stops
        // counting at four, so later groups are untouched.
        foreach (var child in _list.Children()) { if (i < 4) KkMotion.Rise(child, 0.10f + 0.06f * i++, 14, 0.45f); }
        KkMotion.PopButton(_done, 0.40f);
    }

    void BuildColumn()
    {
        _column = KkUi.Column(Align.Stretch);
        KkUi.Place(_column, 44, Top, ColW, Height, 844f);
        var title = Kk.Text(R("templates"), 12f, KkFont.ExoBold, KkColors.TextSecondary, TextAnchor.MiddleRight);
        title.style.height = 18;
        _column.Add(title);
        _column.Add(KkUi.Gap(0, 4));
        // Each card is kept with its preset so PaintColumn can highlight the cards that match the
        // current rules.
        foreach (var p in BintRulePresets.All)
        {
            var card = Template(p);
            _templates.Add((p, card));
            _column.Add(card);
            _column.Add(KkUi.Gap(0, 6));
        }
        // The summary takes the free height between the cards and Done and clips text that
        // overflows.
        _summary = Kk.Text("", 11f, KkFont.Exo, KkColors.TextSecondary, TextAnchor.UpperRight, wrap: true);
        _summary.style.flexGrow = 1; _summary.style.flexShrink = 1;
        _summary.style.marginTop = 4; _summary.style.overflow = Overflow.Hidden;
        _column.Add(_summary);
        _done = new KkButton(R("done"), Done, ButtonStyle.Secondary, ColW, 44, 14, 16, KkFont.Rajdhani, Cue.Confirm);
        _done.name = "bint-rules-done";
        _column.Add(_done);
        Root.Add(_column);
    }

    VisualElement Template(BintRulePresets.Preset p)
    {
        var card = Kk.Solid(KkColors.GlassFill, 12f, KkColors.GlassStroke);
        card.name = "bint-rules-template-" + p.Id;
        card.style.height = 46;
        card.style.flexShrink = 0;
        card.style.justifyContent = Justify.Center;
        card.style.alignItems = Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
        H.Pad(card, 12, 4, 12, 4);
        var name = Kk.Text(R("preset." + p.Id), 13f, KkFont.Rajdhani, KkColors.TextPrimary, TextAnchor.MiddleRight);
        name.style.height = 20;
        Kk.Fit(name, 8);
        card.Add(name);
        var sub = Kk.Text(R("preset." + p.Id + "_sub"), 10f, KkFont.Exo, KkColors.TextSecondary, TextAnchor.MiddleRight);
        sub.style.height = 15;
        Kk.Fit(sub, 7);
        card.Add(sub);
        // Tapping copies the preset's rules into the working copy rather than sharing the preset
        // object.
        Kk.Tap(card, () => { Load(p.Rules); Toast(R("template_applied")); }, Cue.CardSelect);
        return card;
    }

    void PaintColumn()
    {
        foreach (var (p, v) in _templates)
        {
            // Every card whose rules equal the working copy is highlighted, so more than one may
            // light up.
            var on = p.Rules.Same(_o);
            v.style.backgroundColor = on ? KkColors.WithAlpha(KkColors.Coral, 0.18f) : KkColors.GlassFill;
            Kk.Border(v, on ? KkColors.Coral : KkColors.GlassStroke);
        }
        var diff = BintRulesText.Changes(_o);
        // With no differences the short standard-rules text shows; with two changes it reads as
        // the tag, a colon, then both changes joined by a middle dot.
        _summary.text = diff.Count == 0 ? R("book_short") : R("custom_tag") + ": " + string.Join(" · ", diff);
    }

    void Fill()
    {
        // Clearing the list loses the scroll position, so the offset is saved here and restored at
        // the end.
        var offset = _scroll.scrollOffset;
        _list.Clear();
        // All closures below write into this same instance, the working copy.
        var o = _o;

        var end = Group("end");
        end.Add(Row("row.limit", Chips(Limits, o.Limit, v => v.ToString(), v => Set(() => o.Limit = v))));
        // Index 0 means the game ends on reaching the limit, so EndOnReach false selects index 1.
        end.Add(Row("row.end_on", Segmented(new[] { R("row.end_reach"), R("row.end_pass") },
            !o.EndOnReach ? 1 : 0, i => Set(() => o.EndOnReach = i == 0), 220)));
        // Any value but false selects the second option; picking index 1 sets it true.
        end.Add(Row("row.fasl_scores", Segmented(new[] { R("row.fasl_tied"), R("row.fasl_all") },
            o.FaslScoresAll != false ? 1 : 0, i => Set(() => o.FaslScoresAll = i == 1), 220)));

        var pass = Group("pass");
        pass.Add(Row("row.passing", Switch(o.Passing, v => Set(() => o.Passing = v))));
        // Dependent rows are built only while their switch is on; toggling it triggers a rebuild
        // that adds or drops them.
        if (o.Passing)
        {
            // Zero means automatic; its chip shows the count a default rule set would use for this
            // seat count.
            pass.Add(Row("row.pass_count", Chips(PassCounts, o.PassCount,
                v => v == 0 ? R("row.pass_auto", new BintOptions().PassCountFor(_seats)) : v.ToString(),
                v => Set(() => o.PassCount = v))));
            pass.Add(Row("row.cycle", Chips(Cycles, o.Cycle,
                c => R("row.cycle_" + BintOptions.CycleWire(c)), c => Set(() => o.Cycle = c))));
            pass.Add(Row("row.fasl_passing", Switch(o.FaslPassing, v => Set(() => o.FaslPassing = v))));
        }

        var doubling = Group("double");
        doubling.Add(Row("row.doubling", Switch(o.Doubling, v => Set(() => o.Doubling = v))));
        if (o.Doubling) doubling.Add(Row("row.double_hearts", Switch(o.DoubleHearts, v => Set(() => o.DoubleHearts = v))));

        var minus = Group("minus");
        minus.Add(Row("row.minus", Switch(o.Minus, v => Set(() => o.Minus = v))));
        if (o.Minus)
        {
            minus.Add(Row("row.minus_reward", Chips(MinusPoints, o.MinusReward, v => "−" + v, v => Set(() => o.MinusReward = v))));
            minus.Add(Row("row.minus_penalty", Chips(MinusPoints, o.MinusPenalty, v => "+" + v, v => Set(() => o.MinusPenalty = v))));
        }

        var points = Group("points");
        points.Add(Row("row.no_trick", Chips(NoTrick, o.NoTrickBonus,
            v => v == 0 ? R("row.no_trick_off") : "−" + v, v => Set(() => o.NoTrickBonus = v))));
        points.Add(Row("row.collection", Switch(o.FullCollection, v => Set(() => o.FullCollection = v))));
        if (o.FullCollection)
            points.Add(Row("row.collection_points", Chips(Collection, o.CollectionPoints, v => "±" + v, v => Set(() => o.CollectionPoints = v))));

        var time = Group("time");
        // The passing timer shows only while passing is on; PlaySeconds has no row here.
        if (o.Passing) time.Add(Row("row.pass_seconds", Chips(PassClock, o.PassSeconds, v => R("row.seconds", v), v => Set(() => o.PassSeconds = v))));
        time.Add(Row("row.window_seconds", Chips(WindowClock, o.WindowSeconds, v => R("row.seconds", v), v => Set(() => o.WindowSeconds = v))));
        _scroll.scrollOffset = offset;
    }

    /// <summary>
    /// Adds the titled box to the list at once and returns it, so groups appear in call order and
    /// later rows land inside.
    /// </summary>
    VisualElement Group(string key)
    {
        var box = Kk.Solid(KkColors.GlassFill, 16f, KkColors.GlassStroke);
        box.name = "bint-rules-group-" + key;
        box.style.flexShrink = 0;
        box.style.marginBottom = 8;
        box.style.alignItems = Align.Stretch;
        H.Pad(box, 14, 8, 14, 8);
        var head = BintPanelUi.RowRead();
        head.style.height = 24;
        var name = Kk.Text(R("group." + key), 15f, KkFont.Rajdhani, BintPalette.AccentLight, TextAnchor.MiddleRight);
        name.style.height = 22;
        name.style.flexShrink = 0;
        head.Add(name);
        head.Add(H.Gap(10));
        var hint = Kk.Text(R("hint." + key), 10f, KkFont.Exo, KkColors.TextSecondary, TextAnchor.MiddleRight);
        hint.style.flexGrow = 1; hint.style.flexShrink = 1; hint.style.height = 18;
        Kk.Fit(hint, 7);
        head.Add(hint);
        box.Add(head);
        _list.Add(box);
        return box;
    }

    static VisualElement Row(string labelKey, VisualElement control)
    {
        var row = BintPanelUi.RowRead();
        row.style.height = 38;
        row.style.width = RowW;
        var label = Kk.Text(R(labelKey), 12f, KkFont.ExoBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
        label.style.width = 140; label.style.height = 22; label.style.flexShrink = 0;
        Kk.Fit(label, 8);
        row.Add(label);
        row.Add(BintPanelUi.Spacer());
        row.Add(control);
        return row;
    }

    /// <summary>
    /// Builds one chip per value and marks the one equal to current. If none matches, say a Limit
    /// of 101 against 41 to 81, a sixth selected chip reading 101 is appended. Its tap does
    /// nothing, so the value is shown but cannot be re-picked.
    /// </summary>
    static VisualElement Chips<T>(T[] values, T current, Func<T, string> label, Action<T> pick)
    {
        var strip = BintPanelUi.RowRead();
        var seen = false;
        for (var i = 0; i < values.Length; i++)
        {
            var v = values[i];
            var on = EqualityComparer<T>.Default.Equals(v, current);
            seen |= on;
            if (i > 0) strip.Add(KkUi.Gap(6, 0));
            strip.Add(new RoomsUi.Chip(label(v), on, () => pick(v), 26f, 11f));
        }
        if (!seen)
        {
            strip.Add(KkUi.Gap(6, 0));
            strip.Add(new RoomsUi.Chip(label(current), true, () => { }, 26f, 11f));
        }
        return strip;
    }

    static VisualElement Segmented(string[] labels, int selected, Action<int> pick, float width) =>
        new KkSegmented(labels, selected, width, 26, pick, 11f, readingOrder: true);

    static VisualElement Switch(bool value, Action<bool> pick) => new KkSwitch(value, pick);

    static VisualElement Pill(string text, Action onTap)
    {
        var p = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.55f), 14f, KkColors.GlassStroke);
        p.name = "bint-rules-reset";
        p.style.height = 34;
        p.style.paddingLeft = 12;
        p.style.paddingRight = 12;
        p.style.justifyContent = Justify.Center;
        p.style.flexShrink = 0;
        p.Add(Kk.Text(text, 12f, KkFont.Rajdhani, KkColors.TextPrimary, TextAnchor.MiddleCenter));
        Kk.Tap(p, onTap);
        return p;
    }

    /// <summary>
    /// Every control goes through here, so each edit is checked and reported the same way.
    /// </summary>
    void Set(Action change)
    {
        change();
        Changed();
    }

    void Changed()
    {
        // When the rules are invalid, the edit stays in the working copy but only a toast appears:
        // the caller is not notified and nothing is redrawn.
        if (_o.Invalid() != null) { Toast(R("invalid")); return; }
        _changed?.Invoke(_o.Clone());
        // The rebuild is deferred because Fill clears the list holding the control whose callback
        // is running. Alive skips it if the screen was left first.
        Root.schedule.Execute(() => { if (!Alive) return; Fill(); PaintColumn(); });
    }

    /// <summary>Replace every switch (a template or reset).</summary>
    void Load(BintOptions rules)
    {
        // Copying rather than assigning keeps the working copy's identity intact for the closures
        // and the template comparison.
        CopyInto(rules, _o);
        Changed();
    }

    /// <summary>Copy one state into another, field by field.</summary>
    static void CopyInto(BintOptions from, BintOptions to)
    {
        // Every option is copied here, including PlaySeconds, which has no row; any field left out
        // of this list is not carried by templates, reset or saved presets.
        to.Limit = from.Limit; to.EndOnReach = from.EndOnReach;
        to.Passing = from.Passing; to.PassCount = from.PassCount; to.Cycle = from.Cycle; to.FaslPassing = from.FaslPassing;
        to.Doubling = from.Doubling; to.DoubleHearts = from.DoubleHearts;
        to.Minus = from.Minus; to.MinusReward = from.MinusReward; to.MinusPenalty = from.MinusPenalty;
        to.NoTrickBonus = from.NoTrickBonus; to.FullCollection = from.FullCollection; to.CollectionPoints = from.CollectionPoints;
        to.FaslScoresAll = from.FaslScoresAll;
        to.PassSeconds = from.PassSeconds; to.WindowSeconds = from.WindowSeconds; to.PlaySeconds = from.PlaySeconds;
    }

    void Reset()
    {
        // A fresh BintOptions holds the default values, so reset is simply Load with those
        // defaults.
        Load(new BintOptions());
        Toast(R("reset_done"));
    }

    void ApplySaved(Dictionary<string, object> settings)
    {
        var rules = BintOptions.FromJson(settings);
        // Saved rules are checked before anything is copied, so an invalid preset leaves the
        // working copy unchanged.
        if (rules.Invalid() != null) { Toast(R("invalid")); return; }
        CopyInto(rules, _o);
        Changed();
        Toast(Loc.Tr("subscriptions.presets.note_applied"));
    }

    /// <summary>
    /// Done only leaves the screen; every valid change was already reported as it happened.
    /// </summary>
    void Done() => Back();
}

/// <summary>One rule set as a glass pill (FB-130) — the rule group's name over a plain
/// sentence of its changes.</summary>
public sealed class BintRulesPill : VisualElement
{
    readonly Label _name;
    readonly Label _changes;
    readonly float _width;

    public BintRulesPill(BintOptions rules, float width, bool editable, Action onTap)
    {
        _width = width;
        name = "bint-rules-pill";
        style.width = width;
        style.height = 44;
        style.flexShrink = 0;
        // Right-to-left languages reverse the row, so the action label moves to the other side.
        style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
        style.alignItems = Align.Center;
        style.paddingLeft = 10;
        style.paddingRight = 10;
        Kk.Radius(this, 12);

        var texts = Kk.Box(null);
        texts.style.flexGrow = 1;
        texts.style.flexShrink = 1;
        texts.style.alignItems = Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
        _name = Kk.Text("", 12f, KkFont.Rajdhani, KkColors.Gold300, TextAnchor.MiddleRight);
        _name.style.height = 18;
        Kk.Fit(_name, 8);
        texts.Add(_name);
        _changes = Kk.Text("", 10f, KkFont.Exo, KkColors.TextSecondary, TextAnchor.MiddleRight);
        _changes.style.height = 16;
        Kk.Fit(_changes, 6);
        texts.Add(_changes);
        Add(texts);
        Add(H.Gap(8));

        var action = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.55f), 10f, KkColors.GlassStroke);
        action.style.height = 28;
        action.style.flexShrink = 0;
        action.style.paddingLeft = 10;
        action.style.paddingRight = 10;
        action.style.justifyContent = Justify.Center;
        action.Add(Kk.Text(BintRulesText.T(editable ? "edit" : "view"), 11f, KkFont.Rajdhani, KkColors.TextPrimary, TextAnchor.MiddleCenter));
        Add(action);

        // The whole pill is the tap target; the action label is only visual.
        Kk.Tap(this, onTap);
        Set(rules);
    }

    /// <summary>Paint a (possibly new) rule set into this pill.</summary>
    public void Set(BintOptions rules)
    {
        // A null rule set is painted as the defaults.
        var o = rules ?? new BintOptions();
        var custom = !o.IsDefault;
        _name.text = BintRulesText.T("title") + " · " + BintRulesText.Name(o);
        // Default rules show the short standard-rules text; any other rules get the compact change
        // line plus a gold tint and border.
        _changes.text = custom ? BintRulesText.Compact(o) : BintRulesText.T("book_short");
        style.backgroundColor = custom ? KkColors.WithAlpha(KkColors.Gold500, 0.14f) : KkColors.GlassFill;
        Kk.Border(this, custom ? KkColors.Gold500 : KkColors.GlassStroke);
    }

    public float Width => _width;
}
