/*
 * Collects a table code, cleans each edit, and on submit resolves the code to a room when none was
 * given, checks it against that room, asks RoomsService for a seat, then either hands the
 * JoinResult to the caller's callback or shows a localised message under the field. The
 * constructor builds the field, message label and buttons. Submit is reached from the join button
 * or from Return and KeypadEnter. _busy stops submissions from overlapping while awaits are
 * pending. Alive lets the owner report whether the view is still shown, so results that arrive
 * after an await are dropped without touching the UI.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Fenverel.Core.Loc;

namespace Fenverel.Rooms;

/// The six-digit code gate, shared by the code prompt sheet and the join-with-code screen.
/// The gate never owns navigation: the *caller* decides what a join means
/// (see <see cref="RoomsRoutes.AfterJoin"/>).
public sealed class CodeEntry : VisualElement
{
    /// <summary>
    /// Table to join; when null, Submit first resolves the typed code through RoomsService.ByCode.
    /// </summary>
    private readonly Room _target;
    /// <summary>
    /// Invoked only when the join check is none of the refusals handled in Submit; what a join
    /// leads to is up to the caller.
    /// </summary>
    private readonly System.Action<JoinResult> _joined;
    private readonly VisualElement _box;
    private readonly TextField _field;
    private readonly Label _error;
    private readonly KkButton _submit;
    /// <summary>
    /// True while a submission is awaiting. Further Submit calls return at once, and the join
    /// button stays disabled until the finally block.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Read after each await and in the finally block. Owners replace it with their own open or
    /// visible check; the default always reports alive.
    /// </summary>
    public System.Func<bool> Alive = () => true;

    public CodeEntry(float width, string subtitle, string initialCode, Room target,
        System.Action<JoinResult> joined, System.Action onCancel)
    {
        _target = target;
        _joined = joined;
        style.width = width;
        style.flexDirection = FlexDirection.Column;
        style.alignItems = Align.Stretch;
        pickingMode = PickingMode.Ignore; // let input through to the field

        if (subtitle != null)
        {
            var sub = Kk.Text(subtitle, 12, KkFont.Body, KkColors.TextSecondary);
            sub.style.marginBottom = 10;
            Add(sub);
        }

        _box = Kk.Solid(KkColors.GlassFillStrong, 12, KkColors.GlassStroke);
        _box.style.height = 50;
        _box.style.paddingLeft = 14;
        _box.style.paddingRight = 14;
        _field = new TextField
        {
            // A ceiling so a held key can't run away.
            maxLength = 10,
        };
        _field.textEdition.placeholder = Loc.Loc.Tr("rooms.code_hint");
        _field.textEdition.hidePlaceholderOnFocus = true;
        _field.keyboardType = TouchScreenKeyboardType.ASCIICapable;
        _field.Fill();
        _field.style.left = 14;
        _field.style.right = 14;
        _field.style.marginLeft = 0;
        _field.style.marginRight = 0;
        // Gold + widely tracked: it's a code, read like one.
        KkTextInput.StyleInput(_field, 22, true);
        // The inner input element is styled directly; if the query finds nothing, the field keeps
        // the look StyleInput gave it.
        var inner = _field.Q(className: TextField.inputUssClassName);
        if (inner != null)
        {
            inner.style.unityTextAlign = TextAnchor.MiddleCenter;
            inner.style.color = KkColors.Gold300;
            inner.style.unityFontDefinition = KkFonts.Get(KkFont.Mono);
            inner.style.letterSpacing = 4;
        }

        // Normalise as the user types, and never keep more than six characters.
        _field.SetValueWithoutNotify(RoomCodes.Normalize(initialCode));
        _field.RegisterValueChangedCallback(e =>
        {
            string clean = RoomCodes.Normalize(e.newValue);
            // For example, a pasted value that normalises to ten characters keeps only its first
            // six.
            if (clean.Length > RoomsConfig.CodeLength) clean = clean[..RoomsConfig.CodeLength];
            // Written back without notify, so this callback isn't re-entered. Any edit, even one
            // left unchanged, clears the previous error.
            if (clean != e.newValue) _field.SetValueWithoutNotify(clean);
            SetError(null);
        });
        _field.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Submit();
        }, TrickleDown.TrickleDown);
        _box.Add(_field);
        Add(_box);

        _error = Kk.Text("", 10, KkFont.Rounded, KkColors.StateDanger, TextAnchor.MiddleCenter, wrap: false);
        // A fixed height is reserved, so showing or clearing a message doesn't shift the buttons
        // below.
        _error.style.height = 24;
        _error.Fit();
        Add(_error);

        var actions = KkUi.Row(0, Align.Center);
        actions.style.justifyContent = Justify.Center;
        if (onCancel != null)
        {
            actions.Add(new KkButton(Loc.Loc.Tr("rooms.cancel"), onCancel, ButtonStyle.Ghost,
                110, 40, 14, 14, KkFont.Rounded, Cue.UiTap));
            actions.Add(KkUi.Gap(12, 0));
        }
        // The join button is 200 wide when there is no cancel button and 140 when it shares the
        // row.
        _submit = new KkButton(Loc.Loc.Tr("rooms.code_join"), Submit,
            width: onCancel == null ? 200 : 140, height: 48, radius: 16, fontSize: 17, cue: Cue.Confirm);
        actions.Add(_submit);
        Add(actions);
    }

    public KkButton SubmitButton => _submit;

    public void Focus() => _field.Focus();

    /// <summary>
    /// A null key clears the text and restores the normal border with no animation or sound. A real
    /// key shows its translation, turns the border red, shakes the box, pops the label and plays
    /// the Deny cue.
    /// </summary>
    private void SetError(string key)
    {
        _error.text = key == null ? "" : Loc.Loc.Tr(key);
        _box.Border(key == null ? KkColors.GlassStroke : KkColors.StateDanger);
        if (key == null) return;
        KkMotion.Shake(_box);
        KkMotion.Pop(_error);
        Feedback.Play(Cue.Blocked);
    }

    /// <summary>
    /// For refusals not caused by the code itself: it shows text and plays the cue, but leaves the
    /// border alone.
    /// </summary>
    private void Notice(string key)
    {
        _error.text = Loc.Loc.Tr(key);
        KkMotion.Pop(_error);
        Feedback.Play(Cue.Blocked);
    }

    private async void Submit()
    {
        if (_busy) return;
        string code = RoomCodes.Normalize(_field.value);
        // An incomplete code is refused locally, with no network call.
        if (!RoomCodes.IsComplete(code)) { SetError("rooms.code_incomplete"); return; }

        _busy = true;
        _submit.Enabled = false;
        try
        {
            // A share link arrives as a code with no row attached — resolve it first.
            var room = _target;
            if (room == null)
            {
                var (found, result) = await RoomsService.ByCode(code);
                // If the owner has closed, this returns before touching the UI; the finally block
                // still clears _busy.
                if (!Alive()) return;
                switch (result)
                {
                    case CodeLookup.NotFound: SetError("rooms.code_wrong"); return;
                    case CodeLookup.RateLimited: Notice("online.code_rate_limited"); return;
                    case CodeLookup.NoSession:
                        // When the session-expiry prompt is shown, nothing else is displayed;
                        // otherwise the need-server notice appears.
                        if (!Shell.SessionExpiry.ShowIfNeeded()) Notice("online.need_server"); return;
                    case CodeLookup.Offline: Notice("social.unreachable"); return;
                    case CodeLookup.Found: break;
                    default: Notice("online.server_error"); return;
                }
                room = found;
            }

            // A cached row with a different code is refused like a miss.
            if (room.Code != null && room.Code != code)
            {
                SetError("rooms.code_wrong");
                return;
            }

            var join = await RoomsService.Join(room, true, code: code);
            if (!Alive()) return;
            // Failed results whose key LiveSeatPost.Silent accepts end here, with no message.
            if (join.Check == JoinCheck.Failed && Online.LiveSeatPost.Silent(join.Key)) return;
            switch (join.Check)
            {
                case JoinCheck.NeedsCode:
                    SetError("rooms.code_wrong");
                    return;
                case JoinCheck.NoSession:
                    if (!Shell.SessionExpiry.ShowIfNeeded()) Notice(RoomsRoutes.JoinRefusalKey(join));
                    return;
                case JoinCheck.NotPlayable:
                case JoinCheck.Unavailable:
                case JoinCheck.Kicked:
                case JoinCheck.Failed:
                    Notice(RoomsRoutes.JoinRefusalKey(join));
                    return;
                default:
                    // Any check value not listed above counts as success and goes to the caller.
                    _joined(join);
                    return;
            }
        }
        catch (System.Exception e)
        {
            // Exceptions are only logged; the field and message stay as they were.
            Debug.LogWarning("[Rooms] code: " + e.Message);
        }
        finally
        {
            _busy = false;
            // The button is re-enabled only if the view is still alive.
            if (Alive()) _submit.Enabled = true;
        }
    }
}
