using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Store;
using Fenverel.Core.Loc;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>Who called off a competition, as the terminal message names it. Fenverel has no
    /// shell to return to, so the terminal dialog's action is "Back".</summary>
    public enum CancelReason
    {
        /// <summary>Never asked for.</summary>
        None,

        /// <summary>The table's own leave action.</summary>
        Host,

        /// <summary>The server cancelled it.</summary>
        Admin,

        /// <summary>Too few players were ready to play when the competition was due to start.</summary>
        NotEnoughPlayers,

        /// <summary>Every seat, the viewer's included, resolves to a computer stand-in.</summary>
        AllComputers,
    }


    /// <summary>Which game a tournament runs. One table module per game lives elsewhere;
    /// this only keys the rows.</summary>
    public enum CompGame { Fenverel, Bint }
}
