/*
 * Shows a fixed-size card on the sheet panel holding a CodeEntry bound to one room, so no code
 * lookup happens and the typed code is checked against that room. A successful join closes the
 * sheet before passing the result on, and cancel only closes it. _open, cleared in OnClose, serves
 * as the entry's Alive check, so a join that finishes after the sheet has closed leaves its
 * elements untouched.
 */
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Fenverel.Core.Loc;

namespace Fenverel.Rooms;

/// Type-a-code prompt for one specific table, as a centred sheet.
public sealed class CodePromptSheet : Sheet
{
    private readonly Room _room;
    private readonly System.Action<JoinResult> _joined;
    private bool _open = true;

    public CodePromptSheet(Room room, System.Action<JoinResult> joined)
    {
        _room = room;
        _joined = joined;
    }

    protected override void Build()
    {
        const float w = 340, h = 248, x = 252, y = 71;
        Panel.Add(Kk.Shadow(x, y, w, h, 24, opacity: 0.6f));
        var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22).Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
        card.Abs(x, y, w, h);
        card.pickingMode = PickingMode.Position;
        card.style.paddingLeft = card.style.paddingRight = 18;
        card.style.paddingTop = 18;
        card.style.alignItems = Align.Center;

        var title = Kk.Text(Loc.Loc.Tr("rooms.prompt_title"), 20, KkFont.Rounded, KkColors.TextPrimary,
            wrap: false);
        title.style.height = 28;
        title.style.marginBottom = 4;
        card.Add(title);

        // Close runs before _joined, so the caller's callback always sees the sheet already
        // closing.
        var entry = new CodeEntry(width: 304, subtitle: Loc.Loc.Tr("rooms.prompt_sub", _room.Name),
            initialCode: null, _room,
            joined: result => { Close(); _joined(result); },
            onCancel: () => Close()) { Alive = () => _open };
        card.Add(entry);
        Panel.Add(card);
        entry.schedule.Execute(entry.Focus).StartingIn(350);
    }

    protected override void OnClose() => _open = false;
}
