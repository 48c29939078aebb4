/*
 * Full-screen join: a CodeEntry with no target room, so every submit looks the code up first. Its
 * result is routed through RoomsRoutes.AfterJoin, and wallet chips in the header open the store.
 * Build creates the elements. OnEnter animates them in, then either focuses the field or, when a
 * code was passed in, checks whether it resolves to a table and opens that table's seat offer.
 */
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Rooms;

/// "Join with a code" as a full screen; a deep-linked code arrives pre-filled.
public sealed class JoinCodeScreen : ShellScreen
{
    private readonly string _initial;
    private VisualElement _card;
    private CodeEntry _entry;
    private RoomsUi.WalletChips _wallet;

    public JoinCodeScreen(string initialCode = null)
    {
        _initial = initialCode;
    }

    public override void Build()
    {
        _card = KkUi.Glass(18);
        KkUi.Place(_card, 222, 84, 400, 212, 844);
        _card.style.paddingLeft = _card.style.paddingRight = 18;
        _card.style.paddingTop = 18;

        _entry = new CodeEntry(364, T("rooms.join_sub"), _initial, target: null,
            joined: result => RoomsRoutes.AfterJoin(Router, result), onCancel: null) { Alive = () => Alive };
        _card.Add(_entry);
        Root.Add(_card);

        var h = Header("rooms.join_title");
        // Current balance before the number goes in, so the player knows what they can afford.
        _wallet = new RoomsUi.WalletChips(() => RoomsRoutes.OpenStore(Router));
        h.Trailing.Add(_wallet);
    }

    public override void OnEnter()
    {
        EnterHeader();
        _wallet.Intro(0.30f);
        KkMotion.Rise(_card, 0.06f, 22, 0.55f);
        int i = 0;
        // Children are staggered 0.06 s apart. The subtitle starts at 0.16, the field box at 0.22,
        // the message label at 0.28 and the button row at 0.34.
        foreach (var child in _entry.Children())
            KkMotion.Rise(child, 0.16f + 0.06f * i++, 12, 0.45f);
        KkMotion.PopButton(_entry.SubmitButton, 0.42f);

        // With a pre-filled code there is no auto-focus; CheckOffer runs instead.
        if (string.IsNullOrEmpty(_initial))
            _entry.schedule.Execute(_entry.Focus).StartingIn(500);
        else
            CheckOffer(_initial);
    }

    /// A deep-linked code that resolves to a table opens that table's seat offer; a code that
    /// can't be read stays a plain join.
    private async void CheckOffer(string raw)
    {
        try
        {
            string code = RoomCodes.Normalize(raw);
            // If the code is incomplete or the user is signed out, the screen stays a plain join
            // form with the code already filled in.
            if (!RoomCodes.IsComplete(code) || !Session.SignedInRemote) return;
            var (room, lookup) = await RoomsService.ByCode(code);
            // Every lookup failure is silent here; pressing join still runs the full check and
            // reports it.
            if (!Alive || lookup != CodeLookup.Found || room == null) return;
            await SeatOffers.OpenFromLink(Router, room);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[Rooms] offer link: " + e.Message);
        }
    }

    /// <summary>
    /// The join button shimmers in a loop while the screen is idle.
    /// </summary>
    protected override void StartAmbient() => Loop(_entry.SubmitButton.Shimmer());
}
