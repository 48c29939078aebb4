/*
 * A UI Toolkit element that draws a round, ring-bordered emote avatar. When motion is allowed and
 * the emote has a sprite sheet with frames, it shows one sheet cell at a time. Otherwise it shows
 * the static icon. Play starts a pop-in and a 16 ms scheduled tick. Each tick derives the frame
 * from elapsed time, plays the voice line once after its delay, and then either restarts the run
 * (Loop) or calls Stop. Stop shrinks and fades the element, removes it and only then raises
 * Finished.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social.Emotes
{
    /// <summary>
    /// A circular emote avatar; over a sheet it steps the frames to read as a looping animation.
    /// </summary>
public sealed class EmoteBubble : VisualElement
{
    private readonly EmoteDef _def;
    private readonly Image _image;
    private readonly Texture2D _sheet;
    private readonly int _frames;
    /// <summary>
    /// True only when motion was requested, the sheet loaded and the emote has frames. Otherwise
    /// the icon is shown.
    /// </summary>
    private readonly bool _motion;
    private IVisualElementScheduledItem _tick;
    private float _start;
    /// <summary>
    /// Once set, Tick and Stop do nothing, so Stop runs once.
    /// </summary>
    private bool _done;
    private bool _voice;

    /// <summary>
    /// Read on every tick, so it can be changed while the bubble plays.
    /// </summary>
    public bool Loop;

    /// <summary>Raised once the show is over and the element has been removed.</summary>
    public event Action Finished;

    public EmoteBubble(EmoteDef def, float size, bool motion, Color ring)
    {
        _def = def;
        name = "emote-" + def.Id;
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.width = size;
        style.height = size;
        Kk.Radius(this, size / 2f);
        style.overflow = Overflow.Hidden;
        style.backgroundColor = KkColors.BgSurface2;
        style.borderTopWidth = style.borderRightWidth = style.borderBottomWidth = style.borderLeftWidth = 3;
        style.borderTopColor = style.borderRightColor = style.borderBottomColor = style.borderLeftColor = ring;
        _sheet = KkUi.Tex(def.Sheet);
        _frames = def.Frames;
        _motion = motion && _sheet != null && _frames > 0;
        _image = new Image { scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
        _image.style.position = Position.Absolute;
        _image.style.left = _image.style.top = 0;
        _image.style.width = _image.style.height = Length.Percent(100);
        if (_motion)
        {
            _image.image = _sheet;
            ShowFrame(0);
        }
        else
        {
            _image.image = KkUi.Tex(def.Icon);
        }

        Add(_image);
    }

    /// <summary>
    /// Example: 12 frames at 8 fps last 1.5 s. Fps is clamped to at least 1, and an emote without
    /// frames lasts a fixed 2.4 s.
    /// </summary>
    public float Duration => _frames > 0 ? _frames / (float)Math.Max(1, _def.Fps) : 2.4f;

    private void ShowFrame(int i)
    {
        // Frames sit in a grid of the emote's own columns; its own cell size is used where it fits
        // the sheet, otherwise the cell follows from the sheet's width.
        int cols = Math.Max(1, _def.Columns);
        // Example: with 4 columns, CellPx 128 and 12 frames on a 512-pixel-wide sheet, 128 × 4 ≤
        // 513, so 128 is used. On a 256-pixel-wide sheet the cell becomes 256 / 4 = 64.
        float cell = _def.CellPx > 0 && _def.CellPx * Math.Min(cols, Math.Max(1, _frames)) <= _sheet.width + 1
            ? _def.CellPx
            : (float)_sheet.width / cols;
        // Frame 5 with 4 columns sits at column 1, row 1.
        int c = i % cols, r = i / cols;
        _image.sourceRect = new Rect(c * cell, r * cell, cell, cell);
    }

    /// <summary>Show it: a small pop, then the frames step until <see cref="Duration"/> is over.</summary>
    public void Play(bool voice = true)
    {
        _start = Time.time;
        KkMotion.ScaleTo(this, 0.6f, 1f, 0.28f, 0f, Ease.OutBack);
        KkMotion.Opacity(this, 0f, 1f, 0.14f, 0f, Ease.OutCubic);
        _voice = voice;
        // The frame comes from elapsed time, not from a tick count, so a late tick skips frames
        // instead of slowing the animation.
        _tick = schedule.Execute(Tick).Every(16);
    }

    private void Tick()
    {
        if (_done) return;
        float t = Time.time - _start;
        // _voice is cleared after the first line and only Play sets it again, so a looping bubble
        // speaks once.
        if (_voice && t >= _def.VoiceDelay)
        {
            _voice = false;
            Feedback.PlayLine(_def.Voice, 1f);
        }

        if (_motion)
        {
            // Clamped to the last frame, which holds until Duration ends or through the loop's
            // rest.
            int f = Mathf.Min(_frames - 1, (int)(t * Math.Max(1, _def.Fps)));
            ShowFrame(f);
        }

        // A loop rests a moment after each run, then starts over.
        if (Loop)
        {
            // Example: with Duration 1.5 s, a loop restarts at 2.4 s elapsed and holds the last
            // frame for the 0.9 s between.
            if (t >= Duration + 0.9f)
            {
                _start = Time.time;
            }
        }
        else if (t >= Duration)
        {
            Stop();
        }
    }

    /// <summary>Take it away (a new one, a tap, the wheel closing).</summary>
    public void Stop()
    {
        if (_done) return;
        _done = true;
        _tick?.Pause();
        // Cancels the pop-in tweens so they do not fight the exit animation.
        KkMotion.StopAll(this);
        KkMotion.ScaleTo(this, 1f, 0.2f, 0.24f, 0f, Ease.OutBack);
        // Fades from the current opacity, so stopping during the fade-in does not jump to fully
        // visible.
        KkMotion.Opacity(this, resolvedStyle.opacity, 0f, 0.24f, 0f, Ease.OutCubic)
            .OnComplete(this, b =>
            {
                b.RemoveFromHierarchy();
                Finished?.Invoke();
            });
    }

    /// <summary>The same avatar, still - for the bubbles on the wheel.</summary>
    public static VisualElement Still(EmoteDef def, float size)
    {
        // Uses only the icon, with no ring, sheet or tick.
        var el = KkUi.Avatar(KkUi.Tex(def.Icon), size);
        el.pickingMode = PickingMode.Ignore;
        return el;
    }
}
}
