/*
 * The topics the Bint tutorial coach's spoken line can be about, from waiting and passing to the
 * end of the round.
 */
using System;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Table;
using Fenverel.Core.Loc;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// What the coach's spoken line is about.
    /// </summary>
    public enum BintCoachTopic
    {
        Wait,
        Pass,
        PassWait,
        Window,
        Lead,
        Follow,
        Void,
        RoundOver,
    }

}
