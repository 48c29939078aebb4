/*
 * Runs the whole table soak synchronously while the screen builds. Every exception Unity logs
 * during the run is counted on top of those the soak caught itself. The screen then shows the
 * summary text and a badge that reads PASS only when every case finished and no exception was
 * counted.
 */
using System;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table {
/// <summary>
/// Runs the table soak when built and shows its result with a PASS / FAIL badge.
/// </summary>
public sealed class SoakScreen : KkScreen {
    readonly int[] _seats;
    readonly int _seeds;

    /// <summary>
    /// seats is the list of seat counts to cover and seeds the number of seeds per count; both go
    /// straight to TableSoak.Run.
    /// </summary>
    public SoakScreen(int[] seats, int seeds) {
        _seats = seats;
        _seeds = seeds;
    }

    public override void Build() {
        Backdrop.style.backgroundColor = KkColors.BgDeep;
        var exceptions = 0;
        var firstException = "";
        // Count exceptions Unity logs during the soak and keep the first one.
        Application.LogCallback onLog = (msg, _, type) => {
            if (type != LogType.Exception) {
                return;
            }
            exceptions++;
            if (firstException.Length == 0) {
                firstException = msg;
            }
        };
        Application.logMessageReceived += onLog;
        TableSoak.Result result;
        try {
            result = TableSoak.Run(_seats, _seeds, log: Debug.Log);
        } finally {
            Application.logMessageReceived -= onLog;
        }
        // Logged exceptions are added to the ones the soak caught, so an exception that was only
        // logged, never thrown back to the soak, still turns the badge to FAIL.
        result.Exceptions += exceptions;
        Debug.Log(result.ToString());
        if (exceptions > 0) {
            Debug.Log("[TableSoak] first logged exception: " + firstException);
        }
        // The [TableSoak] prefix is stripped from every line, the FAIL lines included, before
        // display.
        var lines = Kk.Text(result.ToString().Replace("[TableSoak] ", string.Empty),
            13, KkFont.Body, KkColors.TextPrimary, TextAnchor.UpperLeft, true);
        // Wrapped Latin — pin LTR and left alignment.
        lines.languageDirection = LanguageDirection.LTR;
        lines.style.unityTextAlign = TextAnchor.UpperLeft;
        Kk.Abs(lines, 30, 20, 784, 350);
        Root.Add(lines);
        var badge = Kk.Text(result.Finished == result.Matches && result.Exceptions == 0 ? "PASS" : "FAIL",
            40, KkFont.Serif, result.Finished == result.Matches && result.Exceptions == 0
                ? KkColors.StateSuccess : KkColors.StateDanger, TextAnchor.MiddleRight, false);
        badge.languageDirection = LanguageDirection.LTR;
        Kk.Abs(badge, 600, 300, 214, 60);
        Root.Add(badge);
    }
}
}
